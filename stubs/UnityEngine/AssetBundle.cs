// Stand-in for the Unity engine: asset bundles in the placeholder's format (a text file naming one prefab a line);
// each named prefab loads as a blank placeholder humanoid, since the art is missing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public struct BuildCompression
    {
        public static readonly BuildCompression LZ4Runtime;
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; internal set; }
        public string humanReadableResult { get; internal set; }
    }

    public class AssetBundle : Object
    {
        List<string> prefabs;
        readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();

        // Requests are done at once; the CRC is taken and not checked. Unreadable or non-text content gives no bundle.
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc) => new AssetBundleCreateRequest { assetBundle = Read(() => stream), isDone = true };
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => new AssetBundleCreateRequest { assetBundle = Read(() => File.OpenRead(path), true), isDone = true };
        static AssetBundle Read(Func<Stream> open, bool close = false)
        {
            try
            {
                var bytes = new MemoryStream();
                Stream s = open();
                try { s.CopyTo(bytes); } finally { if (close) s.Dispose(); }
                var names = new UTF8Encoding(false, true).GetString(bytes.ToArray()).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
                return names.Count > 0 && !names.Any(n => n.Any(char.IsControl)) ? new AssetBundle { prefabs = names } : null;
            }
            catch (Exception) { return null; }
        }

        // The stand-in's bundles are uncompressed text: recompression copies the file.
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath, BuildCompression method, uint expectedCRC)
        {
            try { File.Copy(inputPath, outputPath, true); return new AssetBundleRecompressOperation { success = true, humanReadableResult = "Success", isDone = true }; }
            catch (Exception e) { return new AssetBundleRecompressOperation { humanReadableResult = e.Message, isDone = true }; }
        }

        // A prefab the bundle names is built once and kept, outside the scene; any other name gives null.
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            if (!loaded.TryGetValue(name, out GameObject model) && typeof(T).IsAssignableFrom(typeof(GameObject)) && prefabs.Contains(name))
                loaded.Add(name, model = Humanoid(name));
            return new AssetBundleRequest { asset = model, isDone = true };
        }

        // A T-pose about 1.7 m tall (facing +z, left at -x); rows name the bone, its parent (LastBone: the root) and
        // its position; Left rows are mirrored to their Right twins.
        static readonly (HumanBodyBones bone, HumanBodyBones parent, float x, float y, float z)[] Rig =
        {
            (HumanBodyBones.Hips, HumanBodyBones.LastBone, 0f, .95f, 0f), (HumanBodyBones.Spine, HumanBodyBones.Hips, 0f, 1.05f, 0f),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, 0f, 1.25f, 0f), (HumanBodyBones.Neck, HumanBodyBones.Chest, 0f, 1.45f, 0f),
            (HumanBodyBones.Head, HumanBodyBones.Neck, 0f, 1.55f, 0f), (HumanBodyBones.LeftEye, HumanBodyBones.Head, -.03f, 1.62f, .08f),
            (HumanBodyBones.LeftShoulder, HumanBodyBones.Chest, -.05f, 1.4f, 0f), (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, -.17f, 1.4f, 0f),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, -.45f, 1.4f, 0f), (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, -.7f, 1.4f, 0f),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, -.1f, .9f, 0f), (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, -.1f, .5f, 0f),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, -.1f, .08f, 0f)
        };

        // The root carries a humanoid Animator; one skinned "Body" puts a small quad (two triangles) on each bone,
        // every vertex weighted 1 to its bone, with the bones' rest worldToLocal matrices as bind poses.
        static GameObject Humanoid(string name)
        {
            GameObject root = GameObject.CreateAsset(name);
            Animator animator = root.AddComponent<Animator>();
            var map = new Dictionary<HumanBodyBones, Transform>();
            var bones = new List<Transform>();
            foreach (var row in Rig)
                for (int side = 0; side < (row.bone.ToString().StartsWith("Left") ? 2 : 1); side++)
                {
                    HumanBodyBones bone = row.bone + side, parent = row.parent + (side == 1 && row.parent.ToString().StartsWith("Left") ? 1 : 0);
                    Transform t = new GameObject(bone.ToString()).transform;
                    t.SetParent(parent == HumanBodyBones.LastBone ? root.transform : map[parent], false);
                    t.position = new Vector3(side == 1 ? -row.x : row.x, row.y, row.z);
                    animator.SetBoneTransform(bone, map[bone] = t);
                    bones.Add(t);
                }
            int n = bones.Count;
            var vertices = new Vector3[n * 4];
            var uvs = new Vector4[n * 4];
            var weights = new BoneWeight[n * 4];
            var triangles = new int[n * 6];
            var bindposes = new Matrix4x4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 p = bones[i].position;
                // Unrotated, unscaled bones: worldToLocal is the translation back to the origin.
                bindposes[i] = Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
                for (int k = 0; k < 4; k++)
                {
                    vertices[i * 4 + k] = p + new Vector3(k % 2 == 0 ? -.03f : .03f, k < 2 ? -.03f : .03f, 0f);
                    uvs[i * 4 + k] = new Vector4(k % 2, k / 2, 0f, 0f);
                    weights[i * 4 + k] = new BoneWeight { boneIndex0 = i, weight0 = 1f };
                }
                new[] { 0, 2, 1, 1, 2, 3 }.Select(k => i * 4 + k).ToArray().CopyTo(triangles, i * 6);
            }
            var mesh = new Mesh { name = "Body", vertices = vertices, normals = Enumerable.Repeat(Vector3.forward, n * 4).ToArray(), boneWeights = weights, bindposes = bindposes };
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            Transform body = new GameObject("Body").transform;
            body.SetParent(root.transform, false);
            var renderer = body.gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones.ToArray();
            renderer.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = "Body" } };
            return root;
        }
    }
}
