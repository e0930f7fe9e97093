/*
 * Toggles claw meshes per player on the full-body model and, once attached, on the first-person
 * view model. Bind records the body toggle and seeds the owner's setting from config once.
 * AttachViews later finds that player's view model and adds its toggle. Tick flips the owner's
 * setting on a key press and applies one value to both models. AdventClothingPhysics turns the
 * current jacket, claw or Bijou accessory flags into a bitmask for secondary motion.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AdventSuit;

/// <summary>Toggles the authored claw meshes.</summary>
[DefaultExecutionOrder(600)]
public sealed class AdventClawToggle : MonoBehaviour {
    public string Character;
    /// <summary>
    /// Every renderer named "AdventClaws" below this object, gathered once on first use.
    /// </summary>
    SkinnedMeshRenderer[] renderers;

    /// <summary>
    /// Starts true so nothing is written until the first request to hide.
    /// </summary>
    public bool Shown { get; private set; } = true;

    public void Initialize() {
        if (renderers == null)
            renderers = this.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(renderer => renderer.name == "AdventClaws").ToArray();
    }

    public void Apply(bool shown) {
        Initialize();
        if (Shown == shown) return;
        Shown = shown;
        foreach (var renderer in renderers)
            if (renderer) renderer.enabled = shown;
        AdventClothingPhysics.Update(gameObject, Character);
    }

    /// <summary>
    /// Re-disables hidden claw renderers each frame in case other code enables them.
    /// </summary>
    public void EnforceVisibility() {
        if (Shown) return;
        foreach (var renderer in renderers)
            if (renderer && renderer.enabled) renderer.enabled = false;
    }

    /// <summary>
    /// Runs at execution order 600, after default-order scripts.
    /// </summary>
    void LateUpdate() => EnforceVisibility();
}

public static class AdventClawControl {
    /// <summary>
    /// One entry per player holding the body model and, once attached, the first-person view model.
    /// </summary>
    static readonly Dictionary<PlayerControllerB, Entry> models = new();
    static readonly Dictionary<PlayerControllerB, bool> settings = new();

    sealed class Entry {
        public AdventClawToggle Body;
        public AdventClawToggle View;
        public string Character;
    }

    public static void Bind(PlayerControllerB player, GameObject model, string character) {
        var component = model.GetComponent<AdventClawToggle>();
        // Unlike the other controls, any character binds; a model without the toggle component is
        // skipped.
        if (!player || !component) return;
        component.Initialize();
        // A rebind replaces the entry, so any previously attached view model is dropped until
        // AttachViews runs again.
        models[player] = new Entry { Body = component, Character = character };
        // Config seeds the choice only the first time a player binds.
        if (!settings.ContainsKey(player)) settings[player] = Plugin.ClawsShown.Value;
        component.Apply(Shown(player, character));
    }

    public static void AttachViews(AdventBody owner) {
        if (!owner || !owner.controller || !models.TryGetValue(owner.controller, out var entry)) return;
        // The view model is read by member name through AdventRuntimeMembers; a missing object
        // leaves the view unattached.
        var avatar = AdventRuntimeMembers.Read(owner, "viewModelAvatar");
        var view = AdventRuntimeMembers.Read(avatar, "replacementViewModel") as GameObject;
        if (view) {
            entry.View = view.GetComponent<AdventClawToggle>();
            if (entry.View) entry.View.Apply(Shown(owner.controller, entry.Character));
        }
    }

    public static bool Shown(PlayerControllerB player, string character) {
        // Remote players follow the networked state, which also takes the character.
        if (player && !player.IsOwner) return AdventExpressionNetwork.ClawsShown(player.playerClientId, character);
        // No player or no stored setting counts as shown.
        return !player || !settings.TryGetValue(player, out var shown) || shown;
    }

    public static void Tick() {
        var keyboard = Keyboard.current;
        foreach (var item in models) {
            var player = item.Key;
            var entry = item.Value;
            if (!player || !entry.Body) continue;
            if (player.IsOwner && keyboard != null && !player.isTypingChat && !player.inTerminalMenu &&
                Plugin.ClawKey.Value != Key.None && keyboard[Plugin.ClawKey.Value].wasPressedThisFrame) {
                // Flips the value currently in effect rather than the stored one, so a missing
                // entry toggles from shown to hidden.
                settings[player] = !Shown(player, entry.Character);
            }
            bool shown = Shown(player, entry.Character);
            entry.Body.Apply(shown);
            // The view model, when attached, always mirrors the body.
            if (entry.View) entry.View.Apply(shown);
        }
    }

    public static void Clear() {
        models.Clear();
        settings.Clear();
    }
}
static class AdventClothingPhysics{
/// <summary>
/// Bit 1 means crown or jacket hidden, bit 2 means ornaments or claws hidden; for example, Bijou
/// with only the crown hidden gives 1, and a jacket and claws both hidden gives 3.
/// </summary>
internal static void Update(GameObject model,string character){var secondary=model.GetComponent<AdventSecondaryMotion>();if(!secondary)return;int removed=0;if(character=="KosekiBijou"){var acc=model.GetComponent<AdventBijouAccessories>();if(acc){if(!acc.CrownShown)removed|=1;if(!acc.OrnamentsShown)removed|=2;}}else{var jacket=model.GetComponent<AdventJacketToggle>();var claws=model.GetComponent<AdventClawToggle>();if(jacket&&!jacket.Shown)removed|=1;if(claws&&!claws.Shown)removed|=2;}secondary.SetOutfitVisibility(removed,character);}}
