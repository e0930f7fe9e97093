/*
 * Gathers personality cues for the locally owned player: what they hold, whether they are stunned
 * or seated, which other players, playing boomboxes and loose scrap they can see, and whether they
 * just walked into the ship past a large scrap pile. The ledger, scene, phase flags and object
 * snapshot are static and shared by every instance. Every Gather call runs Tick first, and Tick
 * resets that shared state whenever StartOfRound.Instance changes. Each instance re-samples at
 * most every 0.15 s and returns the cached sample in between. Only ShipPile is re-read on every
 * call, through the player's AdventShipPileRule entry.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace AdventSuit
{
    sealed class AdventPersonalityContext
    {
        /// <summary>
        /// One ledger record per player client id. Owner stores OwnerClientId at creation, so a
        /// change of owner makes Gather replace the record and its rule.
        /// </summary>
        sealed class Entry
        {
            public PlayerControllerB Player;
            public ulong Owner;
            public readonly AdventShipPileRule Rule = new AdventShipPileRule();
        }

        /// <summary>
        /// Keyed by playerClientId and shared across instances; Tick clears it whenever the scene
        /// instance changes.
        /// </summary>
        static readonly Dictionary<ulong, Entry> ledger =
            new Dictionary<ulong, Entry>();
        static StartOfRound scene;
        /// <summary>
        /// Holds the previous Tick's inShipPhase, so Tick can detect the step from ship phase to
        /// landed.
        /// </summary>
        static bool wasShipPhase;
        /// <summary>
        /// False right after a scene change, so the first Tick only records the phase and is never
        /// taken as a transition.
        /// </summary>
        static bool seeded;
        /// <summary>
        /// Snapshot of every GrabbableObject, refreshed by Tick at most once per second; entries
        /// may be destroyed since then, so every reader tests each item.
        /// </summary>
        static GrabbableObject[] objects = new GrabbableObject[0];
        static float nextObjects;

        readonly PlayerControllerB player;
        readonly Transform model;
        readonly string character;
        /// <summary>
        /// Reused line-of-sight buffer for AdventAttentionSelection.Visible, so checks do not
        /// allocate.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[24];
        float nextSample;
        AdventPersonalitySignals sample;

        internal AdventPersonalityContext(
            PlayerControllerB player, Transform model, string character)
        {
            this.player = player;
            this.model = model;
            this.character = character;
        }

        /// <summary>
        /// Case-insensitive substring match against any of the words; for example "Pickle Jar"
        /// matches "pickle".
        /// </summary>
        static bool Contains(string name, params string[] words)
        {
            foreach (string word in words)
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        static string ItemName(GrabbableObject item)
        {
            // Returns "" rather than null, so Contains can always be called on the result.
            if (!item || !item.itemProperties) return "";
            return item.itemProperties.itemName ?? "";
        }

        bool Visible(Vector3 point, Transform target, float distance)
        {
            // Eye falls back from the gameplay camera to playerEye to the player root.
            Transform eye = player.gameplayCamera
                ? player.gameplayCamera.transform
                : player.playerEye ? player.playerEye : player.transform;
            // A cheap view and distance test runs before the line-of-sight test; the layer mask
            // falls back to Physics.DefaultRaycastLayers when there is no scene.
            if (!AdventAttentionSelection.InView(
                eye.position, eye.forward, point, distance)) return false;
            return AdventAttentionSelection.Visible(
                eye.position,
                point,
                scene ? scene.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers,
                player.transform,
                model,
                target,
                hits);
        }

        /// <summary>
        /// Loose scrap: active, flagged as scrap, worth more than zero, and not held, pocketed or
        /// held by an enemy.
        /// </summary>
        static bool Scrap(GrabbableObject item)
        {
            return item && item.isActiveAndEnabled && item.itemProperties
                && item.itemProperties.isScrap && item.scrapValue > 0
                && !item.isHeld && !item.isPocketed && !item.isHeldByEnemy;
        }

        static void Tick(float now)
        {
            if (scene != StartOfRound.Instance)
            {
                scene = StartOfRound.Instance;
                ledger.Clear();
                objects = new GrabbableObject[0];
                nextObjects = 0f;
                seeded = false;
            }
            if (!scene) return;
            bool shipPhase = scene.inShipPhase;
            // On leaving ship phase, each rule is reset with its player's current inside state, so
            // the new landing starts a fresh, unused window.
            if (seeded && wasShipPhase && !shipPhase)
                foreach (Entry entry in ledger.Values)
                    entry.Rule.Reset(entry.Player && entry.Player.isInHangarShipRoom);
            wasShipPhase = shipPhase;
            seeded = true;
            // Only records whose player still exists under the same owner are advanced; stale
            // records stay in the ledger untouched.
            foreach (Entry entry in ledger.Values)
                if (entry.Player && entry.Player.OwnerClientId == entry.Owner)
                    entry.Rule.Observe(entry.Player.isInHangarShipRoom, now);
            if (now >= nextObjects)
            {
                nextObjects = now + 1f;
                objects = UnityEngine.Object.FindObjectsByType<GrabbableObject>(
                    FindObjectsSortMode.None);
            }
        }

        /// <summary>
        /// Looks at up to 8 visible in-ship scrap items within 8 units and counts scrap within 2
        /// units of each (squared distance 4), the item itself included. A pile needs 6 or more
        /// items worth 500 or more in total. For example, six items of 90 around a visible one give
        /// near 6 and value 540, so this returns true.
        /// </summary>
        bool SeesPile()
        {
            int checkedItems = 0;
            foreach (GrabbableObject item in objects)
            {
                if (!Scrap(item) || !item.isInShipRoom) continue;
                if (!Visible(item.transform.position, item.transform, 8f)) continue;
                int near = 0;
                int value = 0;
                foreach (GrabbableObject other in objects)
                {
                    if (!Scrap(other) || !other.isInShipRoom) continue;
                    if ((other.transform.position - item.transform.position).sqrMagnitude
                        > 4f) continue;
                    near++;
                    value += other.scrapValue;
                    if (near >= 6 && value >= 500) return true;
                }
                // Only items that passed the visibility test count toward the limit of 8.
                if (++checkedItems >= 8) break;
            }
            return false;
        }

        internal AdventPersonalitySignals Gather(float now)
        {
            // Non-owners, dead or uncontrolled players and the GigiMurin character get all-false
            // signals, and Tick is skipped for them.
            if (!player || !player.IsOwner || player.isPlayerDead
                || !player.isPlayerControlled || character == "GigiMurin")
                return default(AdventPersonalitySignals);
            Tick(now);
            Entry entry;
            // The rule is reset with the current inside state, so a player who spawns inside the
            // ship does not count as entering it.
            if (!ledger.TryGetValue(player.playerClientId, out entry)
                || entry.Owner != player.OwnerClientId)
            {
                entry = new Entry { Player = player, Owner = player.OwnerClientId };
                entry.Rule.Reset(player.isInHangarShipRoom);
                ledger[player.playerClientId] = entry;
            }
            // Observe also runs here because Tick may have skipped this entry, and a repeated call
            // with the same state changes nothing.
            entry.Rule.Observe(player.isInHangarShipRoom, now);
            if (now >= nextSample)
            {
                nextSample = now + .15f;
                sample = default(AdventPersonalitySignals);
                // Prefers the server-side held object and falls back to the local one.
                GrabbableObject held = player.currentlyHeldObjectServer
                    ? player.currentlyHeldObjectServer : player.currentlyHeldObject;
                string heldName = ItemName(held);
                sample.Weapon = held && held.itemProperties
                    && held.itemProperties.isDefensiveWeapon;
                sample.Food = Contains(heldName, "pizza", "pickle", "candy",
                    "tea", "coffee", "potato", "mug");
                sample.Toy = Contains(heldName, "toy", "duck", "cube", "controller");
                sample.Book = Contains(heldName, "book", "journal",
                    "clipboard", "manual");
                float stun;
                // Read by member name; if the read fails, Stunned stays false.
                if (AdventRuntimeMembers.TryRead(
                    player, "stunNormalizedTimer", out stun))
                    sample.Stunned = stun > 0f;
                bool special;
                // Seated is set only during a special interact animation whose trigger name
                // contains chair, seat or sofa.
                if (AdventRuntimeMembers.TryRead(
                    player, "inSpecialInteractAnimation", out special) && special)
                {
                    InteractTrigger trigger = player.currentTriggerInAnimationWith;
                    sample.Seated = trigger
                        && Contains(trigger.name, "chair", "seat", "sofa");
                }
                if (scene && scene.allPlayerScripts != null)
                    foreach (PlayerControllerB other in scene.allPlayerScripts)
                    {
                        if (!other || other == player || other.isPlayerDead
                            || !other.isPlayerControlled) continue;
                        Transform body = other.playerEye
                            ? other.playerEye : other.transform;
                        // Other living players count only when seen within 8 units. FriendVisible
                        // also needs them within 3 units (squared distance 9), and for
                        // CeciliaImmergreen their suit name must contain "Gigi".
                        if (!Visible(body.position, other.transform, 8f)) continue;
                        if (other.criticallyInjured || other.health < 10)
                            sample.FriendCritical = true;
                        if ((other.transform.position - player.transform.position)
                            .sqrMagnitude <= 9f
                            && (character != "CeciliaImmergreen"
                                || Contains(Suit(other), "Gigi")))
                            sample.FriendVisible = true;
                    }
                foreach (GrabbableObject item in objects)
                    if (item && item.isActiveAndEnabled)
                    {
                        bool playing;
                        // Boomboxes are matched by runtime type name and an isPlayingMusic member,
                        // seen within 10 units; ShioriNovella also flags loose scrap outside the
                        // ship seen within 3 units.
                        if (item.GetType().Name == "BoomboxItem"
                            && AdventRuntimeMembers.TryRead(item, "isPlayingMusic", out playing)
                            && playing && Visible(item.transform.position, item.transform, 10f))
                            sample.Music = true;
                        if (character == "ShioriNovella" && Scrap(item) && !item.isInShipRoom
                            && Visible(item.transform.position, item.transform, 3f))
                            sample.InterestingScrap = true;
                    }
                // The nested-loop SeesPile runs only on sampling ticks while the entry window is
                // open; a hit latches into the rule.
                if (entry.Rule.Open(now)) entry.Rule.Evaluate(SeesPile(), now);
            }
            // Evaluate(false) cannot set the latch, only read it, so ShipPile stays true for the
            // rest of the 3.5 s window after the pile was seen.
            sample.ShipPile = entry.Rule.Evaluate(false, now);
            return sample;
        }

        /// <summary>
        /// Returns the unlockable name at currentSuitID, or "" when the list is absent or the index
        /// is out of range.
        /// </summary>
        static string Suit(PlayerControllerB player)
        {
            List<UnlockableItem> items = scene && scene.unlockablesList != null
                ? scene.unlockablesList.unlockables : null;
            if (items == null
                || player.currentSuitID < 0 || player.currentSuitID >= items.Count)
                return "";
            return items[player.currentSuitID].unlockableName;
        }
    }

    /// <summary>
    /// The all-false default means no cue, and Select then keeps the original expression.
    /// </summary>
    public struct AdventPersonalitySignals
    {
        public bool Stunned, FriendCritical, ShipPile, Music, Book, InterestingScrap, Food, Seated, Toy, FriendVisible, Weapon;
    }
}
