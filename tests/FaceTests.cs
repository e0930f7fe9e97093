/*
 * Drives the face features of worn models through a Fixture game loop and checks them frame by
 * frame: head and eye turning toward a speaker, enemy or item, blinking and voice-driven mouth
 * shapes, reaction faces, and the frozen face and accessory state on a ragdoll. The last three
 * tests call the selection pieces directly with no Fixture: AdventExpressionSelection with a
 * context and a time, AdventPersonalityProfiles with a set of signals, and AdventShipPileRule with
 * observations over time. Blend-shape weights are read back through the helpers at the top, which
 * find renderers by name and add shapes to a model's shared Body mesh.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using X = AdventSuit.AdventExpression;

namespace AdventSuit.Tests;

public class FaceTests
{
    /// <summary>
    /// Searches inactive children too, and First throws when no renderer has the exact name, so a
    /// missing part fails the test at once.
    /// </summary>
    static SkinnedMeshRenderer R(GameObject model, string name) => model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == name);
    /// <summary>
    /// Adds each name as a blend shape on the Body mesh of the model registered under id. Each test
    /// that uses it calls it before Wear.
    /// </summary>
    static void Shapes(string id, params string[] names) { foreach (var n in names) R(Plugin.Models[id], "Body").sharedMesh.AddBlendShapeFrame(n, 100, null, null, null); }
    /// <summary>
    /// Gives the new child an empty mesh named like the part. Passing false keeps its local
    /// transform rather than its world one.
    /// </summary>
    static void Part(GameObject model, string name) { var r = new GameObject(name).AddComponent<SkinnedMeshRenderer>(); r.sharedMesh = new Mesh { name = name }; r.transform.SetParent(model.transform, false); }
    /// <summary>
    /// GetBlendShapeIndex returns -1 for a shape the mesh never got, so every shape read here is
    /// first added through Shapes or AddBlendShapeFrame.
    /// </summary>
    static float W(SkinnedMeshRenderer r, string shape) => r.GetBlendShapeWeight(r.sharedMesh.GetBlendShapeIndex(shape));
    static EnemyAI Enemy(Vector3 at) { var e = new GameObject("Enemy").AddComponent<EnemyAI>(); e.transform.position = at; return e; }

    [Fact]
    public void HeadTurnsToSpeakingPlayerInRangeThroughPausesThenEnemyAndItem()
    {
        using var game = new Fixture();
        var track = Fixture.Model(game.Wear(0, "Shiori Novella")).GetComponent<AdventHeadTracking>();
        var other = game.Players[1];
        // At (3,0,3) the silent player sits 45° to the right of the origin, yet no attention
        // target forms while silent and the yaw stays at 0.
        other.transform.position = new Vector3(3, 0, 3);
        game.Frames(60);
        Assert.False(track.HasAttentionTarget);
        Assert.Equal(0f, track.CurrentYaw, 3);
        other.voicePlayerState.IsSpeaking = true;
        // At (6,0,9) the player is about 10.8 away on the ground plane, and speaking there still
        // gives no target.
        other.transform.position = new Vector3(6, 0, 9);
        game.Frames(60);
        Assert.False(track.HasAttentionTarget);
        other.transform.position = new Vector3(3, 0, 3);
        // Back at (3,0,3) and speaking, the yaw reaches atan2(3,3) = 45°, checked within 40–46.
        game.Frames(90);
        Assert.True(track.HasAttentionTarget);
        Assert.InRange(track.CurrentYaw, 40f, 46f);
        other.voicePlayerState.IsSpeaking = false;
        // After speaking stops, the target is kept for at least 42 frames and dropped within 102.
        game.Frames(42);
        Assert.True(track.HasAttentionTarget);
        game.Frames(60);
        Assert.False(track.HasAttentionTarget);
        // The expected head point, 1.55 above the origin, from which the enemy and item directions
        // are measured.
        var head = new Vector3(0, 1.55f, 0);
        var enemy = Enemy(new Vector3(-2, 1.5f, 3));
        game.Frames(120);
        Assert.True(track.HasAttentionTarget);
        // For the enemy at (-2, 1.5, 3), atan2(-2, 3) ≈ -33.7°, which lies inside -36…-31.
        Assert.InRange(track.CurrentYaw, -36f, -31f);
        Assert.InRange(Vector3.Angle(track.AttentionDirection, enemy.transform.position - head), 0f, 2f);
        enemy.isEnemyDead = true;
        // Killing the enemy frees attention for the cup at (1,1,2): atan2(1,2) ≈ 26.6°, inside
        // 24…29.
        var item = GrabbableObject.Spawn<GrabbableObject>("Cup", 10, new Vector3(1, 1, 2));
        game.Frames(120);
        Assert.True(track.HasAttentionTarget);
        Assert.InRange(track.CurrentYaw, 24f, 29f);
        Assert.InRange(Vector3.Angle(track.AttentionDirection, item.transform.position - head), 0f, 2f);
    }

    [Fact]
    public void FaceBlinksOpensTheMouthWithVoiceAndTurnsTheEyesToTheTarget()
    {
        using var game = new Fixture();
        Shapes("ShioriNovella", "blink", "speech_open", "speech_round");
        var model = Fixture.Model(game.Wear(0, "Shiori Novella"));
        var face = R(model, "Body");
        float max = 0; int shut = 0;
        // Over 360 frames, a blink must close the eyes to 90–100 and keep any weight above 0 on
        // only 1 to 40 frames. So at least one blink happens, but the eyes stay open most of the
        // time.
        for (int i = 0; i < 360; i++) { game.Frames(1); float b = W(face, "blink"); max = Math.Max(max, b); if (b > 0) shut++; }
        Assert.InRange(max, 90f, 100f);
        Assert.InRange(shut, 1, 40);
        var voice = game.Players[0].voicePlayerState;
        // Amplitude alone, without IsSpeaking, must leave the mouth shut.
        voice.Amplitude = .05f;
        game.Frames(30);
        Assert.Equal(0f, W(face, "speech_open"));
        voice.IsSpeaking = true;
        game.Frames(30);
        // Speaking at amplitude .05 opens the mouth to 75–77 with a slight round shape of 2–3.
        // Sixty frames after speaking stops, the open weight is back under .1.
        Assert.InRange(W(face, "speech_open"), 75f, 77f);
        Assert.InRange(W(face, "speech_round"), 2f, 3f);
        voice.IsSpeaking = false;
        game.Frames(60);
        Assert.InRange(W(face, "speech_open"), 0f, .1f);
        // Above the head's 35° pitch reach: the eyes take the rest.
        var target = Enemy(new Vector3(0, 1.55f + 2 * (float)Math.Tan(48 * Math.PI / 180), 2)).transform.position;
        // The target sits 2·tan 48° ≈ 2.22 above head height at 2 ahead, so it is 48° up. The
        // head's 35° leaves 13° for the eyes, and each eye must sit 10–13° off the head's forward,
        // above it, and within 4° of the target.
        game.Frames(90);
        Assert.True(model.GetComponent<AdventHeadTracking>().HasAttentionTarget);
        var animator = model.GetComponentInChildren<Animator>();
        Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
        foreach (var bone in new[] { HumanBodyBones.LeftEye, HumanBodyBones.RightEye })
        {
            Transform eye = animator.GetBoneTransform(bone);
            Assert.InRange(Vector3.Angle(eye.forward, head.forward), 10f, 13f);
            Assert.True(eye.forward.y > head.forward.y);
            Assert.InRange(Vector3.Angle(eye.forward, target - eye.position), 0f, 4f);
        }
    }

    [Fact]
    public void ReactionFaceShowsHurtFearPickupWeaponAndPersonalityFaces()
    {
        using var game = new Fixture();
        var p = game.Players[0];
        var face = Fixture.Model(game.Wear(0, "Shiori Novella")).GetComponent<AdventReactionFace>();
        game.Frames(2);
        Assert.Equal(X.Neutral, face.Current);
        // Damage gives Hurt on the next frame, and it is gone within 130 frames.
        p.DamagePlayer(10);
        game.Frames(1);
        Assert.Equal(X.Hurt, face.Current);
        game.Frames(130);
        Assert.Equal(X.Neutral, face.Current);
        // An enemy 3 ahead turns the face Frightened within 130 frames, and destroying it brings
        // Neutral back within 10.
        var enemy = Enemy(new Vector3(0, 0, 3));
        game.Frames(130);
        Assert.Equal(X.Frightened, face.Current);
        UnityEngine.Object.Destroy(enemy.gameObject);
        game.Frames(10);
        Assert.Equal(X.Neutral, face.Current);
        // The gold bar worth 150 gives Surprised, and the cup worth 120 grabbed straight after
        // gives VeryHappy.
        p.GrabObject(GrabbableObject.Spawn<GrabbableObject>("Gold bar", 150, Vector3.zero));
        game.Frames(1);
        Assert.Equal(X.Surprised, face.Current);
        p.GrabObject(GrabbableObject.Spawn<GrabbableObject>("Cup", 120, Vector3.zero));
        game.Frames(1);
        Assert.Equal(X.VeryHappy, face.Current);
        // For player 0's Shiori Novella, a held shovel of value 0 shows CrazySmile after 215
        // frames. Using it turns that into IntenseCrazySmile on the next frame.
        var shovel = GrabbableObject.Spawn<Shovel>("Shovel", 0, Vector3.zero);
        p.GrabObject(shovel);
        game.Frames(215);
        Assert.Equal(X.CrazySmile, face.Current);
        shovel.ItemActivate(true);
        game.Frames(1);
        Assert.Equal(X.IntenseCrazySmile, face.Current);
        // The old book leads to Curious within 185 frames, and AdventExpressionNetwork reports the
        // same face for slot 0 and ShioriNovella.
        p.GrabObject(GrabbableObject.Spawn<GrabbableObject>("Old book", 0, Vector3.zero));
        game.Frames(185);
        Assert.Equal(X.Curious, face.Current);
        Assert.True(AdventExpressionNetwork.TryState(0, "ShioriNovella", out X published));
        Assert.Equal(X.Curious, published);
    }

    [Fact]
    public void RagdollGetsTheDeathFaceAndAccessoryStateAndIsRemembered()
    {
        using var game = new Fixture();
        GameObject bijou = Plugin.Models["KosekiBijou"], fuwawa = Plugin.Models["FuwawaAbyssgard"];
        // Bijou's Body mesh gets blink, speech_open and expr_worry. The crown, ornament and claw
        // parts are child renderers added to the registered models before they are worn.
        Shapes("KosekiBijou", "blink", "speech_open", "expr_worry");
        Part(bijou, "AdventBijouCrown");
        Part(bijou, "AdventBijouOrnaments");
        bijou.AddComponent<AdventBijouAccessories>();
        Part(fuwawa, "AdventClaws");
        fuwawa.AddComponent<AdventClawToggle>().Character = "FuwawaAbyssgard";
        game.Wear(0, "Koseki Bijou");
        var client = game.Join();
        game.Wear(1, "Fuwawa Abyssgard");
        // The key press and the sent message come before the deaths. The asserts below expect, on
        // the bodies, Bijou's crown hidden, her ornaments shown and Fuwawa's claws hidden.
        EngineHost.PressKey(Key.F6);
        Fixture.Send(client, 0, 1, 3, 0, 8);
        var p = game.Players;
        // Speaking with amplitude opens the mouth before death, so the 0 on speech_open below
        // shows the body's face does not keep it.
        p[0].voicePlayerState.IsSpeaking = true;
        p[0].voicePlayerState.Amplitude = .05f;
        game.Frames(30);
        p[0].KillPlayer();
        p[1].KillPlayer();
        game.Frames(2);
        // On each body, the object holding AdventDeathFace also carries AdventFace,
        // AdventReactionFace and the accessory components checked below.
        GameObject rag = p[0].deadBody.GetComponentInChildren<AdventDeathFace>().gameObject, twin = p[1].deadBody.GetComponentInChildren<AdventDeathFace>().gameObject;
        Assert.False(rag.GetComponent<AdventFace>().enabled);
        Assert.False(rag.GetComponent<AdventReactionFace>().enabled);
        var face = R(rag, "Body");
        // The death face has the eyes fully shut at 100, the mouth closed at 0 and worry at 70.
        Assert.Equal(100f, W(face, "blink"));
        Assert.Equal(0f, W(face, "speech_open"));
        Assert.Equal(70f, W(face, "expr_worry"), 3);
        var accessories = rag.GetComponent<AdventBijouAccessories>();
        Assert.False(accessories.CrownShown);
        Assert.True(accessories.OrnamentsShown);
        Assert.False(R(rag, "AdventBijouCrown").enabled);
        Assert.True(R(rag, "AdventBijouOrnaments").enabled);
        Assert.False(twin.GetComponent<AdventClawToggle>().Shown);
        Assert.False(R(twin, "AdventClaws").enabled);
        // CorpseCharacters is indexed by player slot: slot 0 holds Koseki Bijou and slot 1 holds
        // Fuwawa.
        Assert.Equal("KosekiBijou", AdventReactionFace.CorpseCharacters[0]);
        Assert.Equal("FuwawaAbyssgard", AdventReactionFace.CorpseCharacters[1]);
    }

    /// <summary>
    /// Each call builds a fresh selection and replays events into it before choosing at time now,
    /// so no assertion carries state into the next.
    /// </summary>
    static X Choose(string character, AdventExpressionContext c, float now = 0, Action<AdventExpressionSelection> events = null)
    {
        var s = new AdventExpressionSelection { Character = character };
        events?.Invoke(s);
        return s.Choose(c, now);
    }

    [Fact]
    public void ExpressionPriorityAndTimers()
    {
        // Starts with every flag set and clears them one by one, so each Assert shows which flag
        // outranks the rest.
        AdventExpressionContext all = new() { Dead = true, Critical = true, EnemyNear = true, Driving = true, Dancing = true, WeaponHeld = true }, none = default;
        Assert.Equal(X.Dead, Choose("ShioriNovella", all));
        all.Dead = false;
        Assert.Equal(X.Hurt, Choose("ShioriNovella", all));
        all.Critical = false;
        // Damage at time 0 keeps Hurt through 11.9 but not at 12, when EnemyNear gives Frightened.
        // With no flags set, the result is Neutral.
        Action<AdventExpressionSelection> hurt = s => s.Damage(10);
        Assert.Equal(X.Hurt, Choose("ShioriNovella", all, 11.9f, hurt));
        Assert.Equal(X.Frightened, Choose("ShioriNovella", all, 12f, hurt));
        Assert.Equal(X.Neutral, Choose("ShioriNovella", none, 12f, hurt));
        all.EnemyNear = false;
        Assert.Equal(X.Frightened, Choose("KosekiBijou", new() { Fear = true }));
        Assert.Equal(X.Frightened, Choose("KosekiBijou", new() { Chased = true }));
        // A weapon use and a pickup worth 500 both happen at 0. The weapon faces hold through 2.9
        // and are gone at 3, and NerissaRavencroft shows the pickup's Surprised instead.
        Action<AdventExpressionSelection> swing = s => { s.WeaponUsed(0); s.PickedUp(500, 0); };
        Assert.Equal(X.IntenseCrazySmile, Choose("ShioriNovella", all, 2.9f, swing));
        Assert.Equal(X.BigGrin, Choose("KosekiBijou", all, 2.9f, swing));
        Assert.Equal(X.CrazySmile, Choose("ShioriNovella", all, 3f, swing));
        Assert.Equal(X.Excited, Choose("KosekiBijou", all, 3f, swing));
        Assert.Equal(X.Surprised, Choose("NerissaRavencroft", all, 2.9f, swing));
        all.Driving = false;
        // With Driving off, Bijou's Surprised shows at 3.4, and at 3.5 it has given way to Happy.
        Assert.Equal(X.Surprised, Choose("KosekiBijou", all, 3.4f, swing));
        Assert.Equal(X.Happy, Choose("KosekiBijou", all, 3.5f, swing));
        all.Dancing = false;
        Assert.Equal(X.CrazySmile, Choose("ShioriNovella", all));
        Assert.Equal(X.Neutral, Choose("KosekiBijou", all));
        var pickups = new AdventExpressionSelection { Character = "KosekiBijou" };
        pickups.PickedUp(100, 0);
        Assert.Equal(X.Neutral, pickups.Choose(none, 0));
        // Each pickup is chosen at its own index as the time. A value of 100 alone gave Neutral
        // above, while 101 already gives Surprised.
        var faces = new[] { 101, 150, 100, 999 }.Select((v, i) => { pickups.PickedUp(v, i); return pickups.Choose(none, i); });
        Assert.Equal(new[] { X.Surprised, X.VeryHappy, X.VeryHappy, X.Surprised }, faces.ToArray());
        foreach (var twin in new[] { "FuwawaAbyssgard", "MococoAbyssgard" })
        {
            // With the twin seen close, unsafe gives Frightened even with a dead twin near, and a
            // dead twin near gives Crying over dancing. Closeness alone gives Happy, while unsafe
            // without the twin seen close gives Neutral.
            Assert.Equal(X.Frightened, Choose(twin, new() { TwinVisibleClose = true, TwinUnsafe = true, TwinDeadNear = true }));
            Assert.Equal(X.Crying, Choose(twin, new() { TwinVisibleClose = true, TwinDeadNear = true, Dancing = true }));
            Assert.Equal(X.Happy, Choose(twin, new() { TwinVisibleClose = true }));
            Assert.Equal(X.Neutral, Choose(twin, new() { TwinUnsafe = true }));
        }
        // Twin and corpse flags do nothing for ShioriNovella. Nerissa shows Worried at a visible
        // corpse over driving and the swing events.
        Assert.Equal(X.Neutral, Choose("ShioriNovella", new() { TwinVisibleClose = true, TwinUnsafe = true, TwinDeadNear = true, AdventCorpseVisible = true }));
        Assert.Equal(X.Worried, Choose("NerissaRavencroft", new() { AdventCorpseVisible = true, Driving = true }, 0, swing));
    }

    [Fact]
    public void PersonalitySelectsInPriorityOrderOnlyOverNeutral()
    {
        var s = new AdventPersonalitySignals { Stunned = true, FriendCritical = true, ShipPile = true, Music = true, Book = true, InterestingScrap = true, Food = true, Seated = true, Toy = true, FriendVisible = true, Weapon = true };
        X Pick(string id) => AdventPersonalityProfiles.Select(id, X.Neutral, s);
        // Select leaves any base face other than Neutral untouched, and GigiMurin gets Neutral
        // even with every signal set.
        Assert.Equal(X.Hurt, AdventPersonalityProfiles.Select("ShioriNovella", X.Hurt, s));
        Assert.Equal(X.Neutral, Pick("GigiMurin"));
        // As signals are cleared, Bijou steps through Startled, Protective, ShipCelebrate,
        // Musical, Relaxed, Playful and finally Neutral.
        Assert.Equal(X.Startled, Pick("KosekiBijou"));
        s.Stunned = false;
        Assert.Equal(X.Protective, Pick("KosekiBijou"));
        s.FriendCritical = false;
        Assert.Equal(X.ShipCelebrate, Pick("KosekiBijou"));
        s.ShipPile = false;
        Assert.Equal(X.Musical, Pick("KosekiBijou"));
        s.Music = false;
        // ShioriNovella stays Curious after Book is cleared while InterestingScrap is set, and
        // drops to Neutral once both are off.
        Assert.Equal(X.Curious, Pick("ShioriNovella"));
        Assert.Equal(X.Curious, Pick("CeciliaImmergreen"));
        Assert.Equal(X.FoodDelight, Pick("RaoraPanthera"));
        Assert.Equal(X.Relaxed, Pick("KosekiBijou"));
        s.Book = false;
        Assert.Equal(X.Curious, Pick("ShioriNovella"));
        // CeciliaImmergreen goes from Curious to Relaxed when Book is cleared, and stays Relaxed
        // with Seated and InterestingScrap also off.
        Assert.Equal(X.Relaxed, Pick("CeciliaImmergreen"));
        s.InterestingScrap = s.Seated = false;
        Assert.Equal(X.Relaxed, Pick("CeciliaImmergreen"));
        Assert.Equal(X.Neutral, Pick("ShioriNovella"));
        s.Food = false;
        Assert.Equal(X.Playful, Pick("KosekiBijou"));
        Assert.Equal(X.Playful, Pick("MococoAbyssgard"));
        Assert.Equal(X.Playful, Pick("CeciliaImmergreen"));
        // With only Toy, FriendVisible and Weapon left, ElizabethRoseBloodflame shows Determined
        // where the others checked show Playful, and FuwawaAbyssgard stays Neutral.
        Assert.Equal(X.Determined, Pick("ElizabethRoseBloodflame"));
        Assert.Equal(X.Playful, Pick("RaoraPanthera"));
        Assert.Equal(X.Neutral, Pick("FuwawaAbyssgard"));
        s.Toy = false;
        Assert.Equal(X.Neutral, Pick("KosekiBijou"));
        // A bare object named in the Advent_…(Clone) form with one Body part that has expr_laugh.
        // One Step with Musical must set that shape to 90.
        var elizabeth = new GameObject("Advent_ElizabethRoseBloodflame(Clone)");
        Part(elizabeth, "Body");
        R(elizabeth, "Body").sharedMesh.AddBlendShapeFrame("expr_laugh", 100, null, null, null);
        new AdventExpressionMixer(elizabeth).Step(X.Musical, 0, true);
        Assert.Equal(90f, W(R(elizabeth, "Body"), "expr_laugh"), 3);
    }

    [Fact]
    public void ShipPileWindowOpensOnEntryAndFiresOncePerCycle()
    {
        var rule = new AdventShipPileRule();
        // Being inside from the first observation does not open the window. It opens only when the
        // entry at 10 follows the exit at 5.
        rule.Observe(true, 0);
        Assert.False(rule.Open(0));
        rule.Observe(false, 5);
        rule.Observe(true, 10);
        Assert.True(rule.Open(10));
        // Evaluate with false neither fires nor uses up the cycle, while with true it fires and
        // sets Used.
        Assert.False(rule.Evaluate(false, 11));
        Assert.False(rule.Used);
        Assert.True(rule.Evaluate(true, 11));
        Assert.True(rule.Used);
        // Once fired, the rule keeps returning true, even for false, until 3.5 after the entry:
        // for the entry at 10 it is true at 13.4 and false at 13.5.
        Assert.True(rule.Evaluate(false, 13.4));
        Assert.False(rule.Evaluate(false, 13.5));
        rule.Observe(false, 14);
        // Re-entering at 20 after leaving at 14 does not open the window again while Used stays
        // set.
        rule.Observe(true, 20);
        Assert.False(rule.Open(20));
        Assert.False(rule.Evaluate(true, 20));
        // Reset(false) clears Used, and the entry at 30 opens the window with no exit before it.
        // At 33.5, past 30 + 3.5, the rule gives false without setting Used, while 33.4 still
        // fires.
        rule.Reset(false);
        rule.Observe(true, 30);
        Assert.False(rule.Evaluate(true, 33.5));
        Assert.False(rule.Used);
        Assert.True(rule.Evaluate(true, 33.4));
        // After Reset(true), Open(40) is false.
        rule.Reset(true);
        Assert.False(rule.Open(40));
    }
}
