/*
 * Tests the expression network, and how a worn model is posed and lit. The first two tests run a
 * host with two client peers in one process. They capture what each client receives on the
 * expression channel and check which messages the host keeps, relays or drops. The rest check the
 * first-person view-model cut and pose, foot and hand alignment with head tracking, and lighting
 * flags on the living body and on a carried corpse. They also cover ink outlines that mirror their
 * body renderer and the face-forward vector written for toon shading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace AdventSuit.Tests;

public class NetworkViewTests
{
    /// <summary>
    /// Must match the channel name Fixture.Send uses.
    /// </summary>
    const string Channel = "GarneNex.Advent.Expressions1";

    /// <summary>
    /// Same steps as Fixture.Join, giving a third peer that connects as client 2.
    /// </summary>
    static NetworkManager SecondClient(Fixture game)
    {
        var c = new GameObject("Client2").AddComponent<NetworkManager>();
        c.Port = game.Net.Port;
        c.StartClient();
        NetworkManager.Singleton = game.Net;
        game.Frames(3);
        return c;
    }

    /// <summary>
    /// Registers a handler that decodes the layout Fixture.Send writes and appends each message to
    /// the returned list, which keeps filling as frames run.
    /// </summary>
    static List<(ulong p, byte c, byte e, byte f)> Capture(NetworkManager m)
    {
        var got = new List<(ulong, byte, byte, byte)>();
        m.CustomMessagingManager.RegisterNamedMessageHandler(Channel, (s, r) =>
        {
            r.ReadValueSafe(out ulong p); r.ReadValueSafe(out byte c); r.ReadValueSafe(out byte e); r.ReadValueSafe(out byte f);
            got.Add((p, c, e, f));
        });
        return got;
    }

    static void Until(Fixture game, Func<bool> done)
    {
        // Steps at most 400 frames and stops early once the condition holds; the final assert
        // fails the test if it never did.
        for (int i = 0; i < 400 && !done(); i++) game.Frames(1);
        Assert.True(done());
    }

    static Transform Part(string name, Transform parent, Vector3 at = default)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        return t;
    }

    /// <summary>
    /// First throws when no bone has that name, which fails the test at once.
    /// </summary>
    static Transform Named(Transform[] bones, string name) => bones.First(t => t.name == name);

    /// <summary>
    /// Directions need only agree within one degree; lengths are not compared.
    /// </summary>
    static void Along(Vector3 want, Vector3 got) => Assert.True(Vector3.Angle(want, got) < 1f, $"{got} is not along {want}");

    static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 1e-3f, $"{got} != {want}");

    static Vector3 Forward(Renderer r)
    {
        var b = new MaterialPropertyBlock();
        r.GetPropertyBlock(b);
        // The vector is read from the renderer's property block rather than its material, and w is
        // dropped.
        Vector4 f = b.GetVector(Shader.PropertyToID("_GflFaceForward"));
        return new Vector3(f.x, f.y, f.z);
    }

    static void Lit(Renderer r, float inside, float ship)
    {
        var b = new MaterialPropertyBlock();
        r.GetPropertyBlock(b);
        // Both flags are checked together as a pair of floats, 1 for set and 0 for clear.
        Assert.Equal((inside, ship), (b.GetFloat(Shader.PropertyToID("_GflInsideFacility")), b.GetFloat(Shader.PropertyToID("_GflInShip"))));
    }

    [Fact]
    public void OwnerStateReachesTheHostWhichKeepsAndRelaysItAndRefusesNonOwners()
    {
        using var game = new Fixture();
        NetworkManager c1 = game.Join(), c2 = SecondClient(game);
        var at1 = Capture(c1);
        var at2 = Capture(c2);
        // The host's own player publishes to every client.
        game.Wear(0, "Shiori Novella");
        Until(game, () => at1.Any(m => m.p == 0) && at2.Any(m => m.p == 0));
        // The host holds its own player's expression, and each copy relayed for player 0 carries
        // character byte 0 and that same expression.
        Assert.True(AdventExpressionNetwork.TryState(0, "ShioriNovella", out AdventExpression own));
        Assert.All(at1.Concat(at2).Where(m => m.p == 0), m => Assert.Equal((0, (byte)own), (m.c, m.e)));
        // Client 1 owns player 1: the host keeps its state and relays it to client 2 only.
        Fixture.Send(c1, 0, 1, 3, (byte)AdventExpression.Happy, 12);
        Until(game, () => at2.Any(m => m.p == 1));
        Assert.Equal((1ul, (byte)3, (byte)AdventExpression.Happy, (byte)12), at2.Single(m => m.p == 1));
        Assert.True(AdventExpressionNetwork.TryState(1, "FuwawaAbyssgard", out AdventExpression kept));
        Assert.Equal(AdventExpression.Happy, kept);
        Assert.False(AdventExpressionNetwork.JacketShown(1, "FuwawaAbyssgard"));
        Assert.False(AdventExpressionNetwork.ClawsShown(1, "FuwawaAbyssgard"));
        // Client 2 speaks for player 1, which it doesn't own, then for its own player 2.
        PlayerControllerB p2 = PlayerControllerB.Create("Player2", 2);
        // Player 2 is added to the round so client 2's own player exists on the host.
        game.Round.allPlayerScripts = game.Players.Append(p2).ToArray();
        Fixture.Send(c2, 0, 1, 4, (byte)AdventExpression.Crying, 0);
        Fixture.Send(c2, 0, 2, 1, (byte)AdventExpression.Curious, 0);
        Until(game, () => at1.Any(m => m.p == 2));
        // Client 2's claim on player 1 is dropped: nothing for player 1 reaches client 1, and the
        // character stays the one client 1 set.
        Assert.DoesNotContain(at1, m => m.p == 1);
        Assert.Equal("FuwawaAbyssgard", AdventExpressionNetwork.CharacterOf(1));
        Assert.True(AdventExpressionNetwork.TryState(2, "KosekiBijou", out AdventExpression other));
        Assert.Equal(AdventExpression.Curious, other);
    }

    [Fact]
    public void NetworkIgnoresShortMessagesBadCharactersAndExpressionsAndWithdraws()
    {
        using var game = new Fixture();
        NetworkManager c1 = game.Join(), c2 = SecondClient(game);
        var at2 = Capture(c2);
        using (var w = new FastBufferWriter(10, Unity.Collections.Allocator.Temp))
        {
            // Ten bytes: the player id and two bytes with no flags byte, one byte short of the
            // 11-byte message.
            w.WriteValueSafe(1ul); w.WriteValueSafe((byte)1); w.WriteValueSafe((byte)3);
            c1.CustomMessagingManager.SendNamedMessage(Channel, 0, w, NetworkDelivery.ReliableSequenced);
        }
        // Character 5 and expression 22 are refused. Expression 21 is the only message that goes
        // through, so client 2 sees exactly one relay.
        Fixture.Send(c1, 0, 1, 5, 3, 0);
        Fixture.Send(c1, 0, 1, 1, 22, 0);
        Fixture.Send(c1, 0, 1, 1, 21, 0);
        Until(game, () => at2.Count > 0);
        Assert.Equal(new[] { (1ul, (byte)1, (byte)21, (byte)0) }, at2);
        Assert.True(AdventExpressionNetwork.TryState(1, "KosekiBijou", out AdventExpression e));
        Assert.Equal(AdventExpression.ShipCelebrate, e);
        // Character 255 withdraws player 1: the message is still relayed, and the host forgets
        // both the state and the character.
        Fixture.Send(c1, 0, 1, 255, 0, 0);
        Until(game, () => at2.Count > 1);
        Assert.Equal((1ul, (byte)255, (byte)0, (byte)0), at2[1]);
        Assert.False(AdventExpressionNetwork.TryState(1, "KosekiBijou", out _));
        Assert.Null(AdventExpressionNetwork.CharacterOf(1));
    }

    [Fact]
    public void ViewModelKeepsOnlyArmTrianglesAndFollowsTheFirstPersonArms()
    {
        using var game = new Fixture();
        AdventBody body = game.Wear(0, "Shiori Novella");
        game.Frames(2);
        GameObject source = Plugin.Models["ShioriNovella"];
        Animator sa = source.GetComponent<Animator>();
        // Every transform under either shoulder counts as arm.
        var arms = new[] { HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder }
            .SelectMany(b => sa.GetBoneTransform(b).GetComponentsInChildren<Transform>(true)).Select(t => t.name).ToHashSet();
        SkinnedMeshRenderer sr = source.GetComponentInChildren<SkinnedMeshRenderer>(true);
        int[] st = sr.sharedMesh.GetTriangles(0);
        BoneWeight[] sw = sr.sharedMesh.boneWeights;
        // A source triangle counts as arm when all three of its vertices have their first bone
        // slot on an arm transform.
        int armTriangles = Enumerable.Range(0, st.Length / 3).Count(i => Enumerable.Range(0, 3).All(k => arms.Contains(sr.bones[sw[st[i * 3 + k]].boneIndex0].name)));
        // Requiring at least one arm triangle and one non-arm triangle keeps the count check below
        // from passing trivially.
        Assert.InRange(armTriangles, 1, st.Length / 3 - 1);
        GameObject view = Fixture.ViewModel(body);
        SkinnedMeshRenderer vr = view.GetComponentInChildren<SkinnedMeshRenderer>();
        // The view mesh holds exactly the arm triangles, and its vertices bind only to arm bones.
        Assert.Equal(armTriangles * 3, vr.sharedMesh.GetTriangles(0).Length);
        Assert.Equal(arms, vr.sharedMesh.boneWeights.Select(w => vr.bones[w.boneIndex0].name).ToHashSet());
        // Posed on the player's first-person arm rig.
        Animator va = view.GetComponent<Animator>();
        Transform[] pa = game.Players[0].thisPlayerModelArms.bones;
        // The shoulders' midpoint must match the player's arm rig within 1 mm, and each forearm
        // must point along the rig's forearm.
        Near((Named(pa, "arm.L_upper").position + Named(pa, "arm.R_upper").position) * .5f,
            (va.GetBoneTransform(HumanBodyBones.LeftUpperArm).position + va.GetBoneTransform(HumanBodyBones.RightUpperArm).position) * .5f);
        foreach (var (lower, hand, s) in new[] { (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, "L"), (HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, "R") })
            Along(Named(pa, "hand." + s).position - Named(pa, "arm." + s + "_lower").position,
                va.GetBoneTransform(hand).position - va.GetBoneTransform(lower).position);
    }

    [Fact]
    public void FirstPersonCutIgnoresZeroWeightSlotsDropsArmlessMeshesAndRefusesUnreadableOnes()
    {
        using var game = new Fixture(false);
        // Builds a three-bone chain Spine, Arm, Hand with the humanoid left upper arm mapped to
        // Arm, so Arm and Hand count as arm bones.
        GameObject Rig(out Transform spine, out Transform arm, out Transform hand)
        {
            var root = new GameObject("Rig");
            spine = Part("Spine", root.transform); arm = Part("Arm", spine); hand = Part("Hand", arm);
            root.AddComponent<Animator>().SetBoneTransform(HumanBodyBones.LeftUpperArm, arm);
            return root;
        }
        SkinnedMeshRenderer Skin(GameObject root, Transform[] bones, BoneWeight[] w, int[] tris)
        {
            var r = Part("Skin", root.transform).gameObject.AddComponent<SkinnedMeshRenderer>();
            // Vertex positions and bind poses stay zero; only weights and triangles matter to the
            // cut.
            var m = new Mesh { name = "M", vertices = new Vector3[w.Length], boneWeights = w, bindposes = new Matrix4x4[bones.Length] };
            m.SetTriangles(tris, 0);
            r.sharedMesh = m; r.bones = bones; r.sharedMaterials = new[] { new Material(Shader.Find("S")) };
            return r;
        }
        GameObject model = Rig(out Transform spine, out Transform arm, out Transform hand);
        var bones = new[] { spine, arm, hand };
        // Zero-weight slots pass whatever index they hold (even 99) and point at slot 0; 0.3 on the spine fails.
        SkinnedMeshRenderer cut = Skin(model, bones, new[] {
            new BoneWeight { boneIndex0 = 1, weight0 = 1, boneIndex2 = 99 }, new BoneWeight { boneIndex0 = 2, weight0 = 1 },
            new BoneWeight { boneIndex0 = 1, weight0 = .5f, boneIndex1 = 2, weight1 = .5f }, new BoneWeight { boneIndex0 = 2, weight0 = .7f, weight1 = .3f } },
            new[] { 0, 1, 2, 1, 2, 3 });
        // Every vertex of this mesh is fully weighted to Spine, so it has no arm triangle.
        SkinnedMeshRenderer torso = Skin(model, bones, Enumerable.Repeat(new BoneWeight { weight0 = 1 }, 3).ToArray(), new[] { 0, 1, 2 });
        Assert.Same(model, AdventFirstPersonMesh.Convert(model));
        // Triangle 0,1,2 stays and 1,2,3 goes because of vertex 3. Spine is then dropped from the
        // bone list, so Arm becomes index 0 and Hand index 1.
        Assert.Equal(new[] { 0, 1, 2 }, cut.sharedMesh.GetTriangles(0));
        Assert.Equal(new[] { arm, hand }, cut.bones);
        BoneWeight first = cut.sharedMesh.boneWeights[0];
        // Vertex 0 had Arm in slot 0 at weight 1 plus zero-weight slots; after remapping, all
        // three indices read 0.
        Assert.Equal((0, 0, 0, 1f), (first.boneIndex0, first.boneIndex1, first.boneIndex2, first.weight0));
        Assert.Single(cut.sharedMaterials);
        Assert.True(cut.enabled);
        // The armless mesh is disabled at once and destroyed by the next frame, after which the
        // destroyed object compares as false.
        Assert.False(torso.enabled);
        game.Frames(1);
        Assert.False(torso);
        GameObject locked = Rig(out spine, out arm, out hand);
        // UploadMeshData(true) frees the mesh's CPU copy, making it unreadable, so Convert has to
        // refuse it.
        Skin(locked, new[] { spine, arm, hand }, new[] { new BoneWeight { boneIndex0 = 1, weight0 = 1 } }, new int[0]).sharedMesh.UploadMeshData(true);
        Assert.Contains("not readable", Assert.Throws<InvalidOperationException>(() => AdventFirstPersonMesh.Convert(locked)).Message);
    }

    [Fact]
    public void AfterEachAvatarUpdateFeetAndHandsAlignAndHeadTrackingSteps()
    {
        using var game = new Fixture();
        GameObject asset = Plugin.Models["ShioriNovella"];
        Animator aa = asset.GetComponent<Animator>();
        foreach (var (s, foot) in new[] { ("L", HumanBodyBones.LeftFoot), ("R", HumanBodyBones.RightFoot) })
        {
            // A sole marker sits 8 cm below each foot bone of the asset, with a reference marker 5
            // cm below the asset root.
            Part("AdventSole." + s, aa.GetBoneTransform(foot), new Vector3(0, -.08f, 0));
            Part("EmployeeSoleReference." + s, asset.transform, new Vector3(0, -.05f, 0));
        }
        // An enemy ahead and to the side gives head tracking an attention target.
        new GameObject("Enemy").AddComponent<EnemyAI>().transform.position = new Vector3(1.5f, 1.5f, 3f);
        AdventBody body = game.Wear(0, "Shiori Novella");
        GameObject model = Fixture.Model(body);
        // Only the avatar update steps the tracking while its own LateUpdate is off.
        var tracking = model.GetComponent<AdventHeadTracking>();
        tracking.enabled = false;
        Animator ma = model.GetComponent<Animator>();
        Transform[] pb = game.Players[0].thisPlayerModel.bones;
        // Ground height for the left sole: the point 5 cm below the player's own left foot bone.
        float ground = Named(pb, "foot.L").TransformPoint(new Vector3(0, -.05f, 0)).y;
        Transform soleL = model.GetComponentsInChildren<Transform>(true).First(t => t.name == "AdventSole.L");
        // Two rounds show that the alignment is applied again on every frame, not only once.
        for (int round = 0; round < 2; round++)
        {
            // Knock the pose out between updates: each update aligns it again.
            ma.GetBoneTransform(HumanBodyBones.Hips).position += Vector3.up * .2f;
            ma.GetBoneTransform(HumanBodyBones.LeftUpperArm).rotation = Quaternion.Euler(0, 0, 40);
            game.Frames(1);
            Assert.NotNull(model.GetComponent<AdventFootAlignment>());
            Assert.NotNull(model.GetComponent<AdventHandAlignment>());
            Assert.Equal(ground, soleL.position.y, 3);
            foreach (var (lower, hand, s) in new[] { (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, "L"), (HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, "R") })
                Along(Named(pb, "hand." + s).position - Named(pb, "arm." + s + "_lower").position,
                    ma.GetBoneTransform(hand).position - ma.GetBoneTransform(lower).position);
        }
        Assert.True(tracking.HasAttentionTarget);
        // Yaw past 1 degree with a nonzero correction shows the tracking was stepped even though
        // its own LateUpdate was disabled.
        Assert.True(tracking.CurrentYaw > 1f && tracking.LastCorrectionAngle > 0f);
    }

    [Fact]
    public void LightingFollowsTheLivingBodyAndTheCarriedCorpse()
    {
        using var game = new Fixture();
        PlayerControllerB p = game.Players[0], carrier = game.Players[1];
        AdventBody body = game.Wear(0, "Shiori Novella");
        SkinnedMeshRenderer r = Fixture.Model(body).GetComponentInChildren<SkinnedMeshRenderer>(), v = Fixture.ViewModel(body).GetComponentInChildren<SkinnedMeshRenderer>();
        // Inside the facility, the body and view model get inside 1 and ship 0; in the ship room
        // they get the reverse.
        p.isInsideFactory = true;
        game.Frames(1);
        Lit(r, 1, 0); Lit(v, 1, 0);
        p.isInsideFactory = false; p.isInHangarShipRoom = true;
        game.Frames(1);
        Lit(r, 0, 1); Lit(v, 0, 1);
        p.isInHangarShipRoom = false;
        // After death the corpse renderer's flags follow its carrier: inside while carried in the
        // facility, then ship once the carrier, now in the ship room, drops it.
        p.KillPlayer();
        game.Frames(2);
        SkinnedMeshRenderer corpse = p.deadBody.GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.NotNull(corpse);
        carrier.isInsideFactory = true;
        carrier.GrabObject(p.deadBody.grabBodyObject);
        game.Frames(1);
        Lit(corpse, 1, 0);
        carrier.isInsideFactory = false; carrier.isInHangarShipRoom = true;
        carrier.DiscardHeldObject();
        game.Frames(1);
        Lit(corpse, 0, 1);
    }

    [Fact]
    public void InkOutlinesFollowTheirBody()
    {
        using var game = new Fixture();
        GameObject asset = Plugin.Models["ShioriNovella"];
        SkinnedMeshRenderer ar = asset.GetComponentInChildren<SkinnedMeshRenderer>(true);
        // A blend shape on the asset mesh lets the test check that blend weights are copied.
        ar.sharedMesh.AddBlendShapeFrame("blush", 100, null, null, null);
        // A renderer named with the ink prefix under the body renderer becomes the outline that
        // AdventInkOutline pairs with Body.
        Part(AdventInkOutline.Prefix + "Body", ar.transform).gameObject.AddComponent<SkinnedMeshRenderer>();
        asset.AddComponent<AdventInkOutline>();
        GameObject model = Fixture.Model(game.Wear(0, "Shiori Novella"));
        var rs = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        SkinnedMeshRenderer s = rs.Single(r => r.name == "Body"), ink = rs.Single(AdventInkOutline.IsInk);
        // The outline shares its body's mesh object rather than a copy.
        Assert.Same(s.sharedMesh, ink.sharedMesh);
        Assert.True(ink.enabled);
        s.SetBlendShapeWeight(0, 40);
        s.gameObject.layer = 3;
        s.localBounds = new Bounds(Vector3.one, Vector3.one);
        // One frame copies blend weight, layer and local bounds from the body to the outline.
        game.Frames(1);
        Assert.Equal(40, ink.GetBlendShapeWeight(0));
        Assert.Equal(3, ink.gameObject.layer);
        Assert.Equal(s.localBounds, ink.localBounds);
        var swapped = new Mesh { name = "Variant" };
        s.sharedMesh = swapped;
        s.enabled = false;
        // A mesh swap and the body's disabled state also reach the outline within the next frame.
        game.Frames(1);
        Assert.Same(swapped, ink.sharedMesh);
        Assert.False(ink.enabled);
    }

    [Fact]
    public void ToonFrameWritesTheFaceForward()
    {
        using var game = new Fixture();
        GameObject asset = Plugin.Models["ShioriNovella"];
        // Tilting the gaze frame 20 degrees about x points it down, so its forward is about (0,
        // -0.342, 0.940); that is why y must be below -0.3.
        Part("AdventGazeFrame", asset.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head)).localRotation = Quaternion.Euler(20, 0, 0);
        GameObject model = Fixture.Model(game.Wear(0, "Shiori Novella"));
        Transform gaze = model.GetComponentsInChildren<Transform>(true).Single(t => t.name == "AdventGazeFrame");
        SkinnedMeshRenderer r = model.GetComponentInChildren<SkinnedMeshRenderer>();
        Near(gaze.forward, Forward(r));
        Assert.True(gaze.forward.y < -.3f);
        // Turning the player 90 degrees about y turns the gaze with it, so forward x becomes about
        // 0.940, and the written vector must follow within one frame.
        game.Players[0].transform.rotation = Quaternion.Euler(0, 90, 0);
        game.Frames(1);
        Near(gaze.forward, Forward(r));
        Assert.True(Forward(r).x > .9f);
    }
}
