// Stand-in for the game's own types (Assembly-CSharp): players with their rig, the round and its suit list,
// items and weapons, enemies, vehicles, dead bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    // The voice chat's state of one player; the host sets it.
    public class VoicePlayerState
    {
        public bool IsSpeaking;
        public float Amplitude;
    }

    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public int health = 100, currentSuitID;
        public bool criticallyInjured, isPlayerDead, isPlayerControlled = true, isInsideFactory, isInHangarShipRoom;
        public bool isTypingChat, inTerminalMenu, performingEmote, inSpecialInteractAnimation;
        public float stunNormalizedTimer;
        public DeadBodyInfo deadBody;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public Transform playerModelArmsMetarig, playerEye;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public VoicePlayerState voicePlayerState = new VoicePlayerState();
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer, currentlyHeldObject;
        public InteractTrigger currentTriggerInAnimationWith;

        // Host only: a player object with its body rig (thisPlayerModel), eye, camera and first-person arms.
        public static PlayerControllerB Create(string name, ulong clientId)
        {
            PlayerControllerB p = new GameObject(name).AddComponent<PlayerControllerB>();
            p.playerClientId = p.OwnerClientId = clientId;
            var body = new List<Transform>();
            var arms = new List<Transform>();
            Transform model = Part("ScavengerModel", p.transform, 0, 0, 0);
            Transform hips = Bone(body, "spine", Bone(body, "metarig", model, 0, 0, 0), 0, .9f, 0);
            Transform chest = Bone(body, "spine.003", Bone(body, "spine.002", Bone(body, "spine.001", hips, 0, .15f, 0), 0, .15f, 0), 0, .15f, 0);
            p.playerEye = Part("PlayerEye", Bone(body, "spine.004", chest, 0, .2f, 0), 0, .1f, .1f);
            p.gameplayCamera = Part("MainCamera", p.playerEye, 0, 0, 0).gameObject.AddComponent<Camera>();
            p.playerModelArmsMetarig = Bone(arms, "metarig", p.gameplayCamera.transform, 0, -.3f, 0);
            for (int side = -1; side <= 1; side += 2)
            {
                string s = side < 0 ? "L" : "R";
                Bone(body, "hand." + s, Bone(body, "arm." + s + "_lower", Bone(body, "arm." + s + "_upper",
                    Bone(body, "shoulder." + s, chest, .1f * side, 0, 0), .1f * side, 0, 0), 0, -.28f, 0), 0, -.26f, 0);
                Bone(body, "foot." + s, Bone(body, "shin." + s, Bone(body, "thigh." + s, hips, .1f * side, 0, 0), 0, -.42f, 0), 0, -.4f, 0);
                Bone(arms, "hand." + s, Bone(arms, "arm." + s + "_lower", Bone(arms, "arm." + s + "_upper",
                    Bone(arms, "shoulder." + s, p.playerModelArmsMetarig, .1f * side, 0, 0), .1f * side, 0, 0), 0, -.1f, .25f), 0, 0, .25f);
            }
            p.thisPlayerModel = Skin("LOD1", model, body);
            p.thisPlayerModelArms = Skin("ScavengerModelArmsOnly", p.gameplayCamera.transform, arms);
            return p;
        }

        static Transform Part(string name, Transform parent, float x, float y, float z)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            return t;
        }

        static Transform Bone(List<Transform> bones, string name, Transform parent, float x, float y, float z)
        {
            Transform t = Part(name, parent, x, y, z);
            bones.Add(t);
            return t;
        }

        static SkinnedMeshRenderer Skin(string name, Transform parent, List<Transform> bones)
        {
            SkinnedMeshRenderer r = Part(name, parent, 0, 0, 0).gameObject.AddComponent<SkinnedMeshRenderer>();
            r.bones = bones.ToArray();
            return r;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber)
        {
            if (isPlayerDead) return;
            if (health - damageNumber <= 0) { KillPlayer(); return; }
            health -= damageNumber;
            criticallyInjured = health < 20;
        }

        // Leaves a dead body at the player's position; its grab object lets another player carry it.
        public void KillPlayer()
        {
            if (isPlayerDead) return;
            health = 0;
            isPlayerDead = true;
            deadBody = new GameObject(name + " body").AddComponent<DeadBodyInfo>();
            deadBody.transform.SetPositionAndRotation(transform.position, transform.rotation);
            deadBody.bodyParts = new[] { ("spine.003", 0f), ("spine.004", .5f), ("spine", -.4f) }
                .Select(b => Part(b.Item1, deadBody.transform, 0, .15f, b.Item2).gameObject.AddComponent<Rigidbody>()).ToArray();
            deadBody.isInShip = isInHangarShipRoom;
            deadBody.grabBodyObject = deadBody.gameObject.AddComponent<GrabbableObject>();
            deadBody.grabBodyObject.isInFactory = isInsideFactory;
            deadBody.grabBodyObject.isInShipRoom = isInHangarShipRoom;
        }

        // Host only: the item goes into a free slot and is held; the one held before is pocketed.
        public bool GrabObject(GrabbableObject item)
        {
            int slot = Array.IndexOf(ItemSlots, null);
            if (slot < 0 || item.isHeld) return false;
            if (currentlyHeldObjectServer) currentlyHeldObjectServer.isPocketed = true;
            ItemSlots[slot] = currentlyHeldObjectServer = currentlyHeldObject = item;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = false;
            return true;
        }

        // Host only: sets the held item down where the player stands; a body set down in the ship is in the ship.
        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (!item) return;
            ItemSlots[Array.IndexOf(ItemSlots, item)] = currentlyHeldObjectServer = currentlyHeldObject = null;
            item.playerHeldBy = null;
            item.isHeld = false;
            item.transform.position = transform.position;
            item.isInFactory = isInsideFactory;
            item.isInShipRoom = isInHangarShipRoom;
            DeadBodyInfo body = item.GetComponent<DeadBodyInfo>();
            if (body) body.isInShip = item.isInShipRoom;
        }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public UnlockablesList unlockablesList;
    public PlayerControllerB[] allPlayerScripts;
    public bool inShipPhase = true, fearLevelIncreasing;
    public float fearLevel;
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { Instance = this; }
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public Material suitMaterial;
    public bool alreadyUnlocked, hasBeenUnlockedByPlayer, hasBeenMoved;
    public Vector3 placedPosition, placedRotation;
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap, isDefensiveWeapon;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld, isPocketed, isHeldByEnemy, isInFactory, isInShipRoom;
    public int scrapValue;

    // Host only: a loose item of type T; the weapons are defensive weapons.
    public static T Spawn<T>(string itemName, int scrapValue, Vector3 position) where T : GrabbableObject
    {
        T item = new GameObject(itemName).AddComponent<T>();
        item.transform.position = position;
        item.scrapValue = scrapValue;
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = itemName;
        item.itemProperties.isScrap = scrapValue > 0;
        item.itemProperties.isDefensiveWeapon = item is Shovel || item is ShotgunItem || item is KnifeItem;
        return item;
    }

    // The holder's use of the item.
    public virtual void ItemActivate(bool used) { }

    // A weapon's blow: every living enemy within reach ahead of the holder loses force hit points.
    protected void Hit(float reach, int force)
    {
        Transform h = playerHeldBy.transform;
        foreach (EnemyAI enemy in FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
        {
            Vector3 d = enemy.transform.position - h.position;
            if (!enemy.isEnemyDead && d.magnitude <= reach && Vector3.Angle(h.forward, d) <= 45f) enemy.isEnemyDead = (enemy.enemyHP -= force) <= 0;
        }
    }

    // Held items go with their holder.
    protected void LateUpdate()
    {
        if (playerHeldBy) transform.position = playerHeldBy.transform.position;
    }
}

public class ShotgunItem : GrabbableObject
{
    /// <summary>
    /// This shotgun has no shells or safety, so every use fires. The game's ShotgunItem checks
    /// both.
    /// </summary>
    public override void ItemActivate(bool used) => ShootGun();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun() => Hit(15f, 5);
}

public class Shovel : GrabbableObject
{
    public override void ItemActivate(bool used) => SwingShovel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwingShovel() => Hit(1.5f, 1);
}

public class KnifeItem : GrabbableObject
{
    public override void ItemActivate(bool used) => HitKnife();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitKnife() => Hit(1f, 1);
}

public class BoomboxItem : GrabbableObject
{
    public bool isPlayingMusic;
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead, movingTowardsTargetPlayer;
    public int enemyHP = 3, currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
}

public class VehicleController : NetworkBehaviour
{
    public PlayerControllerB currentDriver;
}

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts;
    public bool isInShip;
    public GrabbableObject grabBodyObject;
}

public class InteractTrigger : NetworkBehaviour
{
}
