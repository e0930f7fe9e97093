/*
 * Builds lit copies of selected materials on a model's skinned renderers and toggles a glow by
 * swapping whole material arrays between the plain and lit sets. AdventEyeGlowControl keeps one
 * such component per player and seeds each player's on/off choice from the plugin setting. The
 * owner flips that choice with a key press, while other players' state is read from the network,
 * and Tick re-applies the current state to every bound model. A static map from each lit copy back
 * to its base material lets a model whose renderers already hold lit copies recover the plain
 * originals.
 */
using System;
using System.Collections.Generic;
using ModelReplacement;
using UnityEngine;

namespace AdventSuit
{
    public sealed class AdventEyeGlow : MonoBehaviour
    {
        /// <summary>
        /// One entry per renderer that had at least one matching material; renderers with none are
        /// never touched again.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Lit copies this component created; OnDestroy destroys them and drops them from the
        /// shared map.
        /// </summary>
        private readonly List<Material> owned = new List<Material>();
        /// <summary>
        /// Shared by all instances: maps each lit copy to the material it was cloned from, so
        /// Initialize swaps any lit copy it finds back to its base before matching names.
        /// </summary>
        private static readonly Dictionary<Material, Material> originals =
            new();
        private bool initialized;
        public bool Enabled { get; private set; }
        public int EyeMaterials { get; private set; }
        public void Initialize()
        {
            if (initialized)
            {
                return;
            }
            // Set before the scan so repeated calls, including the one Apply makes, never build a
            // second set of copies.
            initialized = true;
            foreach (SkinnedMeshRenderer renderer in
                     GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Material[] source = renderer.sharedMaterials;
                // Clone gives a separate array, so writing lit copies into it leaves the plain
                // array unchanged.
                Material[] lit = (Material[])source.Clone();
                bool found = false;
                for (int slot = 0; slot < source.Length; slot++)
                {
                    Material material = source[slot];
                    if (material == null)
                    {
                        continue;
                    }
                    if (originals.TryGetValue(material, out Material baseMaterial))
                    {
                        // Writing the base back into the source array means the stored Original
                        // holds only plain materials.
                        material = source[slot] = baseMaterial;
                    }
                    // Only materials whose names start with one of these two prefixes get a lit
                    // copy; every other slot holds the same material in both arrays.
                    if (!material.name.StartsWith(
                            "ShioriNovella_Material_05",
                            StringComparison.Ordinal) &&
                        !material.name.StartsWith(
                            "ShioriNovella_Material_06",
                            StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Material glow = new Material(material)
                    {
                        name = material.name + " - Amber iris glow"
                    };
                    glow.SetFloat("_GflYellowEyeGlow", 2.6f);
                    glow.SetFloat("_GflEmissionUnlit", 1f);
                    lit[slot] = glow;
                    owned.Add(glow);
                    originals[glow] = material;
                    EyeMaterials++;
                    found = true;
                }
                if (!found)
                {
                    continue;
                }
                slots.Add(new Slot
                {
                    Renderer = renderer,
                    Original = source,
                    Glow = lit
                });
                // Leaves the renderer showing the plain set, which agrees with Enabled starting
                // false.
                renderer.sharedMaterials = source;
            }
        }
        public void Apply(bool enabled)
        {
            Initialize();
            // Skips the array assignment when nothing changed, so calling this every Tick costs
            // little.
            if (Enabled == enabled)
            {
                return;
            }
            Enabled = enabled;
            foreach (Slot slot in slots)
            {
                // Unity's overloaded bool test skips renderers destroyed since Initialize.
                if (slot.Renderer)
                {
                    slot.Renderer.sharedMaterials =
                        enabled ? slot.Glow : slot.Original;
                }
            }
        }
        private void OnDestroy()
        {
            // Plain arrays go back before the copies are destroyed, so no surviving renderer is
            // left pointing at a destroyed material.
            foreach (Slot slot in slots)
            {
                if (slot.Renderer)
                {
                    slot.Renderer.sharedMaterials = slot.Original;
                }
            }
            foreach (Material material in owned)
            {
                originals.Remove(material);
                if (material)
                {
                    Destroy(material);
                }
            }
        }
        private sealed class Slot
        {
            public SkinnedMeshRenderer Renderer;
            public Material[] Original;
            public Material[] Glow;
        }
    }
    public static class AdventEyeGlowControl
    {
        private static readonly Dictionary<
                GameNetcodeStuff.PlayerControllerB, AdventEyeGlow>
            models = new();
        private static readonly Dictionary<
                GameNetcodeStuff.PlayerControllerB, bool>
            settings = new();
        public static void Bind(GameNetcodeStuff.PlayerControllerB player,
                                GameObject model, string character)
        {
            // Only the one named character gets the effect; any other character, or a missing
            // player, is ignored.
            if (character !=
                    "ShioriNovella" ||
                !player)
            {
                return;
            }
            // Reuses an existing component so rebinding the same model doesn't stack a second one.
            AdventEyeGlow glow = model.GetComponent<AdventEyeGlow>();
            if (!glow)
            {
                glow = model.AddComponent<AdventEyeGlow>();
            }
            glow.Initialize();
            models[player] = glow;
            // The plugin setting seeds only the first bind per player; a choice toggled later
            // survives binding to a new model.
            if (!settings.ContainsKey(player))
            {
                settings[player] = Plugin.YellowEyeGlow.Value;
            }
            glow.Apply(Enabled(player));
        }
        public static bool Enabled(GameNetcodeStuff.PlayerControllerB player)
        {
            if (!player)
            {
                return false;
            }
            // For a player this client doesn't own, the state comes from AdventExpressionNetwork
            // by client id; for the owner it is the stored local choice, false when none is
            // stored.
            return !player.IsOwner
                ? AdventExpressionNetwork.EyeGlow(player.playerClientId)
                : settings.TryGetValue(player, out bool enabled) && enabled;
        }
        public static void Tick()
        {
            UnityEngine.InputSystem.Keyboard keyboard =
                UnityEngine.InputSystem.Keyboard.current;
            foreach (KeyValuePair<GameNetcodeStuff.PlayerControllerB,
                         AdventEyeGlow> pair in models)
            {
                if (!pair.Key || !pair.Value)
                {
                    continue;
                }
                GameNetcodeStuff.PlayerControllerB player = pair.Key;
                // Only the owner's keyboard toggles, and presses are ignored while chat or the
                // terminal has focus or when the key is set to None.
                if (player.IsOwner &&
                    keyboard != null &&
                    !player.isTypingChat &&
                    !player.inTerminalMenu &&
                    Plugin.EyeGlowKey.Value != UnityEngine.InputSystem.Key.None &&
                    keyboard[Plugin.EyeGlowKey.Value].wasPressedThisFrame)
                {
                    // Flips from the current effective state, so a press turns an off glow on and
                    // an on glow off.
                    settings[player] = !Enabled(player);
                }
                // Runs for every bound player on each call, which is how network changes from
                // other players reach their models.
                pair.Value.Apply(Enabled(player));
            }
        }
        public static void Clear()
        {
            // Only the maps are emptied; components already added stay on their models.
            models.Clear();
            settings.Clear();
        }
    }
}
