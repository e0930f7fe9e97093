/*
 * Mirrors a source avatar onto this object's hierarchy every LateUpdate. Initialize applies the
 * source's current outfit and glow choices to matching components here, pairs each ancestor of the
 * source's skinned-renderer bones with the same-named transform here, and pairs renderers by name
 * and shared mesh. Step copies local positions, local rotations and blend shape weights through
 * those pairs, and each Sync method remembers the last value it applied and calls Apply only when
 * the source changes. Execution order 500 runs LateUpdate after components ordered earlier, such
 * as AdventSecondaryMotion at 300, so it copies their pose for that frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AdventSuit
{
    /// <summary>Continuously copies a primary avatar's pose into its local shadow copy.</summary>
    [DefaultExecutionOrder(500)]
    public class AdventShadowPose : MonoBehaviour
    {
        /// <summary>
        /// Parallel arrays: index i of sourceBones drives index i of targetBones.
        /// </summary>
        private Transform[] sourceBones, targetBones;
        private SkinnedMeshRenderer[] sourceFaces, targetFaces;
        /// <summary>
        /// Blend shape count per source renderer, read once in Initialize.
        /// </summary>
        private int[] shapeCounts;
        private AdventEyeGlow sourceGlow, targetGlow;
        /// <summary>
        /// Starts false, so SyncGlow applies the glow once the source reports it enabled.
        /// </summary>
        private bool glowApplied;
        private AdventJacketToggle sourceJacket, targetJacket;
        /// <summary>
        /// Left at true when either side lacks the component, and then its sync never acts.
        /// </summary>
        private bool jacketShown = true;
        private AdventClawToggle sourceClaws, targetClaws;
        private bool clawsShown = true;
        private AdventBijouAccessories sourceBijou, targetBijou;
        private bool crownShown = true, ornamentsShown = true;
        public int CopiedBones { get { return sourceBones == null ? 0 : sourceBones.Length; } }

        /// <summary>Records bone and skinned-renderer pairs matched by name.</summary>
        public void Initialize(GameObject source)
        {
            sourceGlow = source.GetComponent<AdventEyeGlow>();
            if (sourceGlow)
            {
                targetGlow = GetComponent<AdventEyeGlow>();
                // The glow component is added here when missing, so a source glow can always be
                // mirrored.
                if (!targetGlow) targetGlow = gameObject.AddComponent<AdventEyeGlow>();
                targetGlow.Initialize();
            }
            sourceJacket = source.GetComponent<AdventJacketToggle>();
            targetJacket = GetComponent<AdventJacketToggle>();
            if (sourceJacket && targetJacket)
            {
                targetJacket.Initialize();
                targetJacket.Apply(sourceJacket.Shown);
                jacketShown = sourceJacket.Shown;
            }
            sourceClaws = source.GetComponent<AdventClawToggle>();
            targetClaws = GetComponent<AdventClawToggle>();
            if (sourceClaws && targetClaws)
            {
                targetClaws.Initialize();
                targetClaws.Apply(sourceClaws.Shown);
                clawsShown = sourceClaws.Shown;
            }
            sourceBijou = source.GetComponent<AdventBijouAccessories>();
            targetBijou = GetComponent<AdventBijouAccessories>();
            if (sourceBijou && targetBijou)
            {
                targetBijou.Apply(sourceBijou.CrownShown, sourceBijou.OrnamentsShown);
                crownShown = sourceBijou.CrownShown;
                ornamentsShown = sourceBijou.OrnamentsShown;
            }
            Dictionary<string, Transform> bonesByName = new Dictionary<string, Transform>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (!bonesByName.ContainsKey(t.name)) bonesByName.Add(t.name, t);
            List<Transform> fromBones = new List<Transform>(), toBones = new List<Transform>();
            HashSet<Transform> mapped = new HashSet<Transform>();
            foreach (SkinnedMeshRenderer r in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (Transform bone in r.bones)
                    for (Transform t = bone; t && t != source.transform; t = t.parent)
                    {
                        // Walks each bone up to, but not including, the source root; the set stops
                        // the walk at a transform already seen, so shared ancestors are handled
                        // once. Transforms with no same-named match are skipped.
                        if (!mapped.Add(t)) break;
                        Transform target;
                        if (bonesByName.TryGetValue(t.name, out target)) { fromBones.Add(t); toBones.Add(target); }
                    }
            sourceBones = fromBones.ToArray(); targetBones = toBones.ToArray();
            Dictionary<string, SkinnedMeshRenderer> facesByName = new Dictionary<string, SkinnedMeshRenderer>();
            // Unlike bones, a later renderer with a repeated name overwrites the earlier one.
            foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true)) facesByName[r.name] = r;
            List<SkinnedMeshRenderer> fromFaces = new List<SkinnedMeshRenderer>(), toFaces = new List<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer r in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                SkinnedMeshRenderer target;
                // Ink renderers are excluded, and meshes must match so blend shape indices line
                // up.
                if (!AdventInkOutline.IsInk(r) && facesByName.TryGetValue(r.name, out target) && target.sharedMesh == r.sharedMesh)
                { fromFaces.Add(r); toFaces.Add(target); }
            }
            sourceFaces = fromFaces.ToArray(); targetFaces = toFaces.ToArray();
            shapeCounts = new int[sourceFaces.Length];
            for (int i = 0; i < shapeCounts.Length; i++) shapeCounts[i] = sourceFaces[i].sharedMesh.blendShapeCount;
            // Copies at once, so the copy matches before the next LateUpdate.
            Step();
        }

        /// <summary>Copies local transforms and blend shape weights from the primary avatar.</summary>
        public void Step()
        {
            // Does nothing until Initialize has built the pairs.
            if (sourceBones == null) return;
            for (int i = 0; i < sourceBones.Length; i++)
                if (sourceBones[i] && targetBones[i])
                { targetBones[i].localPosition = sourceBones[i].localPosition; targetBones[i].localRotation = sourceBones[i].localRotation; }
            if (sourceFaces != null)
                for (int i = 0; i < sourceFaces.Length; i++)
                {
                    if (!sourceFaces[i] || !targetFaces[i]) continue;
                    for (int s = 0; s < shapeCounts[i]; s++)
                    {
                        float value = sourceFaces[i].GetBlendShapeWeight(s);
                        // Only weights that differ are written.
                        if (targetFaces[i].GetBlendShapeWeight(s) != value) targetFaces[i].SetBlendShapeWeight(s, value);
                    }
                }
        }

        private void LateUpdate()
        {
            Step(); SyncGlow(); SyncJacket(); SyncClaws(); SyncBijou();
        }

        /// <summary>Copies the primary avatar's jacket choice.</summary>
        public void SyncJacket()
        {
            if (sourceJacket && targetJacket && jacketShown != sourceJacket.Shown)
            { jacketShown = sourceJacket.Shown; targetJacket.Apply(jacketShown); }
        }

        /// <summary>Copies the primary avatar's claw choice.</summary>
        public void SyncClaws()
        {
            if (sourceClaws && targetClaws && clawsShown != sourceClaws.Shown)
            {
                clawsShown = sourceClaws.Shown; targetClaws.Apply(clawsShown);
            }
        }

        /// <summary>Copies the primary avatar's crown and ornament choices.</summary>
        public void SyncBijou()
        {
            if (sourceBijou && targetBijou && (crownShown != sourceBijou.CrownShown || ornamentsShown != sourceBijou.OrnamentsShown))
            {
                crownShown = sourceBijou.CrownShown;
                ornamentsShown = sourceBijou.OrnamentsShown;
                targetBijou.Apply(crownShown, ornamentsShown);
            }
        }

        /// <summary>Copies the primary avatar's eye emission state.</summary>
        public void SyncGlow()
        {
            if (sourceGlow && targetGlow && glowApplied != sourceGlow.Enabled)
            {
                glowApplied = sourceGlow.Enabled;
                targetGlow.Apply(glowApplied);
            }
        }

        private void OnEnable()
        {
            // Catches up on re-enable; before Initialize this returns immediately.
            Step();
        }
    }
}
