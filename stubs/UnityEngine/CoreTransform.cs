// Stand-in for the Unity engine: Transform (local position, rotation and scale; world values through the parents).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform p;
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => p;
        public Transform root => p is null ? this : p.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            p?.children.Remove(this);
            p = parent;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = p is null ? scale : Div(scale, p.lossyScale);
            }
            if (was != gameObject.activeInHierarchy) EngineHost.Activate(gameObject, !was);
        }

        public Vector3 position
        {
            get => p is null ? localPosition : p.TransformPoint(localPosition);
            set => localPosition = p is null ? value : p.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => p is null ? localRotation : p.rotation * localRotation;
            set => localRotation = p is null ? value : Quaternion.Inverse(p.rotation) * value;
        }
        /// <summary>
        /// Multiplies the parent scales axis by axis, ignoring their rotations; Unity derives
        /// lossyScale from the world matrix, so a rotated, non-uniformly scaled parent gives it a
        /// different, skewed result.
        /// </summary>
        public Vector3 lossyScale => p is null ? localScale : Mul(p.lossyScale, localScale);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 v = localPosition + localRotation * Mul(localScale, position);
            return p is null ? v : p.TransformPoint(v);
        }
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRotation * Mul(localScale, vector);
            return p is null ? v : p.TransformVector(v);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (!(p is null)) position = p.InverseTransformPoint(position);
            return Div(Quaternion.Inverse(localRotation) * (position - localPosition), localScale);
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            if (!(p is null)) vector = p.InverseTransformVector(vector);
            return Div(Quaternion.Inverse(localRotation) * vector, localScale);
        }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.p) if (t == parent) return true;
            return false;
        }

        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }
}
