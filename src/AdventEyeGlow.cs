using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AdventSuit;

/// <summary>Presentation-only iris glow using the model's authored eye materials.</summary>
public sealed class AdventEyeGlow : MonoBehaviour {
    /// <summary>
    /// Shared across all instances: maps a glow copy back to its source so a rebuilt model never
    /// copies a copy.
    /// </summary>
    static readonly Dictionary<Material, Material> originals = new();
    readonly List<Slot> slots = new();
    readonly List<Material> owned = new();
    bool initialized;

    sealed class Slot {
        public SkinnedMeshRenderer Renderer;
        public Material[] Original, Glow;
    }

    public bool Enabled { get; private set; }
    public int EyeMaterials { get; private set; }

    public void Initialize() {
        if (initialized) return;
        initialized = true;
        foreach (var renderer in this.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            var materials = renderer.sharedMaterials;
            // Starts as a copy of the current array; only eye slots are replaced with glow
            // materials.
            var glow = (Material[])materials.Clone();
            bool added = false;
            for (int i = 0; i < materials.Length; i++) {
                var original = materials[i];
                if (!original) continue;
                // If a glow copy is already on the renderer, its source material is used instead.
                if (originals.TryGetValue(original, out var source)) materials[i] = original = source;
                if (!original.name.StartsWith("ShioriNovella_Material_05", StringComparison.Ordinal) &&
                    !original.name.StartsWith("ShioriNovella_Material_06", StringComparison.Ordinal)) continue;
                var instance = new Material(original) {
                    name = original.name + " - Amber iris glow"
                };
                // Shader properties set on the copy only; the source material is left unchanged.
                instance.SetFloat("_GflYellowEyeGlow", 2.6f);
                instance.SetFloat("_GflEmissionUnlit", 1f);
                glow[i] = instance;
                owned.Add(instance);
                originals[instance] = original;
                EyeMaterials++;
                added = true;
            }
            if (added) {
                slots.Add(new Slot { Renderer = renderer, Original = materials, Glow = glow });
                // Writes the unwrapped source materials back so the off state starts without glow.
                renderer.sharedMaterials = materials;
            }
        }
    }

    public void Apply(bool enabled) {
        Initialize();
        if (Enabled == enabled) return;
        Enabled = enabled;
        foreach (var slot in slots)
            if (slot.Renderer) slot.Renderer.sharedMaterials = enabled ? slot.Glow : slot.Original;
    }

    /// <summary>
    /// Restores the source materials before destroying the copies so no renderer keeps a destroyed
    /// material.
    /// </summary>
    void OnDestroy() {
        foreach (var slot in slots)
            if (slot.Renderer) slot.Renderer.sharedMaterials = slot.Original;
        foreach (var material in owned) {
            // Removes this instance's copies from the shared map so other instances do not unwrap
            // to destroyed materials.
            originals.Remove(material);
            if (material) UnityEngine.Object.Destroy(material);
        }
    }
}

public static class AdventEyeGlowControl {
    static readonly Dictionary<PlayerControllerB, AdventEyeGlow> models = new();
    static readonly Dictionary<PlayerControllerB, bool> settings = new();

    public static void Bind(PlayerControllerB player, GameObject model, string character) {
        // Only the ShioriNovella model has the glow materials.
        if (character != "ShioriNovella" || !player) return;
        // Uses Unity's null check so an existing component is reused and otherwise one is added.
        var component = model.GetComponent<AdventEyeGlow>() ?? model.AddComponent<AdventEyeGlow>();
        component.Initialize();
        models[player] = component;
        if (!settings.ContainsKey(player)) settings[player] = Plugin.YellowEyeGlow.Value;
        component.Apply(Enabled(player));
    }

    public static bool Enabled(PlayerControllerB player) {
        if (player) {
            if (!player.IsOwner) return AdventExpressionNetwork.EyeGlow(player.playerClientId);
            // Unlike the other toggles, a missing setting means off.
            return settings.TryGetValue(player, out bool enabled) && enabled;
        }
        return false;
    }

    public static void Tick() {
        var keyboard = Keyboard.current;
        foreach (var item in models) {
            if (!item.Key || !item.Value) continue;
            var player = item.Key;
            if (player.IsOwner && keyboard != null && !player.isTypingChat && !player.inTerminalMenu &&
                Plugin.EyeGlowKey.Value != Key.None && keyboard[Plugin.EyeGlowKey.Value].wasPressedThisFrame) {
                // Flips the value in effect; with no stored setting this turns glow on.
                settings[player] = !Enabled(player);
            }
            item.Value.Apply(Enabled(player));
        }
    }

    public static void Clear() {
        models.Clear();
        settings.Clear();
    }
}
