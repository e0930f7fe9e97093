// Stands in for Unity.Collections of Unity Netcode (a small working replacement with a loopback TCP transport).
namespace Unity.Collections
{
    public enum Allocator { Temp }
}
