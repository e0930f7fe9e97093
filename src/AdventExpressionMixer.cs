/*
 * Drives facial blend shapes toward a weight profile for each expression. A shared table lists
 * base weights by expression ordinal. The mixer collects every shape those profiles use into slots
 * and caches each renderer's blend-shape indices. Step sets targets from the character's
 * personality profile, eases the current values toward them, and writes the results scaled down by
 * live blink and speech shapes. AdventDeathFace keeps a model fixed on the Dead face.
 */
using System;using System.Collections.Generic;using UnityEngine;
namespace AdventSuit{
/// <summary>
/// The name gets an expr_ prefix, so "worry" refers to the blend shape expr_worry.
/// </summary>
public struct AdventExpressionWeight{public string Shape;public float Weight;public bool Eyes,Mouth;public AdventExpressionWeight(string shape,float weight,bool eyes=false,bool mouth=false){Shape="expr_"+shape;Weight=weight;Eyes=eyes;Mouth=mouth;}}
public static class AdventExpressionProfiles{
static AdventExpressionWeight B(string n,float w)=>new AdventExpressionWeight(n,w);
static AdventExpressionWeight E(string n,float w)=>new AdventExpressionWeight(n,w,eyes:true);
static AdventExpressionWeight M(string n,float w)=>new AdventExpressionWeight(n,w,mouth:true);
/// <summary>
/// Rows are indexed by (int)AdventExpression, so their order follows the enum; the first row is
/// empty.
/// </summary>
readonly static AdventExpressionWeight[][]Profiles={
new AdventExpressionWeight[0],new[]{B("worry",.75f),B("brow_up",.25f),E("surprise",.85f),M("triangle",.6f)},
new[]{B("worry",.85f),B("serious",.25f),E("focus",.45f),M("clench",.8f)},
new[]{B("happy_brows",.45f),E("smile_eyes",.65f),M("smile",.85f)},
new[]{B("brow_up",.65f),E("surprise",.9f),M("o",.65f)},
new[]{B("happy_brows",.65f),E("smile_eyes",.85f),M("laugh",.85f)},
new[]{B("worry",.7f),M("clench",.55f)},
new[]{B("angry",.3f),E("focus",.35f),E("small_pupils",.25f),M("crazy",.8f)},
new[]{B("angry",.45f),E("surprise",.3f),E("small_pupils",.65f),M("crazy",1)},
new[]{B("worry",1),E("relaxed",.4f),M("mouth_down",.75f),B("tears",1),B("sad_ears",.65f)},
new[]{B("brow_up",.4f),E("surprise",.4f),M("grin",.9f)},
new[]{B("worry",.9f),E("surprise",.2f),M("mouth_down",.4f)},
new[]{B("angry",.15f),E("focus",.3f),M("grin",1)}};
/// <summary>
/// Expressions past the end of the table use the personality profiles with an empty character.
/// </summary>
public static AdventExpressionWeight[]Weights(AdventExpression state)=>(int)state<Profiles.Length?Profiles[(int)state]:AdventPersonalityProfiles.Weights("",state);}
public sealed class AdventExpressionMixer{
/// <summary>
/// Each index is -1 where the mesh lacks that shape, and such shapes are skipped.
/// </summary>
sealed class Binding{public SkinnedMeshRenderer Renderer;public int[]Indices;public int Blink,Open,Round;}
readonly List<string>shapes=new List<string>();readonly Dictionary<string,int>slots=new Dictionary<string,int>();readonly List<Binding>bindings=new List<Binding>();
readonly string character;float[]values,target;bool[]eyes,mouth;float death;
/// <summary>
/// Slots come from the base profiles only; Step looks up each personality weight's shape here, so
/// those shapes must appear in the base profiles.
/// </summary>
public AdventExpressionMixer(GameObject model,string member=null){character=member??AdventPersonalityProfiles.Character(model.name);foreach(AdventExpression expression in Enum.GetValues(typeof(AdventExpression)))foreach(var weight in AdventExpressionProfiles.Weights(expression))if(!slots.ContainsKey(weight.Shape)){slots[weight.Shape]=shapes.Count;shapes.Add(weight.Shape);}values=new float[shapes.Count];target=new float[shapes.Count];eyes=new bool[shapes.Count];mouth=new bool[shapes.Count];
// A shape counts as an eye or mouth shape if any profile marks it so.
foreach(AdventExpression expression in Enum.GetValues(typeof(AdventExpression)))foreach(var weight in AdventExpressionProfiles.Weights(expression)){int slot=slots[weight.Shape];eyes[slot]|=weight.Eyes;mouth[slot]|=weight.Mouth;}
// Skips renderers with no mesh and ink outline renderers.
foreach(var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))if(renderer.sharedMesh&&!AdventInkOutline.IsInk(renderer)){var b=new Binding{Renderer=renderer,Indices=new int[shapes.Count],Blink=renderer.sharedMesh.GetBlendShapeIndex("blink"),Open=renderer.sharedMesh.GetBlendShapeIndex("speech_open"),Round=renderer.sharedMesh.GetBlendShapeIndex("speech_round")};for(int i=0;i<shapes.Count;i++)b.Indices[i]=renderer.sharedMesh.GetBlendShapeIndex(shapes[i]);bindings.Add(b);}}
/// <summary>
/// The easing factor is 1-exp(-min(delta,0.1)*13): at 60 fps about 0.195 per frame, capped near
/// 0.727 for long frames, and 1 for immediate or Dead.
/// </summary>
public void Step(AdventExpression state,float delta,bool immediate=false){Array.Clear(target,0,target.Length);foreach(var w in AdventPersonalityProfiles.Weights(character,state))target[slots[w.Shape]]=w.Weight;float answer=immediate||state==AdventExpression.Dead?1:1-Mathf.Exp(-Mathf.Min(delta,.1f)*13);death=Mathf.Lerp(death,state==AdventExpression.Dead?1:0,answer);for(int i=0;i<values.Length;i++)values[i]=Mathf.Lerp(values[i],target[i],answer);
// Blink is read as a 0–1 fraction and speech openness as a fraction of 85: full blink zeroes eye
// shapes, and open=1 leaves mouth shapes at 45%. While dying, blink is forced to the death level
// and speech shapes are cleared.
foreach(var b in bindings)if(b.Renderer){float blink=b.Blink<0?0:b.Renderer.GetBlendShapeWeight(b.Blink)/100;float open=b.Open<0?0:b.Renderer.GetBlendShapeWeight(b.Open)/85;if(death>.001f){blink=death;if(b.Blink>=0)b.Renderer.SetBlendShapeWeight(b.Blink,death*100);if(b.Open>=0)b.Renderer.SetBlendShapeWeight(b.Open,0);if(b.Round>=0)b.Renderer.SetBlendShapeWeight(b.Round,0);open=0;}for(int i=0;i<values.Length;i++)if(b.Indices[i]>=0){float value=values[i];if(eyes[i])value*=1-blink;if(mouth[i])value*=1-open*.55f;b.Renderer.SetBlendShapeWeight(b.Indices[i],value*100);}}}}
/// <summary>
/// Order 280 runs this before the order-600 accessory scripts, and the constructor plus a snapping
/// Step set the Dead face at once.
/// </summary>
[DefaultExecutionOrder(280)]
public sealed class AdventDeathFace:MonoBehaviour{AdventExpressionMixer mixer;public void Initialize(){mixer=new AdventExpressionMixer(gameObject);mixer.Step(AdventExpression.Dead,0,true);}
/// <summary>
/// Creates the mixer on first use if Initialize was never called, then re-applies the Dead face
/// every frame.
/// </summary>
void LateUpdate(){if(mixer==null)Initialize();mixer.Step(AdventExpression.Dead,Time.deltaTime,true);}}
}
