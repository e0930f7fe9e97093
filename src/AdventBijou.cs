/*
 * Shows or hides the crown and ornament meshes for players wearing the KosekiBijou model. Bind
 * attaches a model's accessory component to a player and seeds that player's toggles from the
 * plugin config once. Each Tick flips the owner's toggles on key presses, then applies the result
 * to every bound model. Remote players take their values from AdventExpressionNetwork instead. The
 * component changes renderers and refreshes clothing physics only when a flag really changes, and
 * it re-disables hidden renderers every LateUpdate.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
namespace AdventSuit{
/// <summary>
/// The execution order of 600 runs this LateUpdate after lower-ordered scripts, so a hidden
/// renderer that something else re-enabled earlier in the frame still ends the frame disabled.
/// </summary>
[DefaultExecutionOrder(600)]
public sealed class AdventBijouAccessories:MonoBehaviour{
/// <summary>
/// Both flags start true, so the renderers are assumed enabled at first, and an initial
/// Apply(true,true) touches nothing.
/// </summary>
public bool CrownShown{get;private set;}=true;
public bool OrnamentsShown{get;private set;}=true;
SkinnedMeshRenderer[]crown,ornaments;
/// <summary>
/// Runs once, including inactive children, and matches renderers by exact name; if no names match,
/// the arrays are empty and toggling only changes the flags.
/// </summary>
public void Initialize(){if(crown!=null)return;var renderers=GetComponentsInChildren<SkinnedMeshRenderer>(true);crown=renderers.Where(r=>r.name=="AdventBijouCrown").ToArray();ornaments=renderers.Where(r=>r.name=="AdventBijouOrnaments").ToArray();}
/// <summary>
/// Physics is refreshed only after a real change, because the early return skips calls that change
/// nothing.
/// </summary>
public void Apply(bool showCrown,bool showOrnaments){Initialize();if(CrownShown==showCrown&&OrnamentsShown==showOrnaments)return;if(CrownShown!=showCrown){CrownShown=showCrown;foreach(var c in crown)if(c)c.enabled=showCrown;}if(OrnamentsShown!=showOrnaments){OrnamentsShown=showOrnaments;foreach(var c in ornaments)if(c)c.enabled=showOrnaments;}AdventClothingPhysics.Update(gameObject,"KosekiBijou");}
/// <summary>
/// Writes enabled only where it is still on, so the per-frame cost stays small.
/// </summary>
public void EnforceVisibility(){if(CrownShown&&OrnamentsShown)return;if(!CrownShown)foreach(var c in crown)if(c&&c.enabled)c.enabled=false;if(!OrnamentsShown)foreach(var c in ornaments)if(c&&c.enabled)c.enabled=false;}
void LateUpdate()=>EnforceVisibility();}
public static class AdventBijouControl{
readonly static Dictionary<PlayerControllerB,AdventBijouAccessories>models=new Dictionary<PlayerControllerB,AdventBijouAccessories>();
/// <summary>
/// Settings outlive model rebinds and are seeded only when absent, so re-binding a player keeps
/// their toggles until Clear.
/// </summary>
readonly static Dictionary<PlayerControllerB,State>settings=new Dictionary<PlayerControllerB,State>();
sealed class State{public bool Crown,Ornaments;}
public static void Bind(PlayerControllerB player,GameObject model,string character){if(character!="KosekiBijou"||!player)return;var accessories=model.GetComponent<AdventBijouAccessories>();if(!accessories)return;models[player]=accessories;if(!settings.ContainsKey(player))settings[player]=new State{Crown=Plugin.BijouCrownShown.Value,Ornaments=Plugin.BijouOrnamentsShown.Value};accessories.Apply(CrownShown(player),OrnamentsShown(player));}
/// <summary>
/// For a remote player, the value comes from the network by client id; for the owner, it falls back
/// to true when the player is null or not yet bound.
/// </summary>
public static bool CrownShown(PlayerControllerB player)=>player&&!player.IsOwner?AdventExpressionNetwork.BijouCrownShown(player.playerClientId):!player||!settings.TryGetValue(player,out var state)||state.Crown;
public static bool OrnamentsShown(PlayerControllerB player)=>player&&!player.IsOwner?AdventExpressionNetwork.BijouOrnamentsShown(player.playerClientId):!player||!settings.TryGetValue(player,out var state)||state.Ornaments;
/// <summary>
/// Input is ignored while the owner types in chat or uses the terminal, and Key.None disables a
/// key; every bound model is applied each tick, so network changes show up too.
/// </summary>
public static void Tick(){var keyboard=Keyboard.current;foreach(var pair in models){var player=pair.Key;if(player&&pair.Value){if(player.IsOwner&&keyboard!=null&&!player.isTypingChat&&!player.inTerminalMenu&&settings.TryGetValue(player,out var state)){if(Plugin.BijouCrownKey.Value!=Key.None&&keyboard[Plugin.BijouCrownKey.Value].wasPressedThisFrame)state.Crown=!state.Crown;if(Plugin.BijouOrnamentsKey.Value!=Key.None&&keyboard[Plugin.BijouOrnamentsKey.Value].wasPressedThisFrame)state.Ornaments=!state.Ornaments;}pair.Value.Apply(CrownShown(player),OrnamentsShown(player));}}}
public static void Clear(){models.Clear();settings.Clear();}}
}
