/*
 * Drives facial blend shapes toward a weight profile for each expression. A shared table lists
 * base weights by expression ordinal. The mixer collects every shape those profiles use into slots
 * and caches each renderer's blend-shape indices. Step sets targets from the character's
 * personality profile, eases the current values toward them, and writes the results scaled down by
 * live blink and speech shapes. AdventDeathFace keeps a model fixed on the Dead face.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdventSuit;

/// <summary>
/// Shape always gets the "expr_" prefix, so profile names are written without it.
/// </summary>
public struct AdventExpressionWeight {
    public string Shape;
    public float Weight;
    /// <summary>
    /// Eyes marks shapes damped by blinking; Mouth marks shapes damped by speech.
    /// </summary>
    public bool Eyes, Mouth;
    public AdventExpressionWeight(string shape, float weight, bool eyes = false, bool mouth = false) {
        Shape = "expr_" + shape;
        Weight = weight;
        Eyes = eyes;
        Mouth = mouth;
    }
}

/// <summary>
/// B is a plain shape, E an eye shape and M a mouth shape.
/// </summary>
public static class AdventExpressionProfiles {
    static AdventExpressionWeight B(string n, float w) => new(n, w);
    static AdventExpressionWeight E(string n, float w) => new(n, w, true);
    static AdventExpressionWeight M(string n, float w) => new(n, w, false, true);
    public static AdventExpressionWeight[] Weights(AdventExpression state) {
        // Values past the table are handed to AdventPersonalityProfiles with an empty character
        // name.
        if ((byte)state >= Profiles.Length) return AdventPersonalityProfiles.Weights("",state);
        return Profiles[(int)state];
    }
    /// <summary>
    /// Indexed by the enum's numeric value, so rows must stay in AdventExpression order; the first
    /// row is empty.
    /// </summary>
    static readonly AdventExpressionWeight[][] Profiles = {
        Array.Empty<AdventExpressionWeight>(),
        new[]{B("worry",.75f),B("brow_up",.25f),E("surprise",.85f),M("triangle",.60f)},
        new[]{B("worry",.85f),B("serious",.25f),E("focus",.45f),M("clench",.8f)},
        new[]{B("happy_brows",.45f),E("smile_eyes",.65f),M("smile",.85f)},
        new[]{B("brow_up",.65f),E("surprise",.9f),M("o",.65f)},
        new[]{B("happy_brows",.65f),E("smile_eyes",.85f),M("laugh",.85f)},
        new[]{B("worry",.7f),M("clench",.55f)},
        new[]{B("angry",.3f),E("focus",.35f),E("small_pupils",.25f),M("crazy",.8f)},
        new[]{B("angry",.45f),E("surprise",.3f),E("small_pupils",.65f),M("crazy",1f)},
        new[]{B("worry",1f),E("relaxed",.4f),M("mouth_down",.75f),B("tears",1f),B("sad_ears",.65f)},
        new[]{B("brow_up",.4f),E("surprise",.4f),M("grin",.9f)},
        new[]{B("worry",.9f),E("surprise",.2f),M("mouth_down",.4f)},
        new[]{B("angry",.15f),E("focus",.3f),M("grin",1f)},
    };
}

public sealed class AdventExpressionMixer {
    readonly List<string> shapes = new();
    /// <summary>
    /// Shape name to index into values, target, eyes and mouth.
    /// </summary>
    readonly Dictionary<string,int> slots = new();
    float[] values, target;
    bool[] eyes, mouth;
    readonly List<Binding> bindings = new();
    float death;
    readonly string character;

    sealed class Binding {
        public SkinnedMeshRenderer Renderer;
        public int[] Indices;
        public int Blink, Open, Round;
    }

    public AdventExpressionMixer(GameObject model, string member = null) {
        character = member ?? AdventPersonalityProfiles.Character(model.name);
        // Every shape any expression uses gets a slot up front, so Step can index without growing
        // arrays.
        foreach (AdventExpression state in Enum.GetValues(typeof(AdventExpression)))
            foreach (var weight in AdventExpressionProfiles.Weights(state))
                if (!slots.ContainsKey(weight.Shape)) { slots[weight.Shape] = shapes.Count; shapes.Add(weight.Shape); }
        values = new float[shapes.Count]; target = new float[shapes.Count];
        eyes = new bool[shapes.Count]; mouth = new bool[shapes.Count];
        foreach (AdventExpression state in Enum.GetValues(typeof(AdventExpression)))
            foreach (var weight in AdventExpressionProfiles.Weights(state)) {
                // A shape used as an eye shape in any profile is damped by blinking in all
                // profiles.
                int index = slots[weight.Shape]; eyes[index] |= weight.Eyes; mouth[index] |= weight.Mouth;
            }
        foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            // Renderers without a mesh and ink outline renderers are left alone.
            if (!renderer.sharedMesh || AdventInkOutline.IsInk(renderer)) continue;
            var binding = new Binding { Renderer = renderer, Indices = new int[shapes.Count],
                Blink = renderer.sharedMesh.GetBlendShapeIndex("blink"),
                Open = renderer.sharedMesh.GetBlendShapeIndex("speech_open"),
                Round = renderer.sharedMesh.GetBlendShapeIndex("speech_round") };
            // -1 marks a shape the mesh lacks; Step skips those.
            for (int i = 0; i < shapes.Count; i++) binding.Indices[i] = renderer.sharedMesh.GetBlendShapeIndex(shapes[i]);
            bindings.Add(binding);
        }
    }

    public void Step(AdventExpression state, float delta, bool immediate = false) {
        Array.Clear(target, 0, target.Length);
        // Shapes absent from this state's profile stay at zero, so they fade out.
        foreach (var weight in AdventPersonalityProfiles.Weights(character, state)) target[slots[weight.Shape]] = weight.Weight;
        // Frame-rate independent smoothing with delta capped at 0.1s: at 60 fps, delta 0.0167
        // gives blend about 0.195 per frame. Dead snaps at once.
        float blend = immediate || state == AdventExpression.Dead ? 1f : 1f - Mathf.Exp(-Mathf.Min(delta, .1f) * 13f);
        death = Mathf.Lerp(death, state == AdventExpression.Dead ? 1f : 0f, blend);
        for (int i = 0; i < values.Length; i++) values[i] = Mathf.Lerp(values[i], target[i], blend);
        foreach (var b in bindings) {
            if (!b.Renderer) continue;
            float blink = b.Blink >= 0 ? b.Renderer.GetBlendShapeWeight(b.Blink) / 100f : 0f;
            // Speech opening is read as a fraction of 85, so values above 85 give more than 1.
            float open = b.Open >= 0 ? b.Renderer.GetBlendShapeWeight(b.Open) / 85f : 0f;
            // While dying, eyes are held closed at the death weight and speech shapes are cleared.
            if (death > .001f) {
                blink = death;
                if (b.Blink >= 0) b.Renderer.SetBlendShapeWeight(b.Blink, death * 100f);
                if (b.Open >= 0) b.Renderer.SetBlendShapeWeight(b.Open, 0f);
                if (b.Round >= 0) b.Renderer.SetBlendShapeWeight(b.Round, 0f);
                open = 0f;
            }
            for (int i = 0; i < values.Length; i++) if (b.Indices[i] >= 0) {
                float weight = values[i];
                if (eyes[i]) weight *= 1f - blink;
                // Mouth shapes lose up to 55% while speaking: open 1 scales a 0.8 weight to 0.36.
                if (mouth[i]) weight *= 1f - open * .55f;
                b.Renderer.SetBlendShapeWeight(b.Indices[i], weight * 100f);
            }
        }
    }
}

/// <summary>Holds the dead expression on its model every frame.</summary>
[DefaultExecutionOrder(280)]
public sealed class AdventDeathFace : MonoBehaviour {
    AdventExpressionMixer mixer;
    /// <summary>
    /// The first step is immediate so the closed-eye face shows on the same frame.
    /// </summary>
    public void Initialize() { mixer = new AdventExpressionMixer(gameObject); mixer.Step(AdventExpression.Dead, 0f, true); }
    /// <summary>
    /// Runs every LateUpdate to override the renderer's blink and speech weights.
    /// </summary>
    void LateUpdate() { if (mixer == null) Initialize(); mixer.Step(AdventExpression.Dead, Time.deltaTime, true); }
}
