/*
 * Routes game events into the custom face components and shares each player's chosen character,
 * expression and appearance flags over the network. Harmony patches turn damage, weapon swings and
 * ragdoll creation into reactions on AdventReactionFace or a new AdventDeathFace.
 * AdventExpressionNetwork keeps one timestamped State per player id: the owning client publishes
 * it, the server relays it to the other clients, and readers fall back to defaults when no
 * matching state exists. AdventRuntimeMembers compiles and caches reflection accessors by type and
 * member name. AdventSceneCache keeps the enemy list from being searched more than once a second.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace AdventSuit
{
    public static class AdventReactionEvents
    {
        /// <summary>
        /// Patches DamagePlayer with a prefix and a postfix so both can share the pre-damage
        /// health. Adds a postfix to each weapon method that resolves, and a postfix to ragdoll
        /// loading.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer)),
                new HarmonyMethod(typeof(AdventReactionEvents), nameof(BeforeDamage)),
                new HarmonyMethod(typeof(AdventReactionEvents), nameof(AfterDamage)));
            // Each route is a type full name and a method name, both looked up at run time. A
            // route whose method cannot be found is skipped instead of patched.
            foreach (string[] route in new[] {
                new[] { typeof(ShotgunItem).FullName, nameof(ShotgunItem.ShootGun) },
                new[] { typeof(Shovel).FullName, nameof(Shovel.SwingShovel) },
                new[] { typeof(KnifeItem).FullName, nameof(KnifeItem.HitKnife) } })
            {
                var method = AccessTools.Method(AccessTools.TypeByName(route[0]), route[1]);
                if (method != null) harmony.Patch(method, postfix: new HarmonyMethod(typeof(AdventReactionEvents), nameof(UsedWeapon)));
            }
            harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "LoadRagdollReplacement"),
                postfix: new HarmonyMethod(typeof(AdventReactionEvents), nameof(Ragdoll)));
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the matching postfix, so the health read here
        /// is the value from before damage was applied.
        /// </summary>
        static void BeforeDamage(PlayerControllerB __instance, out int __state) => __state = __instance.health;

        static void AfterDamage(PlayerControllerB __instance, int __state)
        {
            // Reacts only when health actually fell, for example 100 before and 80 after. A call
            // that leaves health unchanged gives no reaction. The trailing r check also rejects a
            // face component that Unity has destroyed but the dictionary still holds.
            if (__instance.health < __state && AdventReactionFace.Players.TryGetValue(__instance, out AdventReactionFace r) && r)
                r.Damage();
        }

        /// <summary>
        /// Runs after any of the patched weapon methods. The reaction goes to whoever holds the
        /// item, and nothing happens while the item has no holder.
        /// </summary>
        static void UsedWeapon(GrabbableObject __instance)
        {
            PlayerControllerB p = __instance.playerHeldBy;
            if (p && AdventReactionFace.Players.TryGetValue(p, out AdventReactionFace r) && r) r.WeaponUsed();
        }

        static void Ragdoll(BodyReplacementBase __instance, GameObject __result)
        {
            // Only ragdolls built by an AdventBody are touched, and only when loading returned an
            // object.
            if (!(__instance is AdventBody body) || !__result) return;
            // Passing true also finds components on inactive children. The live-face scripts are
            // switched off so they stop driving the corpse, and the death face takes over.
            foreach (AdventFace f in __result.GetComponentsInChildren<AdventFace>(true)) f.enabled = false;
            foreach (AdventReactionFace r in __result.GetComponentsInChildren<AdventReactionFace>(true)) r.enabled = false;
            AdventDeathFace deathFace = __result.GetComponent<AdventDeathFace>();
            // Reuses an existing death face if the ragdoll prefab already has one, so Initialize
            // runs on a single component.
            if (!deathFace) deathFace = __result.AddComponent<AdventDeathFace>();
            deathFace.Initialize();
            AdventBijouAccessories accessories = __result.GetComponent<AdventBijouAccessories>();
            // The corpse copies the crown, ornament and claw visibility the living player had.
            // This needs a controller to read those settings from.
            if (accessories && body.controller) accessories.Apply(
                AdventBijouControl.CrownShown(body.controller), AdventBijouControl.OrnamentsShown(body.controller));
            AdventClawToggle claws = __result.GetComponent<AdventClawToggle>();
            if (claws && body.controller) claws.Apply(AdventClawControl.Shown(body.controller, body.CharacterId));
            // Records which character the corpse belongs to, keyed by the player's client id, so
            // later lookups for the dead player can resolve the corpse's face.
            if (body.controller) AdventReactionFace.CorpseCharacters[body.controller.playerClientId] = body.CharacterId;
        }
    }

    public static class AdventExpressionNetwork
    {
        /// <summary>
        /// Every peer must register the same channel name, or messages from other peers are never
        /// delivered to Receive.
        /// </summary>
        private const string Channel = "GarneNex.Advent.Expressions1";
        public static void Tick()
        {
            // The check runs at most every half second of unscaled time. With nextCheck at 12.0, a
            // call at 11.8 returns at once, and a call at 12.1 checks and sets the next check to
            // 12.6.
            if (UnityEngine.Time.unscaledTime < nextCheck) return;
            nextCheck = UnityEngine.Time.unscaledTime + .5f;
            Unity.Netcode.NetworkManager current = Unity.Netcode.NetworkManager.Singleton;
            // A manager that is unchanged and still listening needs nothing. Any other case runs
            // Clear, which unregisters the old handler and drops every cached state, before the
            // current manager is adopted.
            if (current == manager && current && current.IsListening) return;
            Clear();
            if (current && current.IsListening && current.CustomMessagingManager != null) {
                manager = current;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            }
        }

        private static void Receive(ulong sender, Unity.Netcode.FastBufferReader reader)
        {
            // Messages that arrive before a manager is adopted, or that hold fewer than the 11
            // bytes of the layout, are ignored.
            if (!manager || !reader.TryBeginRead(11)) return;
            reader.ReadValueSafe(out ulong playerId); reader.ReadValueSafe(out byte character); reader.ReadValueSafe(out byte expression); reader.ReadValueSafe(out byte flags);
            // Message is 8 bytes of player id then character, expression and flags bytes, 11 in
            // total. Character byte.MaxValue means withdraw; any other value must index Plugin.Ids,
            // and expressions past ShipCelebrate are dropped.
            if ((character != byte.MaxValue && character >= Plugin.Ids.Length) || expression > (byte)AdventExpression.ShipCelebrate) return;
            // Matches the id against playerClientId in every player script. If StartOfRound is
            // absent, the lookup is null and the message is dropped.
            GameNetcodeStuff.PlayerControllerB player = (StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts : null)
                ?.FirstOrDefault(p => p && p.playerClientId == playerId);
            // The server accepts a message only from the client that owns the named player. A
            // client accepts messages only when the server sent them, so one client cannot set
            // another client's state directly.
            if (!player || (manager.IsServer && player.OwnerClientId != sender) || (!manager.IsServer && sender != Unity.Netcode.NetworkManager.ServerClientId)) return;
            // A withdraw removes the player's state. The corpse's recorded character is cleared
            // only for a living player, so a dead player's corpse keeps its face. The server then
            // forwards the withdraw to the other clients.
            if (character == byte.MaxValue) { states.Remove(playerId); if (!player.isPlayerDead) AdventReactionFace.CorpseCharacters.Remove(playerId); if (manager.IsServer) Send(playerId, character, expression, flags, sender); return; }
            // Flag bits: 1 unsafe, 2 eye glow, 4 jacket hidden, 8 claws hidden, 16 crown hidden,
            // 32 ornaments hidden. For example flags = 12 hides both jacket and claws.
            states[playerId] = new State { Character = Plugin.Ids[character], Expression = (AdventExpression)expression, Unsafe = (flags & 1) != 0, Glow = (flags & 2) != 0, JacketHidden = (flags & 4) != 0, ClawsHidden = (flags & 8) != 0, CrownHidden = (flags & 16) != 0, OrnamentsHidden = (flags & 32) != 0, At = UnityEngine.Time.unscaledTime };
            // A Corpse expression also records the corpse's character, the same way the ragdoll
            // patch does.
            if (expression == (byte)AdventExpression.Corpse) AdventReactionFace.CorpseCharacters[playerId] = Plugin.Ids[character];
            // The server relays to every other client and passes sender as skip, so the original
            // sender does not get its own message back.
            if (manager.IsServer) Send(playerId, character, expression, flags, sender);
        }

        private static void Send(ulong playerId, byte character, byte expression, byte flags, ulong skip = ulong.MaxValue)
        {
            // The buffer is exactly 11 bytes in the same order Receive reads them. The using block
            // disposes the Temp allocation once sending finishes.
            using var w = new Unity.Netcode.FastBufferWriter(sizeof(ulong) + 3, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(playerId);
            w.WriteValueSafe(character);
            w.WriteValueSafe(expression);
            w.WriteValueSafe(flags);
            // The default skip of ulong.MaxValue matches no client id, so by default every
            // connected client except the server itself gets the message. A client never sends to
            // other clients; it sends only to the server, which relays.
            if (manager.IsServer)
                foreach (ulong client in manager.ConnectedClientsIds)
                    { if (client != Unity.Netcode.NetworkManager.ServerClientId && client != skip)
                        manager.CustomMessagingManager.SendNamedMessage(Channel, client, w, Unity.Netcode.NetworkDelivery.ReliableSequenced); }
            else manager.CustomMessagingManager.SendNamedMessage(Channel, Unity.Netcode.NetworkManager.ServerClientId, w, Unity.Netcode.NetworkDelivery.ReliableSequenced);
        }

        public static void Publish(GameNetcodeStuff.PlayerControllerB player, string character, AdventExpression expression, bool danger)
        {
            // Tick runs first so the handler and manager are current before anything is sent. Only
            // the owner of the player object publishes.
            Tick();
            if (!manager || !player.IsOwner) return;
            int index = System.Array.IndexOf(Plugin.Ids, character);
            if (index < 0) return;
            // The local copy is stored directly because relayed messages skip the sender, so this
            // peer would otherwise never hold its own state.
            states[player.playerClientId] = new State { Character = character, Expression = expression, Unsafe = danger, Glow = AdventEyeGlowControl.Enabled(player), JacketHidden = !AdventOutfitControl.Shown(player, character),
                ClawsHidden = !AdventClawControl.Shown(player, character), CrownHidden = character == "KosekiBijou" && !AdventBijouControl.CrownShown(player),
                OrnamentsHidden = character == "KosekiBijou" && !AdventBijouControl.OrnamentsShown(player), At = UnityEngine.Time.unscaledTime };
            // Builds the same flag bits Receive decodes. For example, a KosekiBijou player in
            // danger with the crown hidden gives 1 | 16 = 17. The glow bit is set only for
            // ShioriNovella.
            Send(player.playerClientId, (byte)index, (byte)expression,
                (byte)((danger ? 1 : 0) | (character == "ShioriNovella" && AdventEyeGlowControl.Enabled(player) ? 2 : 0)
                    | (AdventOutfitControl.Shown(player, character) ? 0 : 4)
                    | (AdventClawControl.Shown(player, character) ? 0 : 8)
                    | (character == "KosekiBijou" && !AdventBijouControl.CrownShown(player) ? 16 : 0)
                    | (character == "KosekiBijou" && !AdventBijouControl.OrnamentsShown(player) ? 32 : 0)));
        }

        public static bool TryState(ulong player, string character, out AdventExpression expression)
        {
            expression = AdventExpression.Neutral;
            // A state counts only when it belongs to the asked character and is at most 5 seconds
            // old. A state stamped at 10.0 is rejected at 15.5, and expression stays Neutral.
            if (!states.TryGetValue(player, out State state) || state.Character != character
                || UnityEngine.Time.unscaledTime - state.At > 5f) return false;
            expression = state.Expression;
            return true;
        }

        /// <summary>
        /// This and the next three checks default to shown when there is no state or the state is
        /// for another character. Unlike TryState, they apply no age limit.
        /// </summary>
        public static bool JacketShown(ulong player, string character) => !states.TryGetValue(player, out State state)
            || state.Character != character || !state.JacketHidden;

        public static bool ClawsShown(ulong player, string character) => !states.TryGetValue(player, out State state)
            || state.Character != character || !state.ClawsHidden;

        public static bool BijouCrownShown(ulong player) => !states.TryGetValue(player, out State state)
            || state.Character != "KosekiBijou" || !state.CrownHidden;

        public static bool BijouOrnamentsShown(ulong player) => !states.TryGetValue(player, out State state)
            || state.Character != "KosekiBijou" || !state.OrnamentsHidden;

        /// <summary>
        /// Glow defaults to off, and it counts only for a ShioriNovella state.
        /// </summary>
        public static bool EyeGlow(ulong player) => states.TryGetValue(player, out State state)
            && state.Character == "ShioriNovella" && state.Glow;

        /// <summary>
        /// Unsafe and CharacterOf both stop reporting once the state is more than 5 seconds old,
        /// giving false and null.
        /// </summary>
        public static bool Unsafe(ulong player) => states.TryGetValue(player, out State state)
            && UnityEngine.Time.unscaledTime - state.At <= 5f && state.Unsafe;

        public static string CharacterOf(ulong player) => states.TryGetValue(player, out State state)
            && UnityEngine.Time.unscaledTime - state.At <= 5f ? state.Character : null;

        public static void Withdraw(GameNetcodeStuff.PlayerControllerB player)
        {
            // The local state is always dropped. The withdraw is broadcast only by the owner while
            // a listening manager exists.
            states.Remove(player.playerClientId);
            // Withdraw sends byte.MaxValue as the character, which Receive treats as a removal.
            if (manager && manager.IsListening && player.IsOwner)
                Send(player.playerClientId, byte.MaxValue, 0, 0);
        }

        public static void Clear()
        {
            if (manager && manager.CustomMessagingManager != null)
                manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            // The states are cleared along with the handler because they belong to the session of
            // the manager being dropped.
            manager = null; states.Clear();
        }

        /// <summary>
        /// The last received or published snapshot for one player. At is the unscaled time it was
        /// stored and is used for the 5-second freshness checks.
        /// </summary>
        private sealed class State
        {
            public string Character; public AdventExpression Expression;
            public bool Unsafe; public bool Glow; public bool JacketHidden;
            public bool ClawsHidden; public bool CrownHidden; public bool OrnamentsHidden;
            public float At;
        }

        /// <summary>
        /// The NetworkManager whose messaging has the handler registered. It stays null until Tick
        /// finds a listening manager.
        /// </summary>
        private static Unity.Netcode.NetworkManager manager;
        private static float nextCheck;
        /// <summary>
        /// Keyed by playerClientId, holding one entry per player.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ulong, State> states = new System.Collections.Generic.Dictionary<ulong, State>();
    }

    /// <summary>
    /// Turns a field, property or string-taking method name into a delegate once per runtime type,
    /// then reuses it. Lookups that fail are cached as null, so they are not rebuilt on later
    /// calls.
    /// </summary>
    public static class AdventRuntimeMembers
    {
        private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// The cache is split first by T, then by type, then by name, so the same member read as
        /// object and as bool gets two separate getters.
        /// </summary>
        public static System.Func<object, T> Getter<T>(System.Type type, string name)
        {
            if (!Cache<T>.Types.TryGetValue(type, out var members))
            {
                members = new System.Collections.Generic.Dictionary<string, System.Func<object, T>>();
                Cache<T>.Types.Add(type, members);
            }
            if (members.TryGetValue(name, out var cached)) return cached;
            System.Func<object, T> getter = Build<T>(type, name);
            members.Add(name, getter);
            return getter;
        }

        /// <summary>
        /// When both a field and a property carry the name, a value-type T uses the field. A
        /// reference-type T reads the field and falls back to the property when the field is null.
        /// The result is null if neither member is assignable to T.
        /// </summary>
        private static System.Func<object, T> Build<T>(System.Type type, string name)
        {
            System.Func<object, T> getter = null;
            System.Reflection.FieldInfo field = type.GetField(name, Flags);
            System.Reflection.PropertyInfo property = type.GetProperty(name, Flags);
            var subject = System.Linq.Expressions.Expression.Parameter(typeof(object), "target");
            var typed = System.Linq.Expressions.Expression.Convert(subject, type);
            System.Linq.Expressions.Expression body = null;
            if (field != null && typeof(T).IsAssignableFrom(field.FieldType))
                body = System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Field(typed, field), typeof(T));
            if (property != null && property.GetIndexParameters().Length == 0 && property.GetGetMethod(true) != null
                && typeof(T).IsAssignableFrom(property.PropertyType))
            {
                var read = System.Linq.Expressions.Expression.Convert(
                    System.Linq.Expressions.Expression.Property(typed, property), typeof(T));
                body = body == null ? read : typeof(T).IsValueType ? body
                    : System.Linq.Expressions.Expression.Coalesce(body, read);
            }
            if (body != null)
            {
                // If compiling the expression fails, the getter uses reflection on every call, and
                // returns default when the value is not a T.
                try { getter = System.Linq.Expressions.Expression.Lambda<System.Func<object, T>>(body, subject).Compile(); }
                catch
                {
                    getter = o => (field?.GetValue(o) ?? property?.GetValue(o, null)) is T value ? value : default;
                }
            }
            return getter;
        }

        public static object Read(object target, string name)
            => target == null ? null : Getter<object>(target.GetType(), name)?.Invoke(target);

        public static bool TryRead<T>(object target, string name, out T value)
        {
            value = default;
            if (target == null) return false;
            var getter = Getter<T>(target.GetType(), name);
            if (getter == null) return false;
            // Returns true whenever a getter exists, even if the value it reads is null or
            // default.
            value = getter(target);
            return true;
        }

        public static object CallString(object target, string name, string argument)
        {
            if (target == null) return null;
            var type = target.GetType();
            // Methods are cached per type and name, including a null entry for a name that does
            // not resolve.
            if (!Calls.TryGetValue(type, out var methods)) { methods = new System.Collections.Generic.Dictionary<string, System.Func<object, string, object>>(); Calls.Add(type, methods); }
            if (!methods.TryGetValue(name, out var method)) { method = BuildCall(type, name); methods.Add(name, method); }
            return method?.Invoke(target, argument);
        }

        private static System.Func<object, string, object> BuildCall(System.Type type, string name)
        {
            // Only a public method taking exactly one string and returning a value qualifies. A
            // void or missing method yields null, so CallString returns null.
            var method = type.GetMethod(name, new[] { typeof(string) });
            if (method == null || method.ReturnType == typeof(void)) return null;
            var target = System.Linq.Expressions.Expression.Parameter(typeof(object), "target");
            var argument = System.Linq.Expressions.Expression.Parameter(typeof(string), "argument");
            try
            {
                var call = System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Convert(target, type), method, argument);
                // The result is converted to object, which boxes value-type returns so that one
                // delegate shape fits every method.
                return System.Linq.Expressions.Expression.Lambda<System.Func<object, string, object>>(
                    System.Linq.Expressions.Expression.Convert(call, typeof(object)), target, argument).Compile();
            }
            catch { return (o, value) => method.Invoke(o, new object[] { value }); }
        }

        public static void Clear()
        {
            // Empties the getter caches for object, bool, float and int, plus the method-call
            // cache.
            Cache<object>.Types.Clear(); Cache<bool>.Types.Clear();
            Cache<float>.Types.Clear(); Cache<int>.Types.Clear();
            Calls.Clear();
        }

        private static readonly System.Collections.Generic.Dictionary<System.Type,
            System.Collections.Generic.Dictionary<string, System.Func<object, string, object>>> Calls
            = new System.Collections.Generic.Dictionary<System.Type,
                System.Collections.Generic.Dictionary<string, System.Func<object, string, object>>>();
        /// <summary>
        /// Each closed generic type gets its own static dictionary, so getters for different T
        /// never mix.
        /// </summary>
        private static class Cache<T>
        {
            internal static readonly System.Collections.Generic.Dictionary<System.Type,
                System.Collections.Generic.Dictionary<string, System.Func<object, T>>> Types
                = new System.Collections.Generic.Dictionary<System.Type,
                    System.Collections.Generic.Dictionary<string, System.Func<object, T>>>();
        }
    }

    internal static class AdventSceneCache
    {
        private static StartOfRound scene;
        private static float nextScan;
        private static EnemyAI[] enemies = new EnemyAI[0];

        internal static EnemyAI[] Enemies(float now)
        {
            // A new StartOfRound instance resets the timer, so the next call rescans at once
            // instead of returning enemies from the previous scene.
            if (scene != StartOfRound.Instance) { scene = StartOfRound.Instance; nextScan = 0; }
            if (now >= nextScan)
            {
                // Rescans at most once per second of the caller's clock. A scan at 3.2 means calls
                // before 4.2 get the same array.
                nextScan = now + 1f;
                enemies = UnityEngine.Object.FindObjectsByType<EnemyAI>(UnityEngine.FindObjectsSortMode.None);
            }
            return enemies;
        }

        /// <summary>
        /// Resets to an empty array, not null, so callers can keep iterating the result without a
        /// null check.
        /// </summary>
        internal static void Clear() { scene = null; nextScan = 0; enemies = new EnemyAI[0]; }
    }
}
