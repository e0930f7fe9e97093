/*
 * Replaces ModelReplacementAPI's view-model conversion for Advent models: each skinned mesh is cut
 * to the triangles driven only by arm bones, and bones, materials and vertex attributes are
 * remapped into a compact mesh cached per source mesh. Harmony patches hook four points: the
 * conversion itself, body creation (which prepares the shadow copy and binds the first-person pose
 * to the player's arm rig), each view-model pose update, and view-model assignment. Generated
 * meshes stay in a static cache until Clear destroys them, so models sharing a source mesh reuse
 * one cut.
 */
using HarmonyLib;
using ModelReplacement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModelReplacement.Scripts.Player;
using UnityEngine;

namespace AdventSuit
{
    public static class AdventFirstPersonMesh
    {
        /// <summary>
        /// Keyed by the original shared mesh; a null value records that the mesh has no arm-only
        /// triangles, so later lookups return null without rescanning.
        /// </summary>
        private static readonly Dictionary<Mesh, Entry> Cache = new();
        private sealed class Entry
        {
            public Mesh Mesh;
            /// <summary>
            /// For each bone slot of the cut mesh, the index of the matching bone in the source
            /// renderer's bone array.
            /// </summary>
            public int[] BoneIndices;
            /// <summary>
            /// For each submesh of the cut mesh, the source submesh index, used to pick the
            /// matching material.
            /// </summary>
            public int[] MaterialSlots;
        }

        public static int CachedMeshes { get { return Cache.Count; } }

        /// <summary>
        /// Throws unless the model has a humanoid Animator. Each listed bone adds itself and every
        /// transform beneath it, so forearms, fingers and anything parented under the hands count
        /// as arm bones although they aren't listed; absent bones are skipped.
        /// </summary>
        private static HashSet<Transform> ArmBones(GameObject model)
        {
            Animator animator =
                model.GetComponentInChildren<Animator>(true);
            if (!animator || !animator.isHuman)
            {
                throw new InvalidOperationException(
                    "Advent first-person avatar must be humanoid.");
            }
            HashSet<Transform> arms = new();
            foreach (HumanBodyBones bone in new[]
            {
                HumanBodyBones.LeftShoulder,
                HumanBodyBones.RightShoulder,
                HumanBodyBones.LeftUpperArm,
                HumanBodyBones.RightUpperArm,
                HumanBodyBones.LeftHand,
                HumanBodyBones.RightHand
            })
            {
                Transform root = animator.GetBoneTransform(bone);
                if (!root)
                {
                    continue;
                }
                foreach (Transform child in
                         root.GetComponentsInChildren<Transform>(true))
                {
                    arms.Add(child);
                }
            }
            return arms;
        }

        public static void Prime(GameObject model)
        {
            HashSet<Transform> arms = ArmBones(model);
            foreach (SkinnedMeshRenderer renderer in
                     model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Get(renderer, arms);
            }
        }

        /// <summary>
        /// Same work as Prime but yields after each renderer, so when run as a coroutine the
        /// cutting is spread one renderer per frame.
        /// </summary>
        public static System.Collections.IEnumerator PrimeIncremental(
            GameObject model)
        {
            HashSet<Transform> arms = ArmBones(model);
            foreach (SkinnedMeshRenderer renderer in
                     model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Get(renderer, arms);
                yield return null;
            }
        }

        /// <summary>
        /// A vertex passes only if every influence with positive weight is on an arm bone;
        /// zero-weight slots are ignored whatever index they hold. Example: 0.7 on an arm bone plus
        /// 0.3 on a spine bone fails, while 1.0 on an arm bone with three zero slots passes.
        /// </summary>
        private static bool Allowed(BoneWeight weight, bool[] bones)
        {
            return (weight.weight0 <= 0f || bones[weight.boneIndex0]) &&
                   (weight.weight1 <= 0f || bones[weight.boneIndex1]) &&
                   (weight.weight2 <= 0f || bones[weight.boneIndex2]) &&
                   (weight.weight3 <= 0f || bones[weight.boneIndex3]);
        }

