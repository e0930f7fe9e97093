/*
 * Picks one facial expression per call from a context snapshot and short timed events, checking
 * rules in a fixed priority order where the first match wins.
 */
using UnityEngine;
using Unity.Netcode;
namespace AdventSuit{
public struct AdventExpressionContext{public bool Dead,Critical,EnemyNear,Fear,Chased,Dancing,Driving,WeaponHeld,TwinVisibleClose,TwinUnsafe,TwinDeadNear,AdventCorpseVisible;public bool Unsafe=>EnemyNear||Fear||Chased;}
public sealed class AdventExpressionSelection{
public string Character;
/// <summary>
/// Set to -1 so no timer is active before its first event.
/// </summary>
float hurtUntil=-1,weaponUntil=-1,treasureUntil=-1;
bool surprised=true;
int pickups;
public void Damage(float now)=>hurtUntil=now+2;
public void WeaponUsed(float now)=>weaponUntil=now+3;
/// <summary>
/// Only pickups worth over 100 count, and they alternate: the first shows Surprised, the second
/// VeryHappy, the third Surprised again.
/// </summary>
public void PickedUp(int value,float now){if(value<=100)return;treasureUntil=now+3.5f;surprised=pickups++%2==0;}
/// <summary>
/// Rule order is the priority: damage at time 4 gives Hurt until time 6, even while driving or
/// holding a weapon.
/// </summary>
public AdventExpression Choose(AdventExpressionContext c,float now){
if(c.Dead)return AdventExpression.Dead;
if(c.Critical||now<hurtUntil)return AdventExpression.Hurt;
bool twin=Character=="FuwawaAbyssgard"||Character=="MococoAbyssgard";
if(c.Unsafe||(twin&&c.TwinVisibleClose&&c.TwinUnsafe))return AdventExpression.Frightened;
if(twin&&c.TwinDeadNear)return AdventExpression.Crying;
if(Character=="NerissaRavencroft"&&c.AdventCorpseVisible)return AdventExpression.Worried;
if(now<weaponUntil){
if(Character=="ShioriNovella")return AdventExpression.IntenseCrazySmile;
if(Character=="KosekiBijou")return AdventExpression.BigGrin;}
if(c.Driving){
if(Character=="ShioriNovella")return AdventExpression.CrazySmile;
if(Character=="KosekiBijou")return AdventExpression.Excited;}
if(now<treasureUntil)return surprised?AdventExpression.Surprised:AdventExpression.VeryHappy;
if(c.Dancing)return AdventExpression.Happy;
if(twin&&c.TwinVisibleClose&&!c.TwinUnsafe)return AdventExpression.Happy;
if(Character=="ShioriNovella"&&c.WeaponHeld)return AdventExpression.CrazySmile;
return AdventExpression.Neutral;}}
}
