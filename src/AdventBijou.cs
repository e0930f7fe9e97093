/*
 * Shows or hides the crown and ornament meshes for players wearing the KosekiBijou model. Bind
 * attaches a model's accessory component to a player and seeds that player's toggles from the
 * plugin config once. Each Tick flips the owner's toggles on key presses, then applies the result
 * to every bound model. Remote players take their values from AdventExpressionNetwork instead. The
 * component changes renderers and refreshes clothing physics only when a flag really changes, and
 * it re-disables hidden renderers every LateUpdate.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AdventSuit;

/// <summary>Presentation toggles for Koseki's two accessories.</summary>
[DefaultExecutionOrder(600)]
public sealed class AdventBijouAccessories : MonoBehaviour {
    /// <summary>
    /// Every renderer named "AdventBijouCrown" under this object, inactive ones included; empty if
    /// the model has none.
    /// </summary>
    SkinnedMeshRenderer[] crown;
    SkinnedMeshRenderer[] ornaments;

    /// <summary>
    /// Starts true so the first Apply only touches renderers when asked to hide, matching meshes
    /// that are enabled as authored.
    /// </summary>
    public bool CrownShown { get; private set; } = true;
    public bool OrnamentsShown { get; private set; } = true;

    public void Initialize() {
        // Runs once: the renderer arrays are gathered on first use and never refreshed.
        if (crown != null) return;
        var all = this.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        crown = all.Where(r => r.name == "AdventBijouCrown").ToArray();
        ornaments = all.Where(r => r.name == "AdventBijouOrnaments").ToArray();
    }

    public void Apply(bool showCrown, bool showOrnaments) {
        Initialize();
        if (CrownShown == showCrown && OrnamentsShown == showOrnaments) return;
        // Renderers are written only on a change of state; LateUpdate keeps hidden ones hidden in
        // between.
        if (CrownShown != showCrown) {
            CrownShown = showCrown;
            foreach (var renderer in crown)
                if (renderer) renderer.enabled = showCrown;
        }
        if (OrnamentsShown != showOrnaments) {
            OrnamentsShown = showOrnaments;
            foreach (var renderer in ornaments)
                if (renderer) renderer.enabled = showOrnaments;
        }
        AdventClothingPhysics.Update(gameObject, "KosekiBijou");
    }

    /// <summary>
    /// Something else may re-enable the renderers during the frame, so hidden parts are switched
    /// off again every LateUpdate.
    /// </summary>
    public void EnforceVisibility() {
        // Both shown means nothing to enforce; shown renderers are never forced on here.
        if (CrownShown && OrnamentsShown) return;
        if (!CrownShown)
            foreach (var renderer in crown)
                if (renderer && renderer.enabled) renderer.enabled = false;
        if (!OrnamentsShown)
            foreach (var renderer in ornaments)
                if (renderer && renderer.enabled) renderer.enabled = false;
    }

    /// <summary>
    /// Execution order 600 puts this after default-order scripts, so the hide is the last word for
    /// the frame.
    /// </summary>
    void LateUpdate() => EnforceVisibility();
}

public static class AdventBijouControl {
    /// <summary>
    /// Keyed by player controller; entries stay until Clear, and a destroyed key or model is
    /// skipped in Tick.
    /// </summary>
    static readonly Dictionary<PlayerControllerB, AdventBijouAccessories> models = new();
    static readonly Dictionary<PlayerControllerB, State> settings = new();

    sealed class State {
        public bool Crown;
        public bool Ornaments;
    }

    public static void Bind(PlayerControllerB player, GameObject model, string character) {
        // Only the KosekiBijou suit carries these accessories.
        if (character != "KosekiBijou" || !player) return;
        var component = model.GetComponent<AdventBijouAccessories>();
        if (!component) return;
        models[player] = component;
        // The per-player choice survives a rebind, and the config values only seed it the first
        // time.
        if (!settings.ContainsKey(player))
            settings[player] = new State {
                Crown = Plugin.BijouCrownShown.Value,
                Ornaments = Plugin.BijouOrnamentsShown.Value
            };
        component.Apply(CrownShown(player), OrnamentsShown(player));
    }

    public static bool CrownShown(PlayerControllerB player) {
        // For players this client does not own, the networked value wins over local settings.
        if (player && !player.IsOwner) return AdventExpressionNetwork.BijouCrownShown(player.playerClientId);
        // A missing player or missing settings entry counts as shown.
        return !player || !settings.TryGetValue(player, out var state) || state.Crown;
    }

    public static bool OrnamentsShown(PlayerControllerB player) {
        if (player && !player.IsOwner) return AdventExpressionNetwork.BijouOrnamentsShown(player.playerClientId);
        return !player || !settings.TryGetValue(player, out var state) || state.Ornaments;
    }

    public static void Tick() {
        var keyboard = Keyboard.current;
        foreach (var item in models) {
            var player = item.Key;
            if (!player || !item.Value) continue;
            // Keys are ignored while the owner types in chat or uses the terminal, and when no
            // keyboard is present.
            if (player.IsOwner && keyboard != null && !player.isTypingChat && !player.inTerminalMenu &&
                settings.TryGetValue(player, out var state)) {
                if (Plugin.BijouCrownKey.Value != Key.None && keyboard[Plugin.BijouCrownKey.Value].wasPressedThisFrame)
                    state.Crown = !state.Crown;
                if (Plugin.BijouOrnamentsKey.Value != Key.None && keyboard[Plugin.BijouOrnamentsKey.Value].wasPressedThisFrame)
                    state.Ornaments = !state.Ornaments;
            }
            // Applied every tick, for owned and remote players alike, so networked changes reach
            // remote models too.
            item.Value.Apply(CrownShown(player), OrnamentsShown(player));
        }
    }

    /// <summary>
    /// Drops every binding and every stored toggle choice, so the next Bind reseeds from config.
    /// </summary>
    public static void Clear() {
        models.Clear();
        settings.Clear();
    }
}