        private static Entry Get(SkinnedMeshRenderer renderer, HashSet<Transform> arms)
        {
            Mesh source = renderer.sharedMesh;
            if (!source)
            {
                return null;
            }
            // A cache hit returns before the readability check, so only the first model to use a
            // mesh needs its data readable.
            if (Cache.TryGetValue(source, out Entry cached))
            {
                return cached;
            }
            if (!source.isReadable)
            {
                throw new InvalidOperationException(
                    "Advent first-person source mesh is not readable: " +
                    source.name);
            }
            Transform[] bones = renderer.bones;
            bool[] allowedBones = new bool[bones.Length];
            for (int i = 0; i < allowedBones.Length; i++)
            {
                // Null entries in the renderer's bone array count as not allowed.
                allowedBones[i] = bones[i] && arms.Contains(bones[i]);
            }
            BoneWeight[] weights = source.boneWeights;
            // Per-vertex weights are required; a mesh without them throws here instead of being
            // cut.
            if (weights.Length != source.vertexCount)
            {
                throw new InvalidOperationException(
                    "Advent arms require four-weight source skinning.");
            }
            bool[] allowedVertices = new bool[source.vertexCount];
            for (int i = 0; i < weights.Length; i++)
            {
                allowedVertices[i] = Allowed(weights[i], allowedBones);
            }
            List<int> vertices = new();
            Dictionary<int, int> vertexMap = new();
            List<int[]> submeshes = new();
            List<int> materialSlots = new();
            for (int slot = 0; slot < source.subMeshCount; slot++)
            {
                int[] triangles = source.GetTriangles(slot);
                List<int> kept = new();
                // A triangle survives only when all three corners pass, so the cut stops at the
                // last fully arm-driven triangle rather than stretching toward the body.
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    if (!allowedVertices[triangles[i]] ||
                        !allowedVertices[triangles[i + 1]] ||
                        !allowedVertices[triangles[i + 2]])
                    {
                        continue;
                    }
                    for (int j = 0; j < 3; j++)
                    {
                        int index = triangles[i + j];
                        // Vertices are renumbered in order of first use: kept triangles (7,3,9)
                        // then (3,9,12) give a vertex list of 7,3,9,12 and indices 0,1,2,1,2,3.
                        if (!vertexMap.TryGetValue(index, out int mapped))
                        {
                            mapped = vertices.Count;
                            vertexMap.Add(index, mapped);
                            vertices.Add(index);
                        }
                        kept.Add(mapped);
                    }
                }
                // Empty submeshes are dropped, and the source slot is recorded so Convert can take
                // the material that belonged to it.
                if (kept.Count > 0)
                {
                    materialSlots.Add(slot);
                    submeshes.Add(kept.ToArray());
                }
            }
            // A null is cached too, so a mesh with nothing to keep is scanned only once.
            if (vertices.Count == 0)
            {
                Cache.Add(source, null);
                return null;
            }
            // Bones are renumbered the same way, only where a weight is positive: if the first
            // kept vertex weights source bones 42 and 17, they become 0 and 1, and boneMap holds
            // 42, 17.
            List<int> boneMap = new();
            Dictionary<int, int> remapped = new();
            BoneWeight[] compactWeights = new BoneWeight[vertices.Count];
            for (int i = 0; i < compactWeights.Length; i++)
            {
                BoneWeight weight = weights[vertices[i]];
                int[] indices =
                    {
                    weight.boneIndex0, weight.boneIndex1,
                    weight.boneIndex2, weight.boneIndex3
                };
                float[] boneWeights =
                {
                    weight.weight0, weight.weight1,
                    weight.weight2, weight.weight3
                };
                for (int j = 0; j < 4; j++)
                {
                    if (boneWeights[j] <= 0f)
                    {
                        // A zero-weight slot still needs a valid index into the smaller bone
                        // array, so it points at 0.
                        indices[j] = 0;
                        continue;
                    }
                    if (!remapped.TryGetValue(indices[j], out int mapped))
                    {
                        mapped = boneMap.Count;
                        remapped.Add(indices[j], mapped);
                        boneMap.Add(indices[j]);
                    }
                    indices[j] = mapped;
                }
                weight.boneIndex0 = indices[0];
                weight.boneIndex1 = indices[1];
                weight.boneIndex2 = indices[2];
                weight.boneIndex3 = indices[3];
                compactWeights[i] = weight;
            }
            Mesh mesh = new()
            {
                name = source.name + "_AdventFirstPerson",
                indexFormat = vertices.Count > ushort.MaxValue
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = Subset(source.vertices, vertices)
            };
            // Optional channels are copied only when the source stores one value per vertex;
            // otherwise they stay unset.
            if (source.normals.Length == source.vertexCount)
            {
                mesh.normals = Subset(source.normals, vertices);
            }
            if (source.tangents.Length == source.vertexCount)
            {
                mesh.tangents = Subset(source.tangents, vertices);
            }
            if (source.colors32.Length == source.vertexCount)
            {
                mesh.colors32 = Subset(source.colors32, vertices);
            }
            // UVs are read as Vector4 so every component of all eight channels is kept.
            for (int channel = 0; channel < 8; channel++)
            {
                List<Vector4> uvs = new();
                source.GetUVs(channel, uvs);
                if (uvs.Count == source.vertexCount)
                {
                    mesh.SetUVs(channel, Subset(uvs.ToArray(), vertices));
                }
            }
            mesh.boneWeights = compactWeights;
            // Bind poses follow boneMap so each compact bone slot keeps the bind pose of the
            // source bone it stands for.
            mesh.bindposes = Subset(source.bindposes, boneMap);
            mesh.subMeshCount = submeshes.Count;
            for (int slot = 0; slot < submeshes.Count; slot++)
            {
                // Bounds are skipped per submesh and computed once below.
                mesh.SetTriangles(submeshes[slot], slot, false);
            }
            mesh.RecalculateBounds();
            Entry entry = new()
            {
                Mesh = mesh,
                BoneIndices = boneMap.ToArray(),
                MaterialSlots = materialSlots.ToArray()
            };
            Cache.Add(source, entry);
            return entry;
        }

