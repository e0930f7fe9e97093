/*
 * Tells the shaders where a body is lit: _GflInsideFacility and _GflInShip, 1 or 0, in property
 * blocks on every renderer under an Advent model. Living bodies and their view models follow their
 * player; a ragdoll follows its corpse through AdventCorpseLightingContext.
 */
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace AdventSuit;

public readonly struct AdventLightingContext {
    public readonly bool InsideFacility, InShip;
    public AdventLightingContext(bool inside, bool ship) { InsideFacility = inside; InShip = ship; }
}

public static class AdventLightingControl {
    public static void Install(Harmony harmony) {
        harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "Awake"),
            postfix: new HarmonyMethod(typeof(AdventLightingControl), nameof(AfterBodyCreated)));
        harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "LoadRagdollReplacement"),
            postfix: new HarmonyMethod(typeof(AdventLightingControl), nameof(AfterRagdoll)));
    }

    internal static AdventLightingContext Of(PlayerControllerB player) => new(player.isInsideFactory, player.isInHangarShipRoom);

    static void AfterBodyCreated(BodyReplacementBase __instance) {
        if (!(__instance is AdventBody body)) return;
        var view = AdventRuntimeMembers.Read(AdventRuntimeMembers.Read(body, "viewModelAvatar"), "replacementViewModel");
        foreach (var model in new[] { AdventRuntimeMembers.Read(body, "replacementModel"), view })
            if (model is GameObject o && o) o.AddComponent<AdventLightingFrame>().Player = body.controller;
    }

    static void AfterRagdoll(BodyReplacementBase __instance, GameObject __result) {
        if (!(__instance is AdventBody body) || !__result || !body.controller) return;
        // A frame copied from the living model is turned off; the corpse gets its own.
        foreach (AdventLightingFrame f in __result.GetComponentsInChildren<AdventLightingFrame>(true)) f.enabled = false;
        var frame = __result.AddComponent<AdventLightingFrame>();
        frame.Player = body.controller;
        frame.Corpse = new AdventCorpseLightingContext(Of(body.controller));
    }
}

/// <summary>Writes the body's lighting context to its renderers whenever it changes.</summary>
public sealed class AdventLightingFrame : MonoBehaviour {
    static readonly int Inside = Shader.PropertyToID("_GflInsideFacility"), Ship = Shader.PropertyToID("_GflInShip");
    internal PlayerControllerB Player;
    /// <summary>Set on a ragdoll, which then follows the player's dead body.</summary>
    internal AdventCorpseLightingContext Corpse;
    Renderer[] renderers;
    MaterialPropertyBlock block;
    int written = -1;

    void LateUpdate() {
        if (!Player) return;
        AdventLightingContext context = AdventLightingControl.Of(Player);
        if (Corpse != null) {
            DeadBodyInfo dead = Player.deadBody;
            if (!dead) return;
            GrabbableObject item = dead.grabBodyObject;
            PlayerControllerB holder = item && item.isHeld ? item.playerHeldBy : null;
            context = Corpse.Observe(dead.isInShip, holder, holder ? AdventLightingControl.Of(holder) : default,
                item, item ? new AdventLightingContext(item.isInFactory, item.isInShipRoom) : default);
        }
        int state = (context.InsideFacility ? 1 : 0) | (context.InShip ? 2 : 0);
        if (state == written) return;
        written = state;
        renderers ??= GetComponentsInChildren<Renderer>(true);
        block ??= new MaterialPropertyBlock();
        foreach (Renderer r in renderers) {
            if (!r) continue;
            r.GetPropertyBlock(block);
            block.SetFloat(Inside, context.InsideFacility ? 1 : 0);
            block.SetFloat(Ship, context.InShip ? 1 : 0);
            r.SetPropertyBlock(block);
        }
    }
}
