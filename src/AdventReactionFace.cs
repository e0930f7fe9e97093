/*
 * Per-player component that picks and drives the face expression every frame. LateUpdate feeds
 * health drops and newly carried items into AdventExpressionSelection and refreshes an
 * AdventExpressionContext every 0.1 s through Gather. For the owner, it lets
 * AdventPersonalityProfiles replace a Neutral choice; for remote players, it uses the networked
 * state. It then steps the AdventExpressionMixer. The owner publishes through
 * AdventExpressionNetwork when anything sent has changed, or at least every 2 s. The enemy,
 * vehicle, corpse and scene caches are static, shared by all faces, and reset on a scene change or
 * by Clear. LateUpdate does nothing until Initialize has created the mixer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace AdventSuit
{
    /// <summary>
    /// Unity runs this LateUpdate after scripts that have a lower execution order value.
    /// </summary>
    [DefaultExecutionOrder(270)]
    public sealed class AdventReactionFace : MonoBehaviour
    {
        /// <summary>
        /// Registry that Id and the twin checks use to reach another player's face and its last
        /// context.
        /// </summary>
        internal static readonly Dictionary<PlayerControllerB, AdventReactionFace> Players =
            new Dictionary<PlayerControllerB, AdventReactionFace>();
        /// <summary>
        /// Character of each dead player, keyed by playerClientId, so Id can still name a corpse
        /// that has no face entry.
        /// </summary>
        internal static readonly Dictionary<ulong, string> CorpseCharacters =
            new Dictionary<ulong, string>();
        static EnemyAI[] enemies = new EnemyAI[0];
        static VehicleController[] vehicles = new VehicleController[0];
        public PlayerControllerB Player;
        public string Character;

        AdventBody body;
        AdventExpressionMixer mixer;
        readonly AdventExpressionSelection selection =
            new AdventExpressionSelection();
        readonly HashSet<int> inventory = new HashSet<int>();
        readonly HashSet<int> currentInventory = new HashSet<int>();
        int health;
        float nextContext;
        AdventExpressionContext context;
        /// <summary>
        /// Starts at 255, so the first owner frame publishes unless Current also has that value.
        /// </summary>
        AdventExpression sent = (AdventExpression)255;
        bool sentUnsafe;
        bool sentGlow;
        bool sentJacket = true;
        bool sentClaws = true;
        bool sentCrown = true;
        bool sentOrnaments = true;
        /// <summary>
        /// Left at 0, so the first owner frame always publishes, whatever the sent flags start as.
        /// </summary>
        float nextHeartbeat;
        Component customEmotes;
        float nextEmoteLookup;
        static Type emoteType;
        static bool emoteTypeResolved;
        static StartOfRound scene;
        static float nextSceneScan;
        AdventPersonalityContext personality;
        readonly RaycastHit[] hits = new RaycastHit[24];

        internal AdventExpression Current { get; private set; }

        /// <summary>
        /// Registering overwrites any earlier face for the same player, and the health and
        /// inventory seeds stop existing state from counting as damage or pickups.
        /// </summary>
        public void Initialize(AdventBody owner, PlayerControllerB player, string character)
        {
            body = owner;
            Player = player;
            Character = character;
            selection.Character = character;
            health = player.health;
            SeedInventory();
            mixer = new AdventExpressionMixer(gameObject, character);
            personality = new AdventPersonalityContext(player, transform, character);
            Players[player] = this;
        }

        void SeedInventory()
        {
            inventory.Clear();
            if (Player.ItemSlots != null)
                foreach (GrabbableObject item in Player.ItemSlots)
                    if (item) inventory.Add(item.GetInstanceID());
        }

        internal void Damage()
        {
            selection.Damage(Time.unscaledTime);
        }

        internal void WeaponUsed()
        {
            selection.WeaponUsed(Time.unscaledTime);
        }

        /// <summary>
        /// Throttled to once per second. The enemy list comes from AdventSceneCache, and vehicles
        /// come from a full scene search.
        /// </summary>
        static void Scan(float now)
        {
            if (scene != StartOfRound.Instance)
            {
                scene = StartOfRound.Instance;
                nextSceneScan = 0f;
                enemies = new EnemyAI[0];
                vehicles = new VehicleController[0];
                CorpseCharacters.Clear();
            }
            if (now < nextSceneScan) return;
            nextSceneScan = now + 1f;
            enemies = AdventSceneCache.Enemies(now);
            // Vehicle roster refreshes occasionally; driving check is a cheap walk.
            vehicles = UnityEngine.Object.FindObjectsByType<VehicleController>(
                FindObjectsSortMode.None);
        }

        /// <summary>
        /// An enemy counts when it is within 6 units (squared distance 36), or when it targets p
        /// and is either moving toward them or in a behaviour state above 0. For example, an enemy
        /// 5 units away gives 25, which is 36 or less, so this returns true. It reads the last
        /// Scan, which may be up to a second old.
        /// </summary>
        internal static bool DangerousNearOrChasing(PlayerControllerB p)
        {
            foreach (EnemyAI enemy in enemies)
            {
                if (!enemy || enemy.isEnemyDead || !enemy.isActiveAndEnabled) continue;
                string kind = enemy.GetType().Name;
                // These can sit near the ship without being a threat.
                if (kind == "DocileLocustBeesAI" || kind == "DoublewingAI") continue;
                if ((enemy.transform.position - p.transform.position).sqrMagnitude
                    <= 36f
                    || (enemy.targetPlayer == p && (enemy.movingTowardsTargetPlayer
                    || enemy.currentBehaviourStateIndex > 0))) return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the loaded assemblies for the emote controller type once; the result, even
        /// null, is cached for every later call.
        /// </summary>
        static Type OptionalEmoteType()
        {
            if (emoteTypeResolved) return emoteType;
            emoteTypeResolved = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type type = assembly.GetType(
                        "TooManyEmotes.EmoteControllerPlayer", false);
                    if (type != null)
                    {
                        emoteType = type;
                        break;
                    }
                }
                catch (TypeLoadException)
                {
                }
            }
            return emoteType;
        }

        bool Dancing()
        {
            bool playing;
            if (Time.unscaledTime >= nextEmoteLookup)
            {
                // The component lookup is throttled to every 2 s.
                nextEmoteLookup = Time.unscaledTime + 2f;
                Type t = OptionalEmoteType();
                customEmotes = t != null ? Player.GetComponent(t) : null;
            }
            // An optional emote in progress counts as dancing unless its current emote reads
            // isPose as true; if that read fails, it still counts.
            if (customEmotes && AdventRuntimeMembers.TryRead(
                customEmotes, "isPerformingEmote", out playing) && playing)
            {
                object current = AdventRuntimeMembers.Read(customEmotes, "performingEmote");
                bool isPose;
                return !AdventRuntimeMembers.TryRead(
                    current, "isPose", out isPose) || !isPose;
            }
            // With the game's own emotes, danceNumber 1 on the body or the layer-1 state
            // Emotes.Emote1 counts as dancing.
            if (!Player.performingEmote) return false;
            int dance;
            if (AdventRuntimeMembers.TryRead(body, "danceNumber", out dance) && dance == 1)
                return true;
            if (!Player.playerBodyAnimator) return false;
            AnimatorStateInfo state = Player.playerBodyAnimator.GetCurrentAnimatorStateInfo(1);
            return state.IsName("Emotes.Emote1");
        }

        static Transform View(PlayerControllerB p)
        {
            return p.gameplayCamera
                ? p.gameplayCamera.transform
                : p.playerEye ? p.playerEye : p.transform;
        }

        /// <summary>
        /// Same two-stage test as the personality context: a view check from the player's eye, then
        /// line of sight with the reusable hit buffer.
        /// </summary>
        bool Sees(PlayerControllerB target, Vector3 point, Transform targetRoot, float radius)
        {
            Transform eye = View(Player);
            if (!AdventAttentionSelection.InView(
                eye.position, eye.forward, point, radius)) return false;
            LayerMask mask = StartOfRound.Instance
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.DefaultRaycastLayers;
            return AdventAttentionSelection.Visible(
                eye.position, point, mask, Player.transform, transform, targetRoot, hits);
        }

        /// <summary>
        /// Resolves a character from the live face, then from the corpse record, then from the
        /// network state.
        /// </summary>
        internal static string Id(PlayerControllerB p)
        {
            AdventReactionFace face;
            if (Players.TryGetValue(p, out face) && face) return face.Character;
            string death;
            if (CorpseCharacters.TryGetValue(p.playerClientId, out death))
                return death;
            return AdventExpressionNetwork.CharacterOf(p.playerClientId);
        }

        AdventExpressionContext Gather(float now)
        {
            Scan(now);
            AdventExpressionContext result = new AdventExpressionContext {
                Dead = Player.isPlayerDead,
                Critical = Player.criticallyInjured || Player.health < 10,
                EnemyNear = DangerousNearOrChasing(Player),
                Fear = Player.IsOwner && StartOfRound.Instance
                    && (StartOfRound.Instance.fearLevel > 0.01f
                        || StartOfRound.Instance.fearLevelIncreasing),
                Dancing = Dancing()
            };
            foreach (VehicleController vehicle in vehicles)
                if (vehicle && vehicle.currentDriver == Player)
                {
                    result.Driving = true;
                    break;
                }
            GrabbableObject held = Player.currentlyHeldObjectServer
                ? Player.currentlyHeldObjectServer : Player.currentlyHeldObject;
            result.WeaponHeld = held && held.itemProperties
                && held.itemProperties.isDefensiveWeapon;
            // For non-twins, other is never used, because every twin check also tests twin.
            bool twin = Character == "FuwawaAbyssgard" || Character == "MococoAbyssgard";
            string other = Character == "FuwawaAbyssgard"
                ? "MococoAbyssgard" : "FuwawaAbyssgard";
            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
                foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
                {
                    if (!candidate || candidate == Player) continue;
                    string candidateId = Id(candidate);
                    // A dead candidate with an active body has its character recorded, and its
                    // first body part is used as the position, falling back to the body root.
                    if (candidate.isPlayerDead && candidate.deadBody
                        && candidate.deadBody.gameObject.activeInHierarchy)
                    {
                        if (!string.IsNullOrEmpty(candidateId))
                            CorpseCharacters[candidate.playerClientId] = candidateId;
                        DeadBodyInfo body = candidate.deadBody;
                        Vector3 point = body.bodyParts != null && body.bodyParts.Length > 0
                            && body.bodyParts[0] ? body.bodyParts[0].position
                            : body.transform.position;
                        // The sibling's corpse counts as near within 5 units (squared distance
                        // 25).
                        if (twin && candidateId == other)
                        {
                            if ((point - Player.transform.position).sqrMagnitude
                                    <= 25f)
                                result.TwinDeadNear = true;
                        }
                        // NerissaRavencroft reacts to any visible corpse within 20 whose id is
                        // listed in Plugin.Ids.
                        if (Character == "NerissaRavencroft"
                            && Array.IndexOf(Plugin.Ids, candidateId) >= 0
                            && Sees(candidate, point, body.transform, 20f))
                            result.AdventCorpseVisible = true;
                    }
                    else if (!candidate.isPlayerDead && candidate.isPlayerControlled
                        && twin && candidateId == other)
                    {
                        Transform eye = View(candidate);
                        // A living sibling seen within 4 units is unsafe if endangered here,
                        // flagged unsafe over the network, or marked unsafe in their own face's
                        // last context.
                        if (Sees(candidate, eye.position, candidate.transform, 4f))
                        {
                            result.TwinVisibleClose = true;
                            AdventReactionFace face;
                            if (DangerousNearOrChasing(candidate)
                                || AdventExpressionNetwork.Unsafe(candidate.playerClientId)
                                || (Players.TryGetValue(candidate, out face) && face
                                    && face.context.Unsafe)) result.TwinUnsafe = true;
                        }
                    }
                }
            return result;
        }

        void LateUpdate()
        {
            if (!Player || mixer == null) return;
            float now = Time.unscaledTime;
            // Health is stored every frame, so each drop triggers Damage once; a drop on the frame
            // of death is ignored.
            if (Player.health < health && !Player.isPlayerDead) selection.Damage(now);
            health = Player.health;
            currentInventory.Clear();
            if (Player.ItemSlots != null)
                foreach (GrabbableObject item in Player.ItemSlots)
                    if (item)
                    {
                        int id = item.GetInstanceID();
                        currentInventory.Add(id);
                        // An item id absent from last frame's set is a pickup; the sets are then
                        // swapped so the next frame compares against this one.
                        if (!inventory.Contains(id))
                            selection.PickedUp(item.scrapValue, now);
                    }
            inventory.Clear();
            foreach (int id in currentInventory) inventory.Add(id);
            if (now >= nextContext)
            {
                nextContext = now + .1f;
                context = Gather(now);
            }
            // Dead and Critical are refreshed every frame, so the 0.1 s context cannot lag behind
            // them.
            context.Dead = Player.isPlayerDead;
            context.Critical = Player.criticallyInjured || Player.health < 10;
            if (context.Dead) CorpseCharacters[Player.playerClientId] = Character;
            else CorpseCharacters.Remove(Player.playerClientId);
            AdventExpression original = selection.Choose(context, now);
            AdventPersonalitySignals signals = Player.IsOwner && personality != null
                ? personality.Gather(now) : default(AdventPersonalitySignals);
            Current = AdventPersonalityProfiles.Select(
                Character, original, signals);
            AdventExpression remote;
            // The whole condition comes down to this: the remote state is used only while the
            // local copy shows the player alive and the remote state is not Dead. The next line
            // then forces Dead locally.
            if (!Player.IsOwner && AdventExpressionNetwork.TryState(
                Player.playerClientId, Character, out remote)
                && (!Player.isPlayerDead || remote == AdventExpression.Dead)
                && remote != AdventExpression.Dead) Current = remote;
            if (Player.isPlayerDead) Current = AdventExpression.Dead;
            mixer.Step(Current, Time.deltaTime, false);
            // Each field sent is compared with what was last published; any change, or the 2 s
            // heartbeat, republishes and records the new values.
            if (Player.IsOwner
                && (Current != sent || context.Unsafe != sentUnsafe
                    || AdventEyeGlowControl.Enabled(Player) != sentGlow
                    || AdventOutfitControl.Shown(Player, Character) != sentJacket
                    || AdventClawControl.Shown(Player, Character) != sentClaws
                    || AdventBijouControl.CrownShown(Player) != sentCrown
                    || AdventBijouControl.OrnamentsShown(Player) != sentOrnaments
                    || now >= nextHeartbeat))
            {
                AdventExpressionNetwork.Publish(
                    Player, Character, Current, context.Unsafe);
                sent = Current;
                sentUnsafe = context.Unsafe;
                sentGlow = AdventEyeGlowControl.Enabled(Player);
                sentJacket = AdventOutfitControl.Shown(Player, Character);
                sentClaws = AdventClawControl.Shown(Player, Character);
                sentCrown = AdventBijouControl.CrownShown(Player);
                sentOrnaments = AdventBijouControl.OrnamentsShown(Player);
                nextHeartbeat = now + 2f;
            }
        }

        void OnDestroy()
        {
            AdventReactionFace active;
            // Unregisters only if this is still the registered face, so a newer face for the same
            // player is kept.
            if (Player && Players.TryGetValue(Player, out active) && active == this)
            {
                Players.Remove(Player);
                if (Player.IsOwner && !Player.isPlayerDead)
                    AdventExpressionNetwork.Withdraw(Player);
            }
        }

        /// <summary>
        /// Resets the shared registry, the corpse records and the scene caches.
        /// </summary>
        public static void Clear()
        {
            Players.Clear();
            CorpseCharacters.Clear();
            scene = null;
            nextSceneScan = 0f;
            enemies = new EnemyAI[0];
            vehicles = new VehicleController[0];
        }
    }
}