        /// <summary>
        /// Gathers elements in the order of the index list, which ties every copied attribute to
        /// the same compact vertex order.
        /// </summary>
        private static T[] Subset<T>(T[] source, List<int> indices)
        {
            T[] values = new T[indices.Count];
            for (int i = 0; i < indices.Count; i++)
            {
                values[i] = source[indices[i]];
            }
            return values;
        }

        /// <summary>
        /// Works on the given model in place and returns it. Renderers with no arm geometry are
        /// disabled and removed; the rest get the cut mesh with bone and material arrays rebuilt
        /// through the entry's index maps, so slot i of each new array matches slot i of the cut
        /// mesh.
        /// </summary>
        public static GameObject Convert(GameObject model)
        {
            AdventJacketToggle jacket = model.GetComponent<AdventJacketToggle>();
            // Called before any renderer changes; Rebind runs after them.
            if (jacket) jacket.PrepareForViewConversion();
            HashSet<Transform> arms = ArmBones(model);
            foreach (SkinnedMeshRenderer renderer in
                     model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Entry entry = Get(renderer, arms);
                if (entry == null)
                {
                    renderer.enabled = false;
                    Remove(renderer);
                    continue;
                }
                Transform[] bones = renderer.bones;
                Material[] materials = renderer.sharedMaterials;
                Transform[] compactBones =
                    new Transform[entry.BoneIndices.Length];
                Material[] compactMaterials =
                    new Material[entry.MaterialSlots.Length];
                for (int i = 0; i < compactBones.Length; i++)
                {
                    compactBones[i] = bones[entry.BoneIndices[i]];
                }
                for (int i = 0; i < compactMaterials.Length; i++)
                {
                    compactMaterials[i] = materials[entry.MaterialSlots[i]];
                }
                renderer.sharedMesh = entry.Mesh;
                renderer.bones = compactBones;
                renderer.sharedMaterials = compactMaterials;
                // Matches the at most four influences the cut weights carry.
                renderer.quality = SkinQuality.Bone4;
                // Keeps the skin updating even when Unity would judge the renderer offscreen.
                renderer.updateWhenOffscreen = true;
                // The arms view casts no shadows; the shadow comes from the separate shadow model.
                renderer.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            StripSimulation(model);
            if (jacket)
            {
                jacket.Rebind();
            }
            AdventViewModelPose pose =
                model.GetComponent<AdventViewModelPose>();
            if (!pose)
            {
                pose = model.AddComponent<AdventViewModelPose>();
            }
            pose.Initialize();
            return model;
        }

        /// <summary>
        /// Removes colliders and the listed behaviours, matched by full type name string. Each is
        /// disabled first because Destroy in play mode only takes effect at the end of the frame.
        /// </summary>
        public static void StripSimulation(GameObject model)
        {
            foreach (Collider collider in
                     model.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
                Remove(collider);
            }
            foreach (MonoBehaviour behaviour in
                     model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                string type = behaviour.GetType().FullName;
                if (type == "AdventSuit.AdventLollipopMount" ||
                    type == "AdventSuit.AdventSecondaryMotion" ||
                    type == "AdventSuit.AdventHeadTracking" ||
                    type == "AdventSuit.AdventFootGrounding" ||
                    type == "AdventSuit.AdventFace" ||
                    type == "AdventSuit.AdventReactionFace" ||
                    type == "AdventSuit.AdventDeathFace" ||
                    type == "AdventSuit.AdventToonFrame" ||
                    type == "JigglePhysics.JiggleRigBuilder")
                {
                    behaviour.enabled = false;
                    Remove(behaviour);
                }
            }
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode; outside it DestroyImmediate runs at once.
        /// </summary>
        private static void Remove(UnityEngine.Object component)
        {
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(component);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        /// <summary>
        /// Destroys every generated mesh and empties the cache; null entries have nothing to
        /// destroy.
        /// </summary>
        public static void Clear()
        {
            foreach (Entry entry in Cache.Values)
            {
                if (entry != null && entry.Mesh)
                {
                    Remove(entry.Mesh);
                }
            }
            Cache.Clear();
        }
    }

    public static class AdventFirstPersonPatch
    {
        /// <summary>
        /// Looks ModelReplacementAPI's internal types up by name; a missing MeshHelper or
        /// ViewModelUpdater type, ConvertModelToViewModel or UpdateViewModel throws here so a
        /// mismatch fails at install instead of leaving the hook off.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            Type meshHelper = typeof(BodyReplacementBase).Assembly.GetType(
                "ModelReplacement.Scripts.MeshHelper",
                true);
            var method = AccessTools.Method(
                meshHelper,
                "ConvertModelToViewModel",
                new[] { typeof(GameObject) });
            if (method == null)
            {
                throw new MissingMethodException(meshHelper.FullName,
                    "ConvertModelToViewModel");
            }
            harmony.Patch(
                original: method,
                prefix: new HarmonyMethod(
                    typeof(AdventFirstPersonPatch),
                    "BeforeConvert"));
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(BodyReplacementBase), "Awake"),
                postfix: new HarmonyMethod(
                    typeof(AdventFirstPersonPatch),
                    "AfterBodyCreated"));
            Type updater = typeof(BodyReplacementBase).Assembly.GetType(
                "ModelReplacement.Scripts.Player.ViewModelUpdater",
                true);
            MethodInfo updatePose = AccessTools.Method(updater, "UpdateViewModel", Type.EmptyTypes);
            if (updatePose == null) throw new MissingMethodException(updater.FullName, "UpdateViewModel");
            harmony.Patch(updatePose, prefix: new HarmonyMethod(typeof(AdventFirstPersonPatch), "BeforeViewPose"));
            harmony.Patch(AccessTools.Method(updater, "AssignViewModelReplacement",
                        new[] { typeof(GameObject), typeof(GameObject) }),
                postfix: new HarmonyMethod(typeof(AdventFirstPersonPatch), "AfterViewAssigned"));
        }

        /// <summary>
        /// Returning false makes Harmony skip the original conversion and use __result; models
        /// whose names don't start with Advent_ return true and convert as usual. __0 binds the
        /// first argument by position.
        /// </summary>
        private static bool BeforeConvert(
            GameObject __0, ref GameObject __result)
        {
            if (!__0 || !__0.name.StartsWith(
                    "Advent_", StringComparison.Ordinal))
            {
                return true;
            }
            __result = AdventFirstPersonMesh.Convert(__0);
            return false;
        }

        /// <summary>
        /// Runs after every body's Awake but acts only for AdventBody. The model, shadow and view
        /// model are private base-class fields, read by reflection.
        /// </summary>
        private static void AfterBodyCreated(BodyReplacementBase __instance)
        {
            if (!(__instance is AdventBody))
            {
                return;
            }
            GameObject model = AccessTools.Field(
                typeof(BodyReplacementBase),
                "replacementModel").GetValue(__instance) as GameObject;
            GameObject shadow = AccessTools.Field(
                typeof(BodyReplacementBase),
                "replacementModelShadow").GetValue(__instance) as GameObject;
            if (model && shadow)
            {
                // The shadow copy loses its simulation components and gets an AdventShadowPose
                // initialized with the main model.
                AdventFirstPersonMesh.StripSimulation(shadow);
                AdventShadowPose copier =
                    shadow.AddComponent<AdventShadowPose>();
                copier.Initialize(model);
            }
            GameObject view = AccessTools.Field(
                typeof(BodyReplacementBase),
                "replacementViewModel").GetValue(__instance) as GameObject;
            if (view && __instance.controller)
            {
                AdventViewModelPose pose =
                    view.GetComponent<AdventViewModelPose>();
                SkinnedMeshRenderer arms =
                    __instance.controller.thisPlayerModelArms;
                // Binding needs both the pose component Convert added and the player's arm
                // renderer.
                if (pose && arms)
                {
                    pose.Bind(arms,
                              __instance.controller.playerModelArmsMetarig);
                }
            }
            AdventOutfitControl.AttachViews(__instance as AdventBody);
            AdventClawControl.AttachViews(__instance as AdventBody);
        }

        private static bool BeforeViewPose(ViewModelUpdater __instance)
        {
            GameObject view = __instance.replacementViewModel;
            if (!view)
            {
                return true;
            }
            AdventViewModelPose pose =
                view.GetComponent<AdventViewModelPose>();
            // The original pose update runs when there is no pose component or Step returns false;
            // when Step returns true it is skipped.
            return !pose || !pose.Step();
        }

        private static void AfterViewAssigned(GameObject __0,
                                              GameObject __1)
        {
            // The first argument must carry the player controller and the second the pose
            // component; if either object is missing nothing is bound.
            if (!__0 || !__1)
            {
                return;
            }
            AdventViewModelPose pose =
                __1.GetComponent<AdventViewModelPose>();
            if (!pose)
            {
                return;
            }
            var player = __0.GetComponent<
                    GameNetcodeStuff.PlayerControllerB>();
            if (player)
            {
                pose.Bind(player.thisPlayerModelArms,
                          player.playerModelArmsMetarig);
            }
        }
    }
