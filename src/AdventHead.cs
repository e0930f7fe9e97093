/*
 * Turns a character's neck and head bones toward an attention direction after animation has run,
 * and keeps outline renderers in step with the body renderers they trace. It also hides a jacket
 * by swapping in cached mesh copies with the jacket triangles removed, optionally with uncovered
 * texture twins, and tracks a per-player jacket state driven by a keybind or by network state.
 * Head tracking undoes its previous bone write before each step, and only where nothing else has
 * overwritten the bone since. The mesh variants, their reverse map and the material twin origins
 * sit in static dictionaries shared by every toggle until ClearCache releases them. A toggle must
 * be initialized before Apply, and Rebind rebuilds its slots after the renderers or meshes change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using GameNetcodeStuff;

namespace AdventSuit {
/// <summary>
/// Order 200 runs this LateUpdate after scripts at the default order 0 and before the ink outline
/// at order 1000.
/// </summary>
[DefaultExecutionOrder(200)]
public class AdventHeadTracking : MonoBehaviour {
    /// <summary>
    /// Angles are in degrees and measured against the aim frame: yaw is limited to ±50, pitch to 45
    /// down and 35 up, and each step may rotate the look by at most 55 degrees in total.
    /// </summary>
    public const float MaximumYaw = 50f;
    public const float MaximumUpPitch = 35f;
    public const float MaximumDownPitch = 45f;
    public const float MaximumCorrection = 55f;
    /// <summary>
    /// Fraction of the correction given to the neck; the head, as its child, inherits that part and
    /// then receives the remaining 0.7 about the same axis.
    /// </summary>
    public const float NeckShare = 0.3f;

    public PlayerControllerB Player;
    public bool TrackingEnabled = true;
    /// <summary>
    /// When null, the component's own transform rotation serves as the aim frame.
    /// </summary>
    public Quaternion? WorldAimFrame;

    readonly AdventAttention attention = new AdventAttention();
    /// <summary>
    /// Frame token of the last smoothing update; int.MinValue never matches a real frame count, so
    /// the next call always updates.
    /// </summary>
    int previousFrame = int.MinValue;
    public bool HasAttentionTarget { get; private set; }
    public Vector3 AttentionDirection { get; private set; }
    public float CurrentYaw => yaw;
    public float CurrentPitch => pitch;
    public float LastCorrectionAngle { get; private set; }

    Transform neck, head;
    /// <summary>
    /// Offset from the head bone to the gaze frame, captured once so LookForward and LookUp follow
    /// the head as it moves.
    /// </summary>
    Quaternion headToLook;
    /// <summary>
    /// Base holds the pose found before this behaviour wrote the bones; Applied holds what it
    /// wrote, for later comparison.
    /// </summary>
    Quaternion neckBase, headBase, neckApplied, headApplied;
    /// <summary>
    /// Rest pose captured at initialization, used by PrepareNeutralTrackingPose.
    /// </summary>
    Quaternion neutralNeck, neutralHead;
    bool ready, initializationAttempted, applied;
    float yaw, pitch, aimWeight;
    RaidNightLod performanceLod;
    bool performanceResolved;
    public bool Ready => ready;
    /// <summary>
    /// Until the bones are found, the look falls back to the component's own forward and up.
    /// </summary>
    public Vector3 LookForward => ready ? head.rotation * headToLook * Vector3.forward : transform.forward;
    public Vector3 LookUp => ready ? head.rotation * headToLook * Vector3.up : transform.up;

void Awake() { Initialize(); }
/// <summary>
/// Tries humanoid Neck and Head bones first, then falls back to named bones; the head must sit
/// under the neck so it inherits the neck's share of the correction.
/// </summary>
void Initialize() {
    // Only one attempt is made, so a model whose bones are not found stays not ready for the life
    // of this component.
    if (ready || initializationAttempted) return;
    initializationAttempted = true;
    var bones = GetComponentsInChildren<Transform>(true);
    var animator = GetComponentInChildren<Animator>();
    neck = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Neck) : null;
    head = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
    if (!neck) neck = bones.FirstOrDefault(t => t.name == "DEF-spine.005");
    if (!head) head = bones.FirstOrDefault(t => t.name == "DEF-spine.006");
    ready = neck && head && head.IsChildOf(neck);
    if (!ready) return;
    var gazeFrame = bones.FirstOrDefault(t => t.name == "AdventGazeFrame");
    // Without a gaze frame the offset is the inverse of the initial head rotation, so at the
    // initial pose LookForward equals world forward.
    headToLook = Quaternion.Inverse(head.rotation) * (gazeFrame ? gazeFrame.rotation : Quaternion.identity);
    neckBase = neutralNeck = neck.localRotation;
    headBase = neutralHead = head.localRotation;
}

/// <summary>
/// Used to reject NaN or infinite directions before they reach the angle math.
/// </summary>
static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
// Compare both covers of the rotation, so q and -q count as the same pose.
static bool SameRotation(Quaternion a, Quaternion b) {
    float sign = Quaternion.Dot(a, b) < 0f ? -1f : 1f;
    float dx = a.x - sign * b.x, dy = a.y - sign * b.y, dz = a.z - sign * b.z, dw = a.w - sign * b.w;
    // The threshold on the squared distance allows roughly 3e-5 per component after the sign flip.
    return dx * dx + dy * dy + dz * dz + dw * dw < 1e-9f;
}

// Return to the pose captured before this behaviour wrote the bones, but only where
// nothing else has written them since.
void RestoreAppliedPose() {
    if (!ready || !applied) return;
    if (SameRotation(neck.localRotation, neckApplied)) neck.localRotation = neckBase;
    if (SameRotation(head.localRotation, headApplied)) head.localRotation = headBase;
    applied = false;
}
public void PrepareForAvatarPose() => RestoreAppliedPose();
/// <summary>
/// Restores the bones, takes the result as this frame's base, smooths yaw, pitch and weight once
/// per frame token, and rotates the bones toward the smoothed look; when tracking is false the
/// weight fades to zero.
/// </summary>
public void StepFromDirection(Vector3 direction, float deltaTime, int frameToken, bool tracking = true) {
    Initialize();
    if (!ready) return;
    RestoreAppliedPose();
    neckBase = neck.localRotation;
    headBase = head.localRotation;
    // A zero, tiny or non-finite direction counts as no target.
    bool aimedCorrection = tracking && TrackingEnabled && Finite(direction) && direction.sqrMagnitude > 1e-8f;
    var frame = WorldAimFrame ?? transform.rotation;
    if (previousFrame != frameToken) {
        previousFrame = frameToken;
        // Without a target, the angle targets stay at their current values, so the look holds
        // still while the weight fades.
        float targetYaw = yaw, targetPitch = pitch;
        if (aimedCorrection) {
            // Yaw comes from atan2(x, z) in the frame's local space: (1, 0, 1) gives 45, and (1,
            // 0, 0) gives 90, clamped to 50. Pitch (0, 1, 1) gives 45, clamped to 35 up; (0, -1,
            // 1) gives -45, which is allowed.
            var local = Quaternion.Inverse(frame) * direction.normalized;
            targetYaw = Mathf.Clamp(
                Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg,
                -MaximumYaw, MaximumYaw);
            targetPitch = Mathf.Clamp(Mathf.Atan2(local.y, Mathf.Sqrt(
                local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg,
                -MaximumDownPitch, MaximumUpPitch);
        }
        // Exponential approach that does not depend on frame rate: at 60 fps, dt ≈ 0.0167 gives
        // blend ≈ 0.15; the 0.1 cap gives at most 1 - e^-1 ≈ 0.63 on a long frame; dt 0 gives 0
        // and no change.
        var blend = 1f - Mathf.Exp(-Mathf.Clamp(deltaTime, 0f, .1f) * 10f);
        yaw = Mathf.Lerp(yaw, targetYaw, blend);
        pitch = Mathf.Lerp(pitch, targetPitch, blend);
        aimWeight = Mathf.Lerp(aimWeight, aimedCorrection ? 1f : 0f, blend);
    }
    LastCorrectionAngle = 0f;
    // With no weight, the bones keep the pose restored above and nothing is recorded as applied.
    if (!TrackingEnabled || aimWeight < 1e-6f) return;

    // Pitch is negated because a positive Euler x rotates forward downward, while positive pitch
    // here means looking up.
    var targetLook = frame * Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
    // Measured from the look of the animated pose, so the correction adds to the animation instead
    // of replacing it.
    var correction = Quaternion.FromToRotation(LookForward, targetLook);
    correction = Quaternion.RotateTowards(Quaternion.identity, correction, MaximumCorrection);
    correction = Quaternion.Slerp(Quaternion.identity, correction, aimWeight);
    LastCorrectionAngle = Quaternion.Angle(Quaternion.identity, correction);
    // The correction is applied in world space, neck first: for a 40 degree correction the neck
    // turns 12 degrees, carrying the head along, and the head then adds 28 degrees about the same
    // axis, 40 in total.
    neck.rotation = Quaternion.Slerp(Quaternion.identity, correction, NeckShare) * neck.rotation;
    head.rotation = Quaternion.Slerp(Quaternion.identity, correction, 1f - NeckShare) * head.rotation;
    // Recorded in local space so RestoreAppliedPose can tell whether another writer changed the
    // bones afterward.
    neckApplied = neck.localRotation;
    headApplied = head.localRotation;
    applied = true;
}
/// <summary>
/// Per-frame driver: reads the LOD and the config, builds the aim from the player's rotation, asks
/// the attention logic for a target, and passes the result to StepFromDirection.
/// </summary>
public void Step() {
    if (!performanceResolved) {
        // The LOD component is looked up once and cached, including when it is absent.
        performanceLod = GetComponent<RaidNightLod>();
        performanceResolved = true;
    }
    // Tier 2 returns the bones to the animation and drops all aim state.
    if (performanceLod && performanceLod.Tier == 2) {
        ResetAim();
        return;
    }
    TrackingEnabled = Plugin.HeadTracking.Value;
    bool playerControlledTracking = Player && TrackingEnabled && !Player.isPlayerDead && Player.isPlayerControlled;
    Initialize();
    WorldAimFrame = Player ? Player.transform.rotation : null;
    var frame = WorldAimFrame ?? transform.rotation;
    var aim = frame * Vector3.forward;
    // When the condition below short-circuits, Resolve is not called and the direction stays the
    // plain forward aim.
    var correctionAim = aim;
    HasAttentionTarget = playerControlledTracking && ready &&
        attention.Resolve(Player, transform, head.position, aim, Time.unscaledTime, out correctionAim);
    AttentionDirection = correctionAim;
    // Without a controlling living player, the attention state is cleared so an old target does
    // not carry over.
    if (!playerControlledTracking) attention.Reset();
    StepFromDirection(correctionAim, Time.deltaTime, Time.frameCount, HasAttentionTarget);
}
/// <summary>
/// Sets the bones to the rest pose; applied is already false here, so a later restore leaves this
/// pose alone.
/// </summary>
public void PrepareNeutralTrackingPose() {
    Initialize();
    if (!ready) return;
    RestoreAppliedPose();
    neck.localRotation = neutralNeck;
    head.localRotation = neutralHead;
}
void LateUpdate() { Step(); }
/// <summary>
/// Zero weight makes the next step return before any bone write, and the reset token forces the
/// next call to smooth again from zero.
/// </summary>
public void ResetAim() {
    RestoreAppliedPose();
    yaw = pitch = aimWeight = 0f;
    previousFrame = int.MinValue;
    LastCorrectionAngle = 0f;
    HasAttentionTarget = false;
    attention.Reset();
}
/// <summary>
/// Disabling hands the bones back to the animation.
/// </summary>
void OnDisable() { ResetAim(); }
}

// Ink outline renderers are children of the body renderers they trace; each frame they
// take over the body's visibility, layer, mesh, bounds and blend shape weights.
[DefaultExecutionOrder(1000)]
public sealed class AdventInkOutline : MonoBehaviour {
    public const string Prefix = "Advent Ink ";
    readonly List<Pair> pairs = new List<Pair>();
    bool initialized;

    sealed class Pair {
        public SkinnedMeshRenderer Source, Ink;
        public Mesh Mesh;
        /// <summary>
        /// Cached when the mesh changes, so the copy loop does not read blendShapeCount every
        /// frame.
        /// </summary>
        public int Shapes; // the mesh's blend shape count, cached with it (0 when absent)
        public Bounds Bounds;
    }

    /// <summary>
    /// Ordinal prefix match on the renderer's name.
    /// </summary>
    public static bool IsInk(SkinnedMeshRenderer r) => r && r.name.StartsWith(Prefix, StringComparison.Ordinal);
    public int RendererPairs { get { Initialize(); return pairs.Count; } }
    /// <summary>
    /// Runs once: each ink renderer is paired with a SkinnedMeshRenderer on its direct parent, and
    /// inks without one are skipped; renderers added later are not picked up.
    /// </summary>
    public void Initialize() {
        if (initialized) return;
        initialized = true;
        foreach (var ink in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (IsInk(ink) && ink.transform.parent) {
                var source = ink.transform.parent.GetComponent<SkinnedMeshRenderer>();
                if (source) pairs.Add(new Pair { Source = source, Ink = ink });
            }
    }
    /// <summary>
    /// forceShapes copies the blend shape weights even when neither renderer is visible.
    /// </summary>
    public void Step(bool forceShapes = false) {
        Initialize();
        // Pairs whose renderers were destroyed are skipped but stay in the list.
        foreach (var p in pairs) if (p.Source && p.Ink) {
            var source = p.Source;
            var ink = p.Ink;
            // The outline casts no shadow of its own and hides with the body.
            bool draw = source.enabled && source.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
            if (ink.enabled != draw) ink.enabled = draw;
            int layer = source.gameObject.layer;
            if (ink.gameObject.layer != layer) ink.gameObject.layer = layer;
            // When something swaps the body's mesh, such as the jacket toggle, the ink gets the
            // same mesh object on its next step and the shape count is taken again.
            if (p.Mesh != source.sharedMesh) {
                p.Mesh = source.sharedMesh;
                ink.sharedMesh = p.Mesh;
                p.Shapes = p.Mesh ? p.Mesh.blendShapeCount : 0;
            }
            var b = source.localBounds;
            if (p.Bounds != b) { p.Bounds = b; ink.localBounds = b; }
            // Copy blend shapes only while either renderer is actually drawn.
            if (ink.enabled && (forceShapes || source.isVisible || ink.isVisible))
                for (int k = 0; k < p.Shapes; k++) {
                    float w = source.GetBlendShapeWeight(k);
                    if (ink.GetBlendShapeWeight(k) != w) ink.SetBlendShapeWeight(k, w);
                }
        }
    }
    void Awake() { Initialize(); }
    void LateUpdate() { Step(); }
}

// Hides the jacket by swapping in mesh variants without its faces, and optionally
// swaps body textures for uncovered twins.
public sealed class AdventJacketToggle : MonoBehaviour {
    /// <summary>
    /// Name prefixes of materials whose whole submesh is removed; DrawstringBones holds exact bone
    /// names.
    /// </summary>
    public string[] JacketMaterials = new string[0];
    public string[] DrawstringBones = new string[0];
    public string[] PhysicsBones = new string[0];
    public string Character;
    public Texture CleanBodyTexture, CleanDressTexture;

    /// <summary>
    /// Starts true, so Apply(true) right after initialization changes nothing.
    /// </summary>
    public bool Shown { get; private set; } = true;

    sealed class MaterialSlot { public SkinnedMeshRenderer Renderer; public Material[] On, Off; }
    readonly List<MaterialSlot> materialSlots = new List<MaterialSlot>();
    readonly List<Material> owned = new List<Material>();
    /// <summary>
    /// Maps each twin material to the material it was cloned from, across all toggles, so a
    /// renderer still carrying a twin can be led back to its stock material.
    /// </summary>
    static readonly Dictionary<Material, Material> materialOrigins = new Dictionary<Material, Material>();
    bool MaterialIsJacket(Material m) => m && JacketMaterials.Any(n => m.name.StartsWith(n, StringComparison.Ordinal));
    /// <summary>
    /// Picks the clean texture by material name prefix; returns null when no prefix matches or the
    /// matching texture is unset.
    /// </summary>
    Texture UncoveredTexture(Material m) {
        if (!m) return null;
        if (CleanBodyTexture && (m.name.StartsWith("MococoAbyssgard_Material_00") ||
            m.name.StartsWith("MococoAbyssgard_Material_01") ||
            m.name.StartsWith("MococoAbyssgard_Material_03"))) return CleanBodyTexture;
        if (CleanDressTexture && (m.name.StartsWith("ShioriNovella_Material_19") ||
                m.name.StartsWith("ShioriNovella_Material_20") ||
                m.name.StartsWith("ShioriNovella_Material_27"))) return CleanDressTexture;
        return null;
    }

    sealed class Variant { public Mesh On, Off; public int Removed; }
    sealed class Slot { public SkinnedMeshRenderer Renderer; public Variant Mesh; }
    /// <summary>
    /// Keyed by the original mesh, so renderers sharing a mesh share one variant; originals maps
    /// each jacket-off copy back to its source.
    /// </summary>
    static readonly Dictionary<Mesh, Variant> cache = new Dictionary<Mesh, Variant>();
    static readonly Dictionary<Mesh, Mesh> originals = new Dictionary<Mesh, Mesh>();
    readonly List<Slot> slots = new List<Slot>();
    public int RemovedTriangles => slots.Sum(s => s.Mesh.Removed);

    /// <summary>
    /// Looks up the original mesh first, so a renderer currently showing the jacket-off copy
    /// resolves to the same cache entry.
    /// </summary>
    Variant Get(SkinnedMeshRenderer renderer) {
        var source = renderer.sharedMesh;
        if (originals.TryGetValue(source, out var original)) source = original;
        if (cache.TryGetValue(source, out var variant)) return variant;

        // A vertex belongs to the jacket when the drawstring bones own more than a
        // quarter of its weight.
        var weights = source.boneWeights;
        // Indices into this renderer's bone array whose names are listed; the result is cached per
        // mesh, so the first renderer seen with a mesh decides for all of them.
        var bones = new HashSet<int>(Enumerable.Range(0, renderer.bones.Length)
            .Where(i => DrawstringBones.Contains(renderer.bones[i].name)));
        var vertexJacket = new bool[weights.Length];
        for (int i = 0; i < weights.Length; i++) {
            var w = weights[i];
            // Example: weights 0.2 and 0.1 on drawstring bones sum to 0.3 and mark the vertex;
            // exactly 0.25 does not.
            vertexJacket[i] =
                (bones.Contains(w.boneIndex0) ? w.weight0 : 0) +
                (bones.Contains(w.boneIndex1) ? w.weight1 : 0) +
                (bones.Contains(w.boneIndex2) ? w.weight2 : 0) +
                (bones.Contains(w.boneIndex3) ? w.weight3 : 0) > 0.25f;
        }

        var materials = renderer.sharedMaterials;
        var submeshes = new int[source.subMeshCount][];
        int removedTriangles = 0;
        for (int submesh = 0; submesh < submeshes.Length; submesh++) {
            var triangles = source.GetTriangles(submesh);
            // The submesh keeps its index with an empty triangle list, so material slots still
            // line up with submeshes.
            if (submesh < materials.Length && MaterialIsJacket(materials[submesh])) {
                removedTriangles += triangles.Length / 3;
                submeshes[submesh] = new int[0];
                continue;
            }
            var kept = new List<int>();
            for (int i = 0; i + 2 < triangles.Length; i += 3) {
                // A triangle is removed only when all three of its vertices are jacket vertices;
                // edge triangles with one or two stay.
                if (vertexJacket[triangles[i]] && vertexJacket[triangles[i + 1]] && vertexJacket[triangles[i + 2]])
                    removedTriangles++;
                else { kept.Add(triangles[i]); kept.Add(triangles[i + 1]); kept.Add(triangles[i + 2]); }
            }
            submeshes[submesh] = kept.ToArray();
        }
        // With nothing removed, On and Off are the same mesh, no copy is made, and Initialize adds
        // no slot for it.
        if (removedTriangles == 0) {
            cache[source] = new Variant { On = source, Off = source };
            return cache[source];
        }

        var off = UnityEngine.Object.Instantiate(source);
        off.name = source.name + "_JacketOff";
        // Switches to 32-bit indices when any kept index exceeds 65535.
        if (off.indexFormat == IndexFormat.UInt16 && submeshes.Any(t => t.Any(i => i > ushort.MaxValue)))
            off.indexFormat = IndexFormat.UInt32;
        off.subMeshCount = submeshes.Length;
        // Bounds are not recalculated; the source bounds are copied instead, so the culling box
        // stays the same.
        for (int i = 0; i < submeshes.Length; i++) off.SetTriangles(submeshes[i], i, false);
        off.bounds = source.bounds;
        variant = new Variant { On = source, Off = off, Removed = removedTriangles };
        cache[source] = variant;
        originals[off] = source;
        return variant;
    }

    // Builds every jacket variant ahead of time.
    public void Prime() {
        foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (renderer.sharedMesh && !AdventInkOutline.IsInk(renderer)) Get(renderer);
    }

bool initialized;
SkinnedMeshRenderer[] uncovered = new SkinnedMeshRenderer[0];
/// <summary>
/// Runs once per Rebind: enables the uncovered-sleeve renderers opposite to Shown, records
/// renderers whose mesh loses triangles, and builds texture twins when a clean texture is set.
/// </summary>
public void Initialize() {
    if (initialized) return;
    initialized = true;
    uncovered = GetComponentsInChildren<SkinnedMeshRenderer>(true)
        .Where(r => r.name == "FuwawaJacketOffSleeves").ToArray();
    foreach (var r in uncovered) r.enabled = !Shown;
    foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        if (r.sharedMesh && !AdventInkOutline.IsInk(r)) {
            var mesh = Get(r);
            if (mesh.Removed > 0) slots.Add(new Slot { Renderer = r, Mesh = mesh });
            if (CleanBodyTexture || CleanDressTexture) {
                // Start from the stock materials, not from twins left on a reused avatar.
                var originalMaterials = r.sharedMaterials;
                for (int i = 0; i < originalMaterials.Length; i++)
                    if (materialOrigins.TryGetValue(originalMaterials[i], out var origin))
                        originalMaterials[i] = origin;
                // Assigned, then read back, so the On array holds the stock materials.
                r.sharedMaterials = originalMaterials;
                var on = r.sharedMaterials;
                var off = (Material[])on.Clone();
                bool changed = false;
                for (int i = 0; i < on.Length; i++) if (UncoveredTexture(on[i])) {
                    // Each twin belongs to this toggle and is destroyed at Rebind or OnDestroy.
                    var twin = new Material(on[i]);
                    twin.SetTexture("_BaseColorMap", UncoveredTexture(on[i]));
                    off[i] = twin;
                    owned.Add(twin);
                    materialOrigins[twin] = on[i];
                    changed = true;
                }
                if (changed) materialSlots.Add(new MaterialSlot { Renderer = r, On = on, Off = off });
            }
        }
}

public void Rebind() {
    // A hidden jacket is shown first, so the meshes and fit shape match the Shown state set below.
    if (!Shown) Apply(true);
    // Stock materials go back before the twins are destroyed, so no renderer is left pointing at a
    // destroyed material.
    foreach (var slot in materialSlots) if (slot.Renderer) slot.Renderer.sharedMaterials = slot.On;
    foreach (var m in owned) {
        materialOrigins.Remove(m);
        if (m) UnityEngine.Object.Destroy(m);
    }
    materialSlots.Clear();
    owned.Clear();
    slots.Clear();
    // Cleared so Initialize runs again and picks up the current renderers and meshes.
    initialized = false;
    Shown = true;
    Initialize();
}

// Puts the original meshes back before the model is converted into a view model.
public void PrepareForViewConversion() {
    foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        if (r.sharedMesh && originals.TryGetValue(r.sharedMesh, out var original))
            r.sharedMesh = original;
    GetComponent<AdventInkOutline>()?.Step(true);
}

/// <summary>
/// Does nothing when the state already matches. The fit shape is looked up on the newly assigned
/// mesh and set to 100 when the jacket is hidden and to 0 when it is shown.
/// </summary>
public void Apply(bool shown) {
    Initialize();
    if (Shown == shown) return;
    Shown = shown;
    foreach (var s in slots) if (s.Renderer) {
        s.Renderer.sharedMesh = shown ? s.Mesh.On : s.Mesh.Off;
        int fit = s.Renderer.sharedMesh.GetBlendShapeIndex("jacket_off_fit");
        if (fit >= 0) s.Renderer.SetBlendShapeWeight(fit, shown ? 0f : 100f);
    }
    foreach (var r in uncovered) if (r) r.enabled = !shown;
    foreach (var slot in materialSlots) if (slot.Renderer)
        slot.Renderer.sharedMaterials = shown ? slot.On : slot.Off;
    // Clothing physics is updated only after a real change of state.
    AdventClothingPhysics.Update(gameObject, Character);
}

/// <summary>
/// Restores stock materials and destroys the twins; the cached meshes stay for other toggles.
/// </summary>
void OnDestroy() {
    foreach (var slot in materialSlots) if (slot.Renderer) slot.Renderer.sharedMaterials = slot.On;
    foreach (var m in owned) {
        materialOrigins.Remove(m);
        if (m) UnityEngine.Object.Destroy(m);
    }
}

// Releases the jacket-off meshes.
public static void ClearCache() {
    foreach (var v in cache.Values)
        if (v.Off && v.Off != v.On) UnityEngine.Object.Destroy(v.Off);
    cache.Clear();
    originals.Clear();
    materialOrigins.Clear();
}
}

// Jacket keybind and per-player jacket state.
public static class AdventOutfitControl {
    sealed class Entry { public AdventJacketToggle Body, View; public string Character; }
    /// <summary>
    /// models holds one entry per player, replaced on each Bind; settings holds the local jacket
    /// choice and is consulted only for the owner.
    /// </summary>
    static readonly Dictionary<PlayerControllerB, Entry> models = new Dictionary<PlayerControllerB, Entry>();
    static readonly Dictionary<PlayerControllerB, bool> settings = new Dictionary<PlayerControllerB, bool>();

    /// <summary>
    /// The config default seeds a player's setting only the first time, so the choice survives
    /// rebinding; the new entry has no view until AttachViews runs.
    /// </summary>
    public static void Bind(PlayerControllerB player, GameObject model, string character) {
        var body = model.GetComponent<AdventJacketToggle>();
        if (!player || !body) return;
        body.Initialize();
        models[player] = new Entry { Body = body, Character = character };
        if (!settings.ContainsKey(player)) settings[player] = Plugin.JacketShown.Value;
        body.Apply(Shown(player, character));
    }

    public static void AttachViews(AdventBody owner) {
        if (!owner || !owner.controller ||
            !models.TryGetValue(owner.controller, out var entry)) return;
        // Reads the replacement view model through the owner's view avatar member chain; if any
        // step yields no GameObject, the entry is left unchanged.
        if (AdventRuntimeMembers.Read(AdventRuntimeMembers.Read(owner, "viewModelAvatar"),
                "replacementViewModel") is GameObject view && view) {
            entry.View = view.GetComponent<AdventJacketToggle>();
            // Rebind first gives the view a fresh Shown = true state and fresh twins, so Apply
            // then sets the current choice.
            if (entry.View) { entry.View.Rebind(); entry.View.Apply(Shown(owner.controller, entry.Character)); }
        }
    }

    /// <summary>
    /// Non-owners take the state from the network; for the owner a missing entry or a null player
    /// counts as shown.
    /// </summary>
    public static bool Shown(PlayerControllerB player, string character) {
        if (player && !player.IsOwner) return AdventExpressionNetwork.JacketShown(
            player.playerClientId, character);
        bool own;
        return !player || !settings.TryGetValue(player, out own) || own;
    }

    // Reads the jacket key for the local player, then applies every tracked model's state.
    public static void Tick() {
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        foreach (var kv in models) {
            var player = kv.Key;
            var body = kv.Value;
            if (!player || !body.Body) continue;
            if (player.IsOwner && keyboard != null && !player.isTypingChat && !player.inTerminalMenu &&
                    Plugin.JacketKey.Value != UnityEngine.InputSystem.Key.None &&
                    keyboard[Plugin.JacketKey.Value].wasPressedThisFrame) {
                // For the owner, Shown reads this same setting, so the press flips it.
                settings[player] = !Shown(player, body.Character);
            }
            var outfit = Shown(player, body.Character);
            body.Body.Apply(outfit);
            if (body.View) body.View.Apply(outfit);
        }
    }

    /// <summary>
    /// Also releases the shared mesh and material caches.
    /// </summary>
    public static void Clear() {
        models.Clear();
        settings.Clear();
        AdventJacketToggle.ClearCache();
    }
}

/// <summary>A model's level of detail; at Tier 2 head tracking leaves the head to the animation.</summary>
public class RaidNightLod : MonoBehaviour {
    /// <summary>
    /// The shown code checks only for the value 2.
    /// </summary>
    public int Tier;
}
}
