/*
 * Checks the owner's outfit toggles on keys F6 to F10, and the jacket and spring-motion logic
 * behind them. Tests add parts to the loaded model assets before a suit is worn: Skin builds a
 * skinned mesh with one quad per bone, and Press fakes a key and runs one frame. Toggles are
 * checked on the body, on the shadow copy or on the first-person view model, and the eye glow also
 * when it arrives in another peer's flags. Two tests call AdventJacketToggle.Apply and
 * AdventSecondaryMotion.Step directly on standalone objects, to pin down which vertices count as
 * jacket and when springs restart from rest.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace AdventSuit.Tests;

public class OutfitTests
{
    static Material M(string name) => new Material(Shader.Find("Toon")) { name = name };
    static Transform B(GameObject model, HumanBodyBones bone) => model.GetComponent<Animator>().GetBoneTransform(bone);
    static SkinnedMeshRenderer R(GameObject model, string name) => model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == name);
    static GameObject Shadow(AdventBody body) => (GameObject)AccessTools.Field(typeof(BodyReplacementBase), "replacementModelShadow").GetValue(body);
    /// <summary>
    /// Rotation away from the rest pose in degrees; spring bones rest at identity.
    /// </summary>
    static float Angle(Transform t) => Quaternion.Angle(Quaternion.identity, t.localRotation);

    static Transform Child(Transform parent, string name, Vector3 at)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        return t;
    }

    /// <summary>
    /// The key is registered first, then one frame runs so the toggle can see it.
    /// </summary>
    static void Press(Fixture game, Key key) { EngineHost.PressKey(key); game.Frames(1); }

    // A part as the art has it: a quad on each bone, weighted to it, in submesh sub[i] (0 when not given).
    static SkinnedMeshRenderer Skin(GameObject model, string name, Transform[] bones, Material[] materials, params int[] sub)
    {
        var r = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        r.transform.SetParent(model.transform, false);
        int n = bones.Length;
        var v = new Vector3[n * 4];
        var w = new BoneWeight[n * 4];
        var tris = materials.Select(_ => new List<int>()).ToArray();
        for (int i = 0; i < n; i++)
        {
            // Quad corners sit 2 cm apart around the bone; for example, k = 3 gives the offset
            // (0.02, 0.02, 0).
            for (int k = 0; k < 4; k++) { v[i * 4 + k] = bones[i].position + new Vector3(k % 2 * .02f, k / 2 * .02f, 0); w[i * 4 + k] = new BoneWeight { boneIndex0 = i, weight0 = 1 }; }
            // Each quad's two triangles go to submesh sub[i], offset by 4i; for i = 1 these are
            // indices 4, 6, 5, 5, 6, 7.
            tris[i < sub.Length ? sub[i] : 0].AddRange(new[] { 0, 2, 1, 1, 2, 3 }.Select(k => i * 4 + k));
        }
        // Each bind pose undoes its bone's position, so the quads stay where they were built while
        // the bones are at rest.
        var mesh = new Mesh { name = name, vertices = v, boneWeights = w, bindposes = bones.Select(b => Matrix4x4.TRS(-b.position, Quaternion.identity, Vector3.one)).ToArray(), subMeshCount = materials.Length };
        for (int s = 0; s < materials.Length; s++) mesh.SetTriangles(tris[s].ToArray(), s);
        r.sharedMesh = mesh;
        r.bones = bones;
        r.sharedMaterials = materials;
        return r;
    }

    /// <summary>
    /// Reads the glow strength from every material of the renderer.
    /// </summary>
    static float[] Glow(SkinnedMeshRenderer r) => r.sharedMaterials.Select(m => m.GetFloat("_GflYellowEyeGlow")).ToArray();

    [Fact]
    public void EyeGlowTogglesOnF8WithItsShadowAndComesFromTheNetworkForOthers()
    {
        using var game = new Fixture();
        var client = game.Join();
        GameObject asset = Plugin.Models["ShioriNovella"];
        // The eye part carries three materials; the second shows that a name with an " (Instance)"
        // suffix is still matched.
        Material[] plain = Skin(asset, "Eyes", new[] { B(asset, HumanBodyBones.Head) },
            new[] { M("ShioriNovella_Material_05"), M("ShioriNovella_Material_06 (Instance)"), M("ShioriNovella_Material_02") }).sharedMaterials;
        AdventBody own = game.Wear(0, "Shiori Novella"), other = game.Wear(1, "Shiori Novella");
        SkinnedMeshRenderer eyes = R(Fixture.Model(own), "Eyes"), shadow = R(Shadow(own), "Eyes"), remote = R(Fixture.Model(other), "Eyes");
        Assert.Equal(plain, eyes.sharedMaterials);
        // F8 replaces the first two materials with glowing copies at 2.6; the second copy is
        // renamed and set to unlit emission, and the third stays the same object.
        Press(game, Key.F8);
        foreach (var r in new[] { eyes, shadow })
        {
            Assert.Equal(new[] { 2.6f, 2.6f, 0f }, Glow(r));
            Assert.Equal(1f, r.sharedMaterials[1].GetFloat("_GflEmissionUnlit"));
            Assert.Equal("ShioriNovella_Material_06 (Instance) - Amber iris glow", r.sharedMaterials[1].name);
            Assert.Same(plain[2], r.sharedMaterials[2]);
        }
        // The owner's key turns only its own glow on.
        Assert.Equal(plain, remote.sharedMaterials);
        // A second press restores the original material objects on both the body and the shadow.
        Press(game, Key.F8);
        Assert.Equal(plain, eyes.sharedMaterials);
        Assert.Equal(plain, shadow.sharedMaterials);
        // Flags 2 from the client for its player 1 turn on the glow of the host's copy of that
        // body within 200 frames, while the host's own body stays plain; flags 0 turn it off
        // again.
        Fixture.Send(client, 0, 1, 0, 0, 2);
        for (int i = 0; i < 200 && Glow(remote)[0] == 0; i++) game.Frames(1);
        Assert.Equal(new[] { 2.6f, 2.6f, 0f }, Glow(remote));
        Assert.Equal(plain, eyes.sharedMaterials);
        Fixture.Send(client, 0, 1, 0, 0, 0);
        for (int i = 0; i < 200 && Glow(remote)[0] != 0; i++) game.Frames(1);
        Assert.Equal(plain, remote.sharedMaterials);
    }

    [Fact]
    public void JacketHidesAndShowsOnF9OnBodyAndViewModel()
    {
        using var game = new Fixture();
        GameObject mococo = Plugin.Models["MococoAbyssgard"], fuwawa = Plugin.Models["FuwawaAbyssgard"];
        var clean = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        Material stock = M("MococoAbyssgard_Material_00");
        // The body part gets one stock material so the swap can be seen.
        R(mococo, "Body").sharedMaterials = new[] { stock };
        var mj = mococo.AddComponent<AdventJacketToggle>();
        mj.Character = "MococoAbyssgard";
        mj.CleanBodyTexture = clean;
        var fj = fuwawa.AddComponent<AdventJacketToggle>();
        fj.Character = "FuwawaAbyssgard";
        fj.JacketMaterials = new[] { "FuwawaAbyssgard_Material_04" };
        fj.DrawstringBones = new[] { "DEF-drawstring" };
        Transform chest = B(fuwawa, HumanBodyBones.Chest);
        // With submesh indices 1, 1, 0, 0, the two upper-arm quads go to submesh 1 with the jacket
        // material, and the chest and drawstring quads go to submesh 0.
        Mesh source = Skin(fuwawa, "Jacket", new[] { B(fuwawa, HumanBodyBones.LeftUpperArm), B(fuwawa, HumanBodyBones.RightUpperArm), chest, Child(chest, "DEF-drawstring", new Vector3(0, -.1f, .1f)) },
            new[] { M("FuwawaAbyssgard_Material_02"), M("FuwawaAbyssgard_Material_04") }, 1, 1, 0, 0).sharedMesh;
        source.AddBlendShapeFrame("jacket_off_fit", 100, null, null, null);
        Skin(fuwawa, "FuwawaJacketOffSleeves", new[] { B(fuwawa, HumanBodyBones.LeftLowerArm), B(fuwawa, HumanBodyBones.RightLowerArm) }, new[] { M("FuwawaAbyssgard_Material_05") });

        // Mococo: the clean body texture while the jacket is off.
        AdventBody body = game.Wear(0, "Mococo Abyssgard");
        GameObject model = Fixture.Model(body), view = Fixture.ViewModel(body);
        Assert.Same(stock, R(model, "Body").sharedMaterials[0]);
        Assert.Same(stock, R(view, "Body").sharedMaterials[0]);
        // F9 takes the jacket off: each Body renderer gets a new material whose base colour map is
        // the clean texture.
        Press(game, Key.F9);
        foreach (var g in new[] { model, view })
        {
            Material twin = R(g, "Body").sharedMaterials[0];
            Assert.NotSame(stock, twin);
            Assert.Same(clean, twin.GetTexture("_BaseColorMap"));
        }
        // Fuwawa, worn with the jacket still off: the jacket-off mesh and the sleeves.
        body = game.Wear(0, "Fuwawa Abyssgard");
        model = Fixture.Model(body);
        view = Fixture.ViewModel(body);
        SkinnedMeshRenderer jacket = R(model, "Jacket"), viewJacket = R(view, "Jacket");
        // The jacket stays off across the suit change, so the new body starts on the jacket-off
        // mesh. Submesh 0 keeps 6 of its 12 indices because the drawstring quad is cut, submesh 1
        // with the jacket material is emptied, and the fit blend shape is at 100.
        Assert.Equal("Jacket_JacketOff", jacket.sharedMesh.name);
        Assert.Equal((6, 0), (jacket.sharedMesh.GetTriangles(0).Length, jacket.sharedMesh.GetTriangles(1).Length));
        Assert.Equal(100f, jacket.GetBlendShapeWeight(0));
        // The view-model jacket starts with an empty first submesh; with the jacket on, it holds
        // 12 indices.
        Assert.Empty(viewJacket.sharedMesh.GetTriangles(0));
        Assert.True(R(model, "FuwawaJacketOffSleeves").enabled && R(view, "FuwawaJacketOffSleeves").enabled);
        // F9 puts the jacket back: the original mesh object returns, the fit shape drops to 0 and
        // the sleeves are hidden.
        Press(game, Key.F9);
        Assert.Same(source, jacket.sharedMesh);
        Assert.Equal(0f, jacket.GetBlendShapeWeight(0));
        Assert.Equal(12, viewJacket.sharedMesh.GetTriangles(0).Length);
        Assert.False(R(model, "FuwawaJacketOffSleeves").enabled || R(view, "FuwawaJacketOffSleeves").enabled);
    }

    [Fact]
    public void ClawsToggleOnF10OnBodyAndViewModel()
    {
        using var game = new Fixture();
        GameObject asset = Plugin.Models["FuwawaAbyssgard"];
        asset.AddComponent<AdventClawToggle>().Character = "FuwawaAbyssgard";
        Skin(asset, "AdventClaws", new[] { B(asset, HumanBodyBones.LeftHand), B(asset, HumanBodyBones.RightHand) }, new[] { M("FuwawaAbyssgard_Material_09") });
        AdventBody body = game.Wear(0, "Fuwawa Abyssgard");
        SkinnedMeshRenderer claws = R(Fixture.Model(body), "AdventClaws"), view = R(Fixture.ViewModel(body), "AdventClaws");
        Assert.True(claws.enabled && view.enabled);
        Press(game, Key.F10);
        Assert.False(claws.enabled || view.enabled);
        // Hidden claws stay hidden when something else turns them on.
        claws.enabled = true;
        // One frame is enough for the toggle to switch the claws off again.
        game.Frames(1);
        Assert.False(claws.enabled);
        Press(game, Key.F10);
        Assert.True(claws.enabled && view.enabled);
    }

    [Fact]
    public void BijouCrownTogglesOnF6AndOrnamentsOnF7WithTheShadow()
    {
        using var game = new Fixture();
        GameObject asset = Plugin.Models["KosekiBijou"];
        asset.AddComponent<AdventBijouAccessories>();
        Skin(asset, "AdventBijouCrown", new[] { B(asset, HumanBodyBones.Head) }, new[] { M("KosekiBijou_Crown") });
        Skin(asset, "AdventBijouOrnaments", new[] { B(asset, HumanBodyBones.Chest) }, new[] { M("KosekiBijou_Ornaments") });
        AdventBody body = game.Wear(0, "Koseki Bijou");
        GameObject model = Fixture.Model(body), shadow = Shadow(body);
        void Shown(bool crown, bool ornaments)
        {
            foreach (var g in new[] { model, shadow })
                Assert.Equal((crown, ornaments), (R(g, "AdventBijouCrown").enabled, R(g, "AdventBijouOrnaments").enabled));
        }
        // Crown and ornaments toggle independently, on the model and its shadow alike.
        Shown(true, true);
        Press(game, Key.F6);
        Shown(false, true);
        Press(game, Key.F7);
        Shown(false, false);
        Press(game, Key.F6);
        Shown(true, false);
    }

    [Fact]
    public void HiddenJacketPhysicsNodesRestWhileOthersSwing()
    {
        using var game = new Fixture();
        GameObject asset = Plugin.Models["ShioriNovella"];
        var jacket = asset.AddComponent<AdventJacketToggle>();
        jacket.Character = "ShioriNovella";
        // Only the hood is listed as a jacket physics bone; the skirt node is not.
        jacket.PhysicsBones = new[] { "DEF-hood" };
        asset.AddComponent<AdventSecondaryMotion>().nodes = new[]
        {
            new AdventSecondaryMotion.Node { bone = Child(B(asset, HumanBodyBones.Neck), "DEF-hood", new Vector3(0, 0, -.1f)), tip = new Vector3(0, -.2f, 0) },
            new AdventSecondaryMotion.Node { bone = Child(B(asset, HumanBodyBones.Hips), "DEF-skirt", Vector3.zero), tip = new Vector3(0, -.3f, 0) }
        };
        GameObject model = Fixture.Model(game.Wear(0, "Shiori Novella"));
        Transform hood = model.GetComponentsInChildren<Transform>().First(t => t.name == "DEF-hood"), skirt = model.GetComponentsInChildren<Transform>().First(t => t.name == "DEF-skirt");
        // Moves the player 5 cm per frame for eight frames to drive the springs.
        void Run() { for (int i = 0; i < 8; i++) { game.Players[0].transform.position += new Vector3(.05f, 0, 0); game.Frames(1); } }
        Press(game, Key.F9);
        Run();
        // With the jacket off, the hood stays at rest within 0.001 degrees while the skirt swings
        // past 1 degree.
        Assert.True(Angle(hood) < 1e-3f, $"hood {Angle(hood)}");
        Assert.True(Angle(skirt) > 1f, $"skirt {Angle(skirt)}");
        Press(game, Key.F9);
        Run();
        // With the jacket back on, the hood swings again.
        Assert.True(Angle(hood) > 1f, $"hood {Angle(hood)}");
    }

    [Fact]
    public void JacketVerticesAreThoseTheDrawstringsOwnMoreThanAQuarterOf()
    {
        var root = new GameObject("Jacketed");
        var toggle = root.AddComponent<AdventJacketToggle>();
        toggle.DrawstringBones = new[] { "DEF-drawstring" };
        toggle.JacketMaterials = new[] { "Hood" };
        var coat = new GameObject("Coat").AddComponent<SkinnedMeshRenderer>();
        coat.transform.SetParent(root.transform, false);
        // Drawstring shares: 0.3, 0.2 + 0.1 in the last two slots, 1, exactly 0.25, 0.
        var on = new Mesh { vertices = new Vector3[5], subMeshCount = 2, boneWeights = new[]
        {
            new BoneWeight { boneIndex0 = 1, weight0 = .3f, weight1 = .7f },
            new BoneWeight { weight0 = .7f, boneIndex2 = 1, weight2 = .2f, boneIndex3 = 1, weight3 = .1f },
            new BoneWeight { boneIndex0 = 1, weight0 = 1f },
            new BoneWeight { boneIndex0 = 1, weight0 = .25f, weight1 = .75f },
            new BoneWeight { weight0 = 1f }
        } };
        on.SetTriangles(new[] { 0, 1, 2, 0, 2, 3, 1, 2, 4 }, 0);
        on.SetTriangles(new[] { 3, 4, 0 }, 1);
        coat.sharedMesh = on;
        coat.bones = new[] { Child(root.transform, "spine", Vector3.zero), Child(root.transform, "DEF-drawstring", Vector3.up) };
        coat.sharedMaterials = new[] { M("Shirt"), M("Hood (Instance)") };
        // Shares above a quarter make vertices 0, 1 and 2 jacket vertices, while vertex 3 at
        // exactly 0.25 and vertex 4 are not. Only triangle 0,1,2 has three jacket vertices, so it
        // is cut from submesh 0. Submesh 1 is emptied because its material matches Hood despite
        // the suffix, which gives 2 removed triangles.
        toggle.Apply(false);
        Assert.Equal(2, coat.sharedMesh.subMeshCount);
        Assert.Equal(new[] { 0, 2, 3, 1, 2, 4 }, coat.sharedMesh.GetTriangles(0));
        Assert.Empty(coat.sharedMesh.GetTriangles(1));
        Assert.Equal(2, toggle.RemovedTriangles);
        // Apply(true) puts the original mesh object back.
        toggle.Apply(true);
        Assert.Same(on, coat.sharedMesh);
        UnityEngine.Object.DestroyImmediate(root);
    }

    [Fact]
    public void SecondaryMotionRestartsFromRestAfterAHitchOrAJump()
    {
        var root = new GameObject("Springs");
        var motion = root.AddComponent<AdventSecondaryMotion>();
        // Stepping runs even with nothing rendering the object.
        motion.ForceVisible = true;
        Transform tail = Child(root.transform, "tail", Vector3.up);
        motion.nodes = new[] { new AdventSecondaryMotion.Node { bone = tail, tip = new Vector3(0, -.3f, 0) } };
        int frame = 0;
        // Six steps of 10 cm each set the tail swinging before each case; the frame number keeps
        // rising across calls.
        void Swing() { for (int i = 0; i < 6; i++) { root.transform.position += new Vector3(.1f, 0, 0); motion.Step(1f / 60f, ++frame); } Assert.True(Angle(tail) > 1f); }
        void After(float move, float delta, bool rests)
        {
            Swing();
            root.transform.position += new Vector3(move, 0, 0);
            motion.Step(delta, ++frame);
            Assert.True(rests ? Angle(tail) < .01f : Angle(tail) > 1f, $"{move} {delta}: {Angle(tail)}");
        }
        // These cases bracket the limits: a 0.25 s step restarts from rest and a 0.2 s step
        // doesn't; a 3 m jump in one step restarts and a 1.5 m jump doesn't.
        After(0, .25f, true);
        After(0, .2f, false);
        After(3f, 1f / 60f, true);
        After(1.5f, 1f / 60f, false);
        UnityEngine.Object.DestroyImmediate(root);
    }
}
