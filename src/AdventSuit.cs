/*
 * Loads five suit models from an embedded asset bundle, registers each as a replacement body with
 * the model replacement library, and drives their face, eyes and shader gaze every frame. Awake
 * binds config and installs Harmony patches, then the Load coroutine fills Plugin.Models, which
 * AdventBody later reads when a suit is worn. AdventBody.AddModelScripts binds the static
 * controllers and adds per-model components, and Plugin.Update ticks those controllers. Harmony
 * prefixes and postfixes wrap the avatar pose update and StartOfRound.Start; the latter inserts
 * any missing suit entries into the game's unlockables list.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ModelReplacement;
using Unity.Netcode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AdventSuit
{
    /// <summary>
    /// The plugin GUID is reused as the Harmony id in Awake; the dependency attributes make BepInEx
    /// load those two plugins before this one.
    /// </summary>
    [BepInPlugin("GarneNex.hololive.English.Advent", "hololive English -Advent-", "1.0.3")]
    [BepInDependency("meow.ModelReplacementAPI")]
    [BepInDependency("x753.More_Suits")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Filled by Load, keyed by Ids entries; LoadAssetsAndReturnModel indexes it directly, so a
        /// body built before its model is stored throws KeyNotFoundException.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Models = new Dictionary<string, GameObject>();
        /// <summary>
        /// Ids and Names are parallel arrays, and index i must also match the types array in Load
        /// and the colors array in Ensure, so a new suit has to be added at the same position in
        /// all four.
        /// </summary>
        internal static readonly string[] Ids = { "ShioriNovella", "KosekiBijou", "NerissaRavencroft", "FuwawaAbyssgard", "MococoAbyssgard" };
        internal static readonly string[] Names = { "Shiori Novella", "Koseki Bijou", "Nerissa Ravencroft", "Fuwawa Abyssgard", "Mococo Abyssgard" };
        /// <summary>
        /// Static so components can read settings without a Plugin reference; all are bound in
        /// Awake, so reading one before Awake runs gives a null entry.
        /// </summary>
        internal static ConfigEntry<bool> Eyes, Mouth, Blink, HeadTracking;
        internal static ConfigEntry<bool> YellowEyeGlow;
        internal static ConfigEntry<Key> EyeGlowKey;
        internal static ConfigEntry<bool> BijouCrownShown, BijouOrnamentsShown;
        internal static ConfigEntry<Key> BijouCrownKey, BijouOrnamentsKey;
        internal static ConfigEntry<bool> ClawsShown;
        internal static ConfigEntry<Key> ClawKey;
        internal static ConfigEntry<bool> JacketShown; internal static ConfigEntry<Key> JacketKey; internal static ConfigEntry<float> TalkingPlayersRange, EnemiesRange, ItemsRange, SpeechPauseHold, VoiceGain;
        /// <summary>
        /// The Harmony instance is kept so OnDestroy can unpatch exactly the patches this plugin
        /// installed.
        /// </summary>
        internal static AssetBundle Bundle; internal static System.IO.Stream Resource; HarmonyLib.Harmony harmony;
        private void Awake()
        {
            BijouCrownShown = Config.Bind("Bijou", "CrownShown", true, "Initial crown visibility.");
            BijouOrnamentsShown = Config.Bind("Bijou", "FloatingOrnamentsShown", true, "Initial floating shoulder ornament visibility.");
            BijouCrownKey = Config.Bind("Bijou", "CrownKey", Key.F6, "Toggle Bijou's crown.");
            BijouOrnamentsKey = Config.Bind("Bijou", "FloatingOrnamentsKey", Key.F7, "Toggle Bijou's floating shoulder ornaments.");
            ClawsShown = Config.Bind("Outfits", "ClawsShown", true, "Initial claw state for Fuwawa and Mococo.");
            ClawKey = Config.Bind("Outfits", "ClawKey", Key.F10, "Toggle the current twin's claw accessories.");
            JacketShown = Config.Bind("Outfits", "JacketShown", true, "Initial jacket state for Shiori, Fuwawa and Mococo.");
            JacketKey = Config.Bind("Outfits", "JacketKey", Key.F9, "Toggle the current character's jacket.");
            YellowEyeGlow = Config.Bind("Shiori", "YellowEyeGlow", false, "Initial amber iris glow state for Shiori.");
            EyeGlowKey = Config.Bind("Shiori", "EyeGlowKey", Key.F8, "Toggle Shiori's amber iris glow.");
            Eyes = Config.Bind("Face", "EyeTracking", true, "Look toward the current attention target.");
            Mouth = Config.Bind("Face", "AudioReactiveMouth", true, "Move the mouth using player voice amplitude.");
            Blink = Config.Bind("Face", "Blinking", true, "Blink at natural randomized intervals.");
            HeadTracking = Config.Bind("Face", "HeadTracking", true, "Look toward nearby speaking players, enemies, and items.");
            // Range 1 to 60; with the default 18, a voice amplitude of 0.02 gives a mouth target
            // of 0.36.
            VoiceGain = Config.Bind("Face", "VoiceGain", 18f, new ConfigDescription("Voice amplitude multiplier.", new AcceptableValueRange<float>(1f,60f)));
            TalkingPlayersRange = Config.Bind("Attention","TalkingPlayersRange",8f);
            EnemiesRange = Config.Bind("Attention","EnemiesRange",6f);
            ItemsRange = Config.Bind("Attention","ItemsRange",3f);
            SpeechPauseHold = Config.Bind("Attention","SpeechPauseHold",1.2f);
            harmony = new HarmonyLib.Harmony("GarneNex.hololive.English.Advent");
            // Install throws if StartOfRound.Start is not found, which ends Awake before the
            // remaining patches and the Load coroutine start.
            AdventSuitAvailability.Install(harmony);
            AdventLightingControl.Install(harmony);
            AdventTrackingPatch.Install(harmony);
            AdventFirstPersonPatch.Install(harmony);
            AdventReactionEvents.Install(harmony);
            StartCoroutine(Load());
        }
        /// <summary>
        /// Spreads loading across frames and stops at the first failure, so suits after a missing
        /// model are never registered while earlier ones stay registered.
        /// </summary>
        IEnumerator Load()
        {
            // The name must match the embedded resource's logical name in the assembly, or null is
            // returned and nothing loads.
            Resource = typeof(Plugin).Assembly.GetManifestResourceStream("AdventSuit.adventsuits");
            if (Resource == null) { Logger.LogError("Missing embedded Advent models. Reinstall AdventSuit.dll."); yield break; }
            // The cache waits until the bundle is ready; its Warning is only logged, while a
            // missing Bundle ends loading.
            var cache = new AdventBundleCache(); yield return cache.Load(Resource, System.IO.Path.Combine(Paths.CachePath, "AdventSuit")); Bundle = cache.Bundle;
            if (cache.Warning != null) Logger.LogWarning(cache.Warning);
            if (!Bundle) { Logger.LogError("Advent asset bundle failed to load."); yield break; }
            Type[] types = { typeof(Shiori), typeof(Bijou), typeof(Nerissa), typeof(Fuwawa), typeof(Mococo) };
            for (int i = 0; i < Ids.Length; i++)
            {
                // Assets are named with the "Advent_" prefix, the same prefix AdventTrackingPatch
                // tests on the replacement object's name.
                var asset = Bundle.LoadAssetAsync<GameObject>("Advent_" + Ids[i]);
                yield return asset;
                GameObject model = asset.asset as GameObject;
                if (!model) { Logger.LogError("Missing model " + Ids[i]); yield break; }
                Models[Ids[i]] = model;
                // The jacket toggle and first-person mesh are primed on the prefab before
                // registration, so every body instantiated from it starts with that work already
                // done.
                var toggle = model.GetComponent<AdventJacketToggle>();
                if (toggle) toggle.Prime();
                yield return AdventFirstPersonMesh.PrimeIncremental(model);
                // Names[i] is the display name; it must equal the unlockableName that
                // AdventSuitAvailability.Ensure creates.
                ModelReplacementAPI.RegisterSuitModelReplacement(Names[i], types[i]);
                // Waiting one frame between suits keeps the loading of the five models from
                // landing in a single frame.
                yield return null;
            }
            Logger.LogInfo("All five Advent suits loaded and registered.");
        }
        void Update()
        {
            AdventExpressionNetwork.Tick();
            AdventEyeGlowControl.Tick();
            AdventOutfitControl.Tick();
            AdventClawControl.Tick(); AdventBijouControl.Tick();
        }
        /// <summary>
        /// Clears every static controller and cache so nothing keeps references to destroyed
        /// models, and removes this plugin's Harmony patches.
        /// </summary>
        void OnDestroy()
        {
            AdventExpressionNetwork.Clear();
            AdventReactionFace.Clear();
            AdventEyeGlowControl.Clear();
            AdventOutfitControl.Clear();
            AdventClawControl.Clear(); AdventBijouControl.Clear(); if (harmony != null) { harmony.UnpatchSelf(); } AdventFirstPersonMesh.Clear();
            AdventRuntimeMembers.Clear(); AdventVoiceActivity.Clear(); AdventAttention.ClearSceneCache();
            AdventSceneCache.Clear(); Models.Clear();
        }
    }
    /// <summary>
    /// Subclasses supply only AssetId, which selects the model in Plugin.Models and the
    /// per-character behaviour of each controller's Bind.
    /// </summary>
    public abstract class AdventBody : BodyReplacementBase
    {
        protected abstract string AssetId { get; }
        public string CharacterId { get { return AssetId; } }
        protected override GameObject LoadAssetsAndReturnModel() { return Plugin.Models[AssetId]; }
        protected override void AddModelScripts()
        {
            AdventEyeGlowControl.Bind(controller, replacementModel, AssetId);
            AdventOutfitControl.Bind(controller, replacementModel, AssetId);
            AdventClawControl.Bind(controller, replacementModel, AssetId);
            AdventBijouControl.Bind(controller, replacementModel, AssetId);
            // The model's Animator is disabled, but AdventFace.Start still queries it for bone
            // transforms.
            replacementModel.GetComponentInChildren<Animator>().enabled=false;
            AdventSecondaryMotion motion = replacementModel.GetComponent<AdventSecondaryMotion>();
            // ForceVisible is true only on the body worn by the owning player; with no controller
            // it is false.
            if(motion)motion.ForceVisible=controller && controller.IsOwner;
            // Head tracking is added before AdventFace, so AdventFace.Start can find it with
            // GetComponent.
            replacementModel.AddComponent<AdventHeadTracking>().Player = controller;
            replacementModel.AddComponent<AdventFace>().Player = controller;
            replacementModel.AddComponent<AdventToonFrame>();
            replacementModel.AddComponent<AdventReactionFace>().Initialize(this, controller, AssetId);
        }
    }
    public class Shiori : AdventBody { protected override string AssetId { get { return "ShioriNovella"; } } }
    public class Bijou : AdventBody { protected override string AssetId { get { return "KosekiBijou"; } } }
    public class Nerissa : AdventBody { protected override string AssetId { get { return "NerissaRavencroft"; } } }
    public class Fuwawa : AdventBody { protected override string AssetId { get { return "FuwawaAbyssgard"; } } }
    public class Mococo : AdventBody { protected override string AssetId { get { return "MococoAbyssgard"; } } }
    /// <summary>
    /// Order 250 makes LateUpdate run after default-order scripts and before AdventToonFrame at
    /// 400.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public class AdventFace : MonoBehaviour
    {
        public GameNetcodeStuff.PlayerControllerB Player;
        /// <summary>
        /// faces and indices are parallel; indices[i] holds the blink, speech_open and speech_round
        /// shape indices, where -1 means the mesh lacks that shape.
        /// </summary>
        SkinnedMeshRenderer[] faces; int[][] indices; AdventHeadTracking tracking;
        Transform[] eyes; Quaternion[] bases; Transform head; Quaternion headFrame;
        /// <summary>
        /// openness is the smoothed mouth value from 0 to 1, x and y the smoothed eye yaw and pitch
        /// in degrees; blinkStart starts at -10 so no blink shows before the first scheduled one.
        /// </summary>
        float openness, x, y, nextBlink=0, nextResolve=0, blinkStart=-10f; object voice;
        internal static object Read(object o,string n){return AdventRuntimeMembers.Read(o,n);}
        void Start()
        {
            // Only renderers with a "blink" shape are driven, so a mesh with speech shapes but no
            // blink shape gets no mouth movement either.
            faces=GetComponentsInChildren<SkinnedMeshRenderer>().Where(r=>r.sharedMesh && !AdventInkOutline.IsInk(r)&&r.sharedMesh.GetBlendShapeIndex("blink")>=0).ToArray();
            indices=faces.Select(r=>new[]{r.sharedMesh.GetBlendShapeIndex("blink"),r.sharedMesh.GetBlendShapeIndex("speech_open"),r.sharedMesh.GetBlendShapeIndex("speech_round")}).ToArray();
            tracking = GetComponent<AdventHeadTracking>();
            Animator animator = GetComponentInChildren<Animator>();
            eyes=new[]{animator.GetBoneTransform(HumanBodyBones.LeftEye),animator.GetBoneTransform(HumanBodyBones.RightEye)};
            bases=eyes.Select(t=>t?t.localRotation:Quaternion.identity).ToArray();
            head=animator.GetBoneTransform(HumanBodyBones.Head);
            // Captures the rest offset between the head bone and the model root, used later to
            // express directions in the head's rest frame.
            headFrame=Quaternion.Inverse(head.rotation)*transform.rotation;
            // Random.Range with int arguments excludes the maximum, so the first blink comes after
            // 2, 3 or 4 whole seconds.
            nextBlink=Time.time+UnityEngine.Random.Range(2,5);
        }
        /// <summary>
        /// Slot 0 is blink, 1 is speech_open, 2 is speech_round; renderers missing that shape are
        /// skipped.
        /// </summary>
        void Weight(int slot,float value){for(int i=0;i<faces.Length;i++)if(faces[i]&&indices[i][slot]>=0)faces[i].SetBlendShapeWeight(indices[i][slot],value);}
        /// <summary>
        /// Tries the player's own voice state fields first, then asks the voice chat module to find
        /// the player by name, using the local name for the owner and voicePlayerName for others;
        /// an exception from FindPlayer leaves voice null.
        /// </summary>
        void ResolveVoice(){voice=Read(Player,"voicePlayerState")??Read(Read(Player,"currentVoiceChatIngameSettings"),"_playerState");if(voice!=null)return;object m=Read(StartOfRound.Instance,"voiceChatModule");if(m==null)return;string n=Player.IsOwner?Read(m,"LocalPlayerName") as string:Read(Player,"voicePlayerName") as string;if(!string.IsNullOrEmpty(n))try{voice=AdventRuntimeMembers.CallString(m,"FindPlayer",n);}catch{voice=null;}}
        void LateUpdate()
        {
            // faces stays null until Start has run.
            if(!Player||faces==null)return;
            float target=0f;
            // The voice object is looked up again at most once per unscaled second, so a voice
            // state that appears later is still found; a NaN or infinite amplitude leaves the
            // target at 0.
            if(Plugin.Mouth.Value&&!Player.isPlayerDead){if(Time.unscaledTime>=nextResolve){nextResolve=Time.unscaledTime+1f;ResolveVoice();}bool spoke;float amp;if(AdventRuntimeMembers.TryRead<bool>(voice,"IsSpeaking",out spoke)&&spoke&&AdventRuntimeMembers.TryRead<float>(voice,"Amplitude",out amp)&&!float.IsNaN(amp)&&!float.IsInfinity(amp))target=Mathf.Clamp01(amp*Plugin.VoiceGain.Value);}
            // Frame-rate independent smoothing opening at rate 24 and closing at 12; at 60 fps an
            // opening step covers 1-e^-0.4, about 33% of the gap, and the 0.1 s cap stops a hitch
            // from snapping the mouth.
            openness=Mathf.Lerp(openness,target,1-Mathf.Exp(-Mathf.Min(Time.deltaTime,0.1f)*(target>openness?24:12)));
            // speech_open reaches 85 when fully open, while speech_round peaks at 7.5 at openness
            // 0.5 (0.25 times 30) and falls back to 0 at both ends.
            Weight(1,openness*85);Weight(2,openness*(1-openness)*30);
            // Blinks are scheduled even when blinking is disabled; that setting only zeroes the
            // weight below.
            if(Time.time>=nextBlink){blinkStart=Time.time;nextBlink=Time.time+UnityEngine.Random.Range(2.5f,6.0f);}
            // A blink lasts 0.18 s as a half sine, so weight is 0 at the start, 100 at 0.09 s and
            // 0 again at 0.18 s.
            float blink=Time.time-blinkStart;Weight(0,Plugin.Blink.Value&&!Player.isPlayerDead&&blink>=0&&blink<.18f?Mathf.Sin(blink/.18f*Mathf.PI)*100:0);
            // With no target or tracking disabled the targets stay at 0, so the eyes ease back to
            // rest.
            float tx=0,ty=0;
            // The attention direction is moved into the head's rest frame before taking angles.
            // Yaw is clamped to ±18° and pitch to ±12°, with pitch negated so that a target above
            // the head rotates the eye upward.
            if(Plugin.Eyes.Value&&tracking&&tracking.HasAttentionTarget&&!Player.isPlayerDead){Vector3 local=Quaternion.Inverse(head.rotation*headFrame)*tracking.AttentionDirection.normalized;tx=Mathf.Clamp(Mathf.Atan2(local.x,local.z)*Mathf.Rad2Deg,-18,18);ty=Mathf.Clamp(-Mathf.Asin(local.y)*Mathf.Rad2Deg,-12,12);}
            // Eye angles use rate 12 without the delta-time cap the mouth has.
            x=Mathf.Lerp(x,tx,1-Mathf.Exp(-Time.deltaTime*12));y=Mathf.Lerp(y,ty,1-Mathf.Exp(-Time.deltaTime*12));
            // Each eye is reset to its Start rotation before the delta is applied, so rotations
            // never build up across frames; conjugating by space turns the yaw and pitch into a
            // rotation about the head's rest axes.
            for(int i=0;i<eyes.Length;i++)if(eyes[i]){Quaternion space=eyes[i].parent.rotation*headFrame, delta=space*Quaternion.Euler(y,x,0)*Quaternion.Inverse(space);eyes[i].localRotation=bases[i];eyes[i].rotation=delta*eyes[i].rotation;}
        }
    }
    public static class AdventTrackingPatch
    {
        public static void Install(HarmonyLib.Harmony harmony)
        {
            MethodInfo update=AccessTools.Method(typeof(ModelReplacement.AvatarBodyUpdater.AvatarUpdater),"UpdateModel");
            // If UpdateModel is not found the patch is skipped without error, and feet, hands and
            // head tracking are then never stepped.
            if(update!=null)harmony.Patch(update,prefix:new HarmonyMethod(typeof(AdventTrackingPatch),"Before"),postfix:new HarmonyMethod(typeof(AdventTrackingPatch),"After"));
        }
        /// <summary>
        /// The triple-underscore parameter makes Harmony inject the patched instance's private
        /// replacement field; only objects named with the Advent_ prefix are touched.
        /// </summary>
        static void Before(GameObject ___replacement){if(___replacement&&___replacement.name.StartsWith("Advent_",StringComparison.Ordinal)){___replacement.GetComponent<AdventSecondaryMotion>()?.PrepareForAvatarPose();___replacement.GetComponent<AdventHeadTracking>()?.PrepareForAvatarPose();}}
        /// <summary>
        /// The pattern-plus-Unity-bool test reuses a live alignment component and adds a new one
        /// when it is missing or destroyed; head tracking steps only after feet and hands are
        /// aligned to the player renderer.
        /// </summary>
        static void After(GameObject ___replacement,SkinnedMeshRenderer ___playerModelRenderer)
        {if(___replacement&&___replacement.name.StartsWith("Advent_",StringComparison.Ordinal)){(___replacement.GetComponent<AdventFootAlignment>() is AdventFootAlignment foot&&foot?foot:___replacement.AddComponent<AdventFootAlignment>()).Align(___playerModelRenderer);(___replacement.GetComponent<AdventHandAlignment>() is AdventHandAlignment hand&&hand?hand:___replacement.AddComponent<AdventHandAlignment>()).Align(___playerModelRenderer);___replacement.GetComponent<AdventHeadTracking>()?.Step();}}
    }
    public static class AdventSuitAvailability
    {
        public static void Install(Harmony harmony) {
            var start = AccessTools.Method(typeof(StartOfRound), "Start");
            if (start == null) throw new MissingMethodException(typeof(StartOfRound).FullName, "Start");
            // Low priority with these before and after ids orders this prefix after the
            // suit-adding plugin and before the listed suit-menu plugins, so they see the
            // completed list.
            harmony.Patch(start, prefix: new HarmonyMethod(typeof(AdventSuitAvailability), "BeforeStart") { priority = Priority.Low, after = new[] { "x753.More_Suits" },
                before = new[] { "com.github.darmuh.suitsTerminal", "darmuh.suitsTerminal", "TooManySuits" } });
        }
        /// <summary>
        /// Exceptions are logged rather than thrown so StartOfRound.Start still runs.
        /// </summary>
        static void BeforeStart(StartOfRound __instance)
        {
            try {
                int added = Ensure(__instance.unlockablesList.unlockables);
                Debug.Log("[hololive English -Advent-] Suit list ready: all five Advent suits available; added " + added + " missing entries.");
            } catch (Exception e) { Debug.LogError("[hololive English -Advent-] Could not add suits to the game list: " + e); }
        }
        /// <summary>
        /// Returns how many entries it added; names match case-insensitively, so an existing entry
        /// with different casing counts as present and nothing is added.
        /// </summary>
        public static int Ensure(List<UnlockableItem> suits) {
            if (suits == null) throw new ArgumentNullException("suits");
            string[] missing = Plugin.Names.Where(name => !suits.Any(s => s != null && string.Equals(s.unlockableName, name, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (missing.Length == 0) return 0;
            // The template is the first non-null, already unlocked suit that has a material and
            // whose unlockableType is not 753.
            UnlockableItem template = suits.FirstOrDefault(s => s != null && s.suitMaterial != null && s.alreadyUnlocked && s.unlockableType != 753);
            if (template == null) throw new InvalidOperationException("The default unlocked suit material is unavailable.");
            // A JSON round trip copies the template's serializable fields into each new entry
            // before the overrides below.
            string json = JsonUtility.ToJson(template);
            Color32[] colors = { new Color32(91,83,100,255), new Color32(165,144,231,255), new Color32(61,87,159,255), new Color32(123,200,234,255), new Color32(244,163,181,255) };
            foreach (string name in missing) {
                UnlockableItem suit = JsonUtility.FromJson<UnlockableItem>(json); Color tint = colors[Array.IndexOf(Plugin.Names, name)];
                // The 2x2 texture holds one tint; Apply(false, true) skips mipmaps and makes it
                // non-readable, dropping the CPU-side copy.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name + " suit texture" };
                texture.SetPixels(new[] { tint, tint, tint, tint }); texture.Apply(false, true);
                suit.suitMaterial = new Material(template.suitMaterial) { name = name + " suit material", mainTexture = texture };
                suit.unlockableName = name; suit.alreadyUnlocked = true; suit.hasBeenUnlockedByPlayer = true;
                suit.hasBeenMoved = false; suit.placedPosition = Vector3.zero; suit.placedRotation = Vector3.zero;
                // Each clone carries the template's type, not 753, so the next pass finds the next
                // 753 entry; with two such entries and five missing names, two are replaced and
                // three appended.
                int index = suits.FindIndex(s => s != null && s.unlockableType == 753); if (index >= 0) suits[index] = suit; else suits.Add(suit);
            }
            return missing.Length; }
    }
    [DefaultExecutionOrder(400)]
    public class AdventToonFrame : MonoBehaviour
    {
        static readonly int Forward = Shader.PropertyToID("_GflFaceForward");
        Transform gaze; SkinnedMeshRenderer[] renderers; MaterialPropertyBlock block;
        /// <summary>
        /// Safe to call repeatedly: the block check makes later calls return at once, and the
        /// search includes inactive children.
        /// </summary>
        public void Initialize(){
            if(block!=null)return;
            gaze=GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="AdventGazeFrame");
            renderers=GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r=>r.sharedMesh!=null&&!AdventInkOutline.IsInk(r)).ToArray();
            block=new MaterialPropertyBlock();
        }
        /// <summary>
        /// Without an AdventGazeFrame child nothing is written; the renderer list is fixed at the
        /// first call.
        /// </summary>
        public void Step(){
            Initialize();
            if(!gaze)return;
            Vector3 f=gaze.forward;
            // Reading the existing block first keeps other per-renderer values while updating only
            // the face-forward vector, whose w is 0.
            foreach(SkinnedMeshRenderer r in renderers){r.GetPropertyBlock(block);block.SetVector(Forward,new Vector4(f.x,f.y,f.z,0));r.SetPropertyBlock(block);}
        }
        void LateUpdate(){Step();}
    }
}