/// <summary>
/// Moves the model's hips vertically so its lower sole sits at the height the player's lower foot
/// implies. Bone lookups are cached per player renderer; while any bone is missing ready stays
/// false and the lookup reruns on every call. Each reference bone's local position is reused as an
/// offset in the matching player foot's space.
/// </summary>
public class AdventFootAlignment : MonoBehaviour
{
    private Transform hip;
    private Transform leftSole;
    private Transform rightSole;
    private Transform playerLeft;
    private Transform playerRight;
    private Vector3 leftReference;
    private Vector3 rightReference;
    private SkinnedMeshRenderer source;
    private bool ready;
    public float LastCorrection { get; private set; }
    public void Align(SkinnedMeshRenderer player)
    {
        if (!player) return;
        if (!ready || source != player)
        {
            source = player;
            var animator = GetComponent<Animator>();
            if (!animator || !animator.isHuman) return;
            hip = animator.GetBoneTransform(HumanBodyBones.Hips);
            var bones = GetComponentsInChildren<Transform>(true);
            leftSole = bones.FirstOrDefault(t => t.name == "AdventSole.L");
            rightSole = bones.FirstOrDefault(t => t.name == "AdventSole.R");
            var leftReferenceBone = bones.FirstOrDefault(
                t => t.name == "EmployeeSoleReference.L");
            var rightReferenceBone = bones.FirstOrDefault(
                t => t.name == "EmployeeSoleReference.R");
            playerLeft = player.bones.FirstOrDefault(t => t.name == "foot.L");
            playerRight = player.bones.FirstOrDefault(t => t.name == "foot.R");
            ready = hip && leftSole && rightSole && leftReferenceBone &&
                rightReferenceBone && playerLeft && playerRight;
            if (!ready) return;
            leftReference = leftReferenceBone.localPosition;
            rightReference = rightReferenceBone.localPosition;
        }
        // Example: reference points at 0.05 and 0.07 give a target of 0.05; soles at 0.12 and 0.08
        // give 0.08, so the correction is -0.03 and the hips move down by 0.03.
        float target = Mathf.Min(
            playerLeft.TransformPoint(leftReference).y,
            playerRight.TransformPoint(rightReference).y);
        float actual = Mathf.Min(leftSole.position.y, rightSole.position.y);
        LastCorrection = target - actual;
        // A non-finite correction leaves the hips alone, though LastCorrection still reports it.
        if (float.IsNaN(LastCorrection) || float.IsInfinity(LastCorrection)) return;
        // Only the hip moves, so everything parented under it shifts with it.
        hip.position += Vector3.up * LastCorrection;
    }
}
}
