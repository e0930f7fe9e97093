using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace AdventSuit
{
    /// <summary>View and line-of-sight checks shared by head tracking and the reaction face.</summary>
    public static class AdventAttentionSelection
    {
        // Within range and within the head's yaw reach of the forward direction.
        public static bool InView(Vector3 eye, Vector3 forward, Vector3 point, float range)
        {
            Vector3 offset = point - eye;
            return offset.sqrMagnitude <= range * range
                && Vector3.Angle(forward, offset) <= AdventHeadTracking.MaximumYaw;
        }

        // Hits on the viewer, the model or the target, or on their children, don't block the view.
        public static bool Visible(Vector3 eye, Vector3 point, int mask, Transform viewer,
            Transform model, Transform target, RaycastHit[] hits)
        {
            Vector3 offset = point - eye;
            int count = Physics.RaycastNonAlloc(eye, offset.normalized, hits, offset.magnitude, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Transform hit = hits[i].transform;
                if (!Part(hit, viewer) && !Part(hit, model) && !Part(hit, target)) return false;
            }
            return true;
        }

        static bool Part(Transform hit, Transform root) => root && hit.IsChildOf(root);
    }

    /// <summary>
    /// Who is speaking; a player counts as speaking for SpeechPauseHold seconds after the voice
    /// state last said so, which bridges pauses between words.
    /// </summary>
    public static class AdventVoiceActivity
    {
        sealed class Entry
        {
            public object Voice;
            public float NextResolve, LastSpoke = float.NegativeInfinity;
        }

        static readonly Dictionary<PlayerControllerB, Entry> players =
            new Dictionary<PlayerControllerB, Entry>();

        public static bool Speaking(PlayerControllerB player, float now)
        {
            Entry entry;
            if (!players.TryGetValue(player, out entry)) players.Add(player, entry = new Entry());
            // The voice state is looked up again at most once a second.
            if (now >= entry.NextResolve)
            {
                entry.NextResolve = now + 1f;
                entry.Voice = AdventRuntimeMembers.Read(player, "voicePlayerState")
                    ?? AdventRuntimeMembers.Read(AdventRuntimeMembers.Read(
                        player, "currentVoiceChatIngameSettings"), "_playerState");
            }
            bool spoke;
            if (AdventRuntimeMembers.TryRead(entry.Voice, "IsSpeaking", out spoke) && spoke)
                entry.LastSpoke = now;
            return now - entry.LastSpoke <= Plugin.SpeechPauseHold.Value;
        }

        public static void Clear() => players.Clear();
    }

    /// <summary>
    /// Picks what the head looks at: a speaking player, else an enemy, else a loose item, and
    /// keeps it while it stays valid.
    /// </summary>
    public sealed class AdventAttention
    {
        static StartOfRound scene;
        static float nextScan;
        static GrabbableObject[] items = new GrabbableObject[0];

        readonly RaycastHit[] hits = new RaycastHit[24];
        Component target;

        // Same pattern as AdventSceneCache.Enemies: rescanned at most once a second, dropped
        // with the round; entries may have been destroyed since.
        static GrabbableObject[] Items(float now)
        {
            if (scene != StartOfRound.Instance) { scene = StartOfRound.Instance; nextScan = 0; }
            if (now >= nextScan)
            {
                nextScan = now + 1f;
                items = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
            }
            return items;
        }

        public static void ClearSceneCache() { scene = null; nextScan = 0; items = new GrabbableObject[0]; }

        public void Reset() { target = null; }

        public bool Resolve(PlayerControllerB player, Transform model, Vector3 head, Vector3 aim,
            float now, out Vector3 direction)
        {
            StartOfRound round = StartOfRound.Instance;
            int mask = round ? round.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
            bool Fits(Component c, out Vector3 at)
            {
                at = default;
                if (!c) return false;
                float range;
                if (c is PlayerControllerB other)
                {
                    if (other == player || other.isPlayerDead || !other.isPlayerControlled
                        || !AdventVoiceActivity.Speaking(other, now)) return false;
                    at = other.playerEye.position;
                    range = Plugin.TalkingPlayersRange.Value;
                }
                else if (c is EnemyAI enemy)
                {
                    if (enemy.isEnemyDead) return false;
                    at = enemy.transform.position;
                    range = Plugin.EnemiesRange.Value;
                }
                else
                {
                    GrabbableObject item = (GrabbableObject)c;
                    if (item.isHeld || item.isPocketed || item.isHeldByEnemy) return false;
                    at = item.transform.position;
                    range = Plugin.ItemsRange.Value;
                }
                return AdventAttentionSelection.InView(head, aim, at, range)
                    && AdventAttentionSelection.Visible(head, at, mask, player.transform, model, c.transform, hits);
            }
            Vector3 point;
            if (!Fits(target, out point))
            {
                target = null;
                float best = float.PositiveInfinity;
                void Nearest(Component c)
                {
                    Vector3 at;
                    if (!Fits(c, out at) || (at - head).sqrMagnitude >= best) return;
                    best = (at - head).sqrMagnitude;
                    target = c;
                    point = at;
                }
                if (round) foreach (PlayerControllerB other in round.allPlayerScripts) Nearest(other);
                if (!target) foreach (EnemyAI enemy in AdventSceneCache.Enemies(now)) Nearest(enemy);
                if (!target) foreach (GrabbableObject item in Items(now)) Nearest(item);
            }
            direction = target ? (point - head).normalized : aim;
            return target;
        }
    }
}
