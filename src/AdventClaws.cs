/*
 * Toggles claw meshes per player on the full-body model and, once attached, on the first-person
 * view model. Bind records the body toggle and seeds the owner's setting from config once.
 * AttachViews later finds that player's view model and adds its toggle. Tick flips the owner's
 * setting on a key press and applies one value to both models. AdventClothingPhysics turns the
 * current jacket, claw or Bijou accessory flags into a bitmask for secondary motion.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
namespace AdventSuit{
/// <summary>
/// Order 600 lets this LateUpdate re-hide the claws after lower-ordered scripts run.
/// </summary>
[DefaultExecutionOrder(600)]
public sealed class AdventClawToggle:MonoBehaviour{
public bool Shown{get;private set;}=true;
public string Character; SkinnedMeshRenderer[]renderers;
/// <summary>
/// Caches once, including inactive renderers named exactly AdventClaws.
/// </summary>
public void Initialize(){if(renderers==null)renderers=GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r=>r.name=="AdventClaws").ToArray();}
/// <summary>
/// The stored Character chooses which clothing physics rules are refreshed after a change.
/// </summary>
public void Apply(bool shown){Initialize();if(Shown==shown)return;Shown=shown;foreach(var r in renderers)if(r)r.enabled=shown;AdventClothingPhysics.Update(gameObject,Character);}
public void EnforceVisibility(){if(Shown)return;foreach(var r in renderers)if(r&&r.enabled)r.enabled=false;}
void LateUpdate()=>EnforceVisibility();}
public static class AdventClawControl{
sealed class Entry{public AdventClawToggle Body,View;public string Character;}
readonly static Dictionary<PlayerControllerB,Entry>models=new Dictionary<PlayerControllerB,Entry>();
readonly static Dictionary<PlayerControllerB,bool>settings=new Dictionary<PlayerControllerB,bool>();
/// <summary>
/// Replaces any previous entry, dropping its view toggle until AttachViews runs again; the setting
/// is kept if already present.
/// </summary>
public static void Bind(PlayerControllerB player,GameObject model,string character){var toggle=model.GetComponent<AdventClawToggle>();if(!player||!toggle)return;toggle.Initialize();models[player]=new Entry{Body=toggle,Character=character};if(!settings.ContainsKey(player))settings[player]=Plugin.ClawsShown.Value;toggle.Apply(Shown(player,character));}
/// <summary>
/// Needs an entry from Bind first; if either member read yields no GameObject, no view is attached.
/// </summary>
public static void AttachViews(AdventBody owner){if(!owner||!owner.controller||!models.TryGetValue(owner.controller,out var entry))return;var view=AdventRuntimeMembers.Read(AdventRuntimeMembers.Read(owner,"viewModelAvatar"),"replacementViewModel") as GameObject;if(view){entry.View=view.GetComponent<AdventClawToggle>();if(entry.View)entry.View.Apply(Shown(owner.controller,entry.Character));}}
/// <summary>
/// Remote players use the network value for this client id and character; the owner falls back to
/// shown when unbound.
/// </summary>
public static bool Shown(PlayerControllerB player,string character)=>player&&!player.IsOwner?AdventExpressionNetwork.ClawsShown(player.playerClientId,character):(!player||!settings.TryGetValue(player,out var shown))||shown;
/// <summary>
/// The new setting is the negation of the current Shown value, and body and view always receive the
/// same value.
/// </summary>
public static void Tick(){var keyboard=Keyboard.current;foreach(var pair in models){var player=pair.Key;var entry=pair.Value;if(player&&entry.Body){if(player.IsOwner&&keyboard!=null&&!player.isTypingChat&&!player.inTerminalMenu&&Plugin.ClawKey.Value!=Key.None&&keyboard[Plugin.ClawKey.Value].wasPressedThisFrame)settings[player]=!Shown(player,entry.Character);var shown=Shown(player,entry.Character);entry.Body.Apply(shown);if(entry.View)entry.View.Apply(shown);}}}
public static void Clear(){models.Clear();settings.Clear();}}
static class AdventClothingPhysics{
/// <summary>
/// Bit 1 means crown or jacket hidden, bit 2 means ornaments or claws hidden; for example, Bijou
/// with only the crown hidden gives 1, and a jacket and claws both hidden gives 3.
/// </summary>
internal static void Update(GameObject model,string character){var secondary=model.GetComponent<AdventSecondaryMotion>();if(!secondary)return;int removed=0;if(character=="KosekiBijou"){var acc=model.GetComponent<AdventBijouAccessories>();if(acc){if(!acc.CrownShown)removed|=1;if(!acc.OrnamentsShown)removed|=2;}}else{var jacket=model.GetComponent<AdventJacketToggle>();var claws=model.GetComponent<AdventClawToggle>();if(jacket&&!jacket.Shown)removed|=1;if(claws&&!claws.Shown)removed|=2;}secondary.SetOutfitVisibility(removed,character);}}
}
