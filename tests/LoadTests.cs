/*
 * Checks loading and unloading of the plug-in. The models arrive after the bundle cache falls
 * back, and round start adds five tinted suits exactly once. Wearing a suit builds the model,
 * shadow and first-person view model, and destroying the plug-in removes its Harmony patches and
 * empties its static caches. Further tests cover the suit list's error paths, the bundle cache's
 * hit, fallback and missing-source outcomes in a temporary folder, and how AdventRuntimeMembers
 * resolves fields, properties and missing members by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace AdventSuit.Tests;

public class LoadTests
{
    [Fact]
    public void LoadRegistersFiveSuitsAfterTheCacheFallsBack()
    {
        var warnings = new List<string>();
        // Only warning-level messages are kept; the handler is removed in finally so it cannot
        // outlive this test.
        void Log(string level, string source, string text) { if (level == "Warning") warnings.Add(text); }
        ManualLogSource.Logged += Log;
        try
        {
            using var game = new Fixture();
            // Equal compares in order, so the models must be registered in the order of
            // Plugin.Ids.
            Assert.Equal(Plugin.Ids, Plugin.Models.Keys);
            // Loading here logs the checksum warning and still registers every model, showing that
            // the direct-load path completes.
            Assert.Contains("Embedded model checksum differs; loading directly.", warnings);
            var body = game.Wear(0, "Koseki Bijou");
            Assert.IsType<Bijou>(body);
            Assert.StartsWith("Advent_KosekiBijou", Fixture.Model(body).name);
        }
        finally { ManualLogSource.Logged -= Log; }
    }

    /// <summary>
    /// The expected solid colour of each added suit's texture, in the order the suits follow
    /// Default.
    /// </summary>
    static readonly Color32[] Tints = { new(91, 83, 100, 255), new(165, 144, 231, 255), new(61, 87, 159, 255), new(123, 200, 234, 255), new(244, 163, 181, 255) };

    [Fact]
    public void RoundStartAddsTheFiveTintedSuitsOnce()
    {
        using var game = new Fixture(false);
        var list = game.Round.unlockablesList.unlockables;
        // An extra entry with type 753 is added before Start; the name check below shows it is
        // gone afterwards, and the loop shows no added suit takes that type.
        list.Add(new UnlockableItem { unlockableName = "Spare", unlockableType = 753, suitMaterial = new Material(Shader.Find("Suit")) });
        game.Round.Start();
        Assert.Equal(new[] { "Default", "Shiori Novella", "Koseki Bijou", "Nerissa Ravencroft", "Fuwawa Abyssgard", "Mococo Abyssgard" }, list.Select(s => s.unlockableName));
        for (int i = 0; i < 5; i++)
        {
            var suit = list[i + 1];
            Assert.True(suit.alreadyUnlocked && suit.hasBeenUnlockedByPlayer);
            Assert.NotEqual(753, suit.unlockableType);
            Assert.NotSame(list[0].suitMaterial, suit.suitMaterial);
            // Every pixel of the suit's texture must equal its tint after conversion to Color.
            Assert.All(((Texture2D)suit.suitMaterial.mainTexture).GetPixels(), c => Assert.Equal((Color)Tints[i], c));
        }
        var before = list.ToArray();
        // A second Start must leave the list unchanged element by element, so the suits are added
        // only once per list.
        game.Round.Start();
        Assert.Equal(before, list);
        var body = game.Wear(1, "Mococo Abyssgard");
        Assert.IsType<Mococo>(body);
    }

    [Fact]
    public void WearingASuitBuildsModelShadowAndViewModel()
    {
        using var game = new Fixture();
        var player = game.Players[0];
        var body = game.Wear(0, "Shiori Novella");
        var model = Fixture.Model(body);
        Assert.Same(player, model.GetComponent<AdventHeadTracking>().Player);
        Assert.Same(player, model.GetComponent<AdventFace>().Player);
        Assert.NotNull(model.GetComponent<AdventToonFrame>());
        var face = model.GetComponent<AdventReactionFace>();
        Assert.Same(player, face.Player);
        Assert.Equal("ShioriNovella", face.Character);
        Assert.False(model.GetComponentInChildren<Animator>().enabled);
        var shadow = (GameObject)AccessTools.Field(typeof(ModelReplacement.BodyReplacementBase), "replacementModelShadow").GetValue(body);
        Assert.NotSame(model, shadow);
        // The shadow is a separate object whose pose is copied bone by bone and which only casts
        // shadows.
        Assert.True(shadow.GetComponent<AdventShadowPose>().CopiedBones > 0);
        Assert.All(shadow.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(ShadowCastingMode.ShadowsOnly, r.shadowCastingMode));
        var view = Fixture.ViewModel(body);
        var arms = view.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        Assert.NotEmpty(arms);
        // Every arm renderer uses a first-person cut, marked by the mesh name suffix, and casts no
        // shadow.
        Assert.All(arms, r => { Assert.EndsWith("_AdventFirstPerson", r.sharedMesh.name); Assert.Equal(ShadowCastingMode.Off, r.shadowCastingMode); });
        Assert.True(view.GetComponent<AdventViewModelPose>().Step());
    }

    const string Id = "GarneNex.hololive.English.Advent";
    /// <summary>
    /// Lists every method that has at least one patch owned by the plug-in's Harmony id.
    /// </summary>
    static List<System.Reflection.MethodBase> Patched() => Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Id)).ToList();

    [Fact]
    public void UnloadRemovesPatchesAndClearsState()
    {
        using var game = new Fixture();
        game.Wear(0, "Fuwawa Abyssgard");
        var patched = Patched();
        Assert.Contains(AccessTools.Method(typeof(StartOfRound), "Start"), patched);
        Assert.Contains(AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer"), patched);
        // Wearing a suit fills the first-person mesh cache and the reaction face's player table,
        // so the emptiness checks after unload have something to clear.
        Assert.True(AdventFirstPersonMesh.CachedMeshes > 0 && AdventReactionFace.Players.Count > 0);
        // Destroying the plug-in's object is the unload path; it must clear the patches, the
        // models and the static caches.
        UnityEngine.Object.DestroyImmediate(game.Plugin.gameObject);
        Assert.Empty(Patched());
        Assert.Empty(Plugin.Models);
        Assert.Equal(0, AdventFirstPersonMesh.CachedMeshes);
        Assert.Empty(AdventReactionFace.Players);
        Assert.Empty(AdventReactionFace.CorpseCharacters);
    }

    [Fact]
    public void SuitAvailabilityErrors()
    {
        Assert.Throws<ArgumentNullException>(() => AdventSuitAvailability.Ensure(null));
        var mat = new Material(Shader.Find("Suit"));
        // None of these entries is accepted as a template: a null slot, a locked suit, an unlocked
        // suit with no material, and one with the 753 type.
        var noTemplate = new List<UnlockableItem> { null, new() { unlockableName = "Locked", suitMaterial = mat }, new() { unlockableName = "Bare", alreadyUnlocked = true },
            new() { unlockableName = "Spare", alreadyUnlocked = true, unlockableType = 753, suitMaterial = mat } };
        Assert.Throws<InvalidOperationException>(() => AdventSuitAvailability.Ensure(noTemplate));
        // The failed call leaves the list as it was, still four entries.
        Assert.Equal(4, noTemplate.Count);
        using var game = new Fixture(false);
        var error = Console.Error;
        var captured = new StringWriter();
        Console.SetError(captured);
        // Start is called with a null list. The error is caught and written to the error console,
        // and Instance is still set, so the rest of Start still runs.
        try { game.Round.unlockablesList.unlockables = null; game.Round.Start(); }
        finally { Console.SetError(error); }
        Assert.Same(game.Round, StartOfRound.Instance);
        Assert.Contains("Could not add suits to the game list: System.ArgumentNullException", captured.ToString());
    }

    static AdventBundleCache RunCache(Stream source, string folder)
    {
        var cache = new AdventBundleCache();
        // Load is a coroutine; draining its enumerator runs it to completion synchronously.
        for (var e = cache.Load(source, folder); e.MoveNext();) { }
        return cache;
    }

    [Fact]
    public void BundleCacheHitMismatchAndMissingSource()
    {
        string folder = Path.Combine(Path.GetTempPath(), "adventsuit-cache-" + Guid.NewGuid().ToString("N"));
        try
        {
            var text = Encoding.UTF8.GetBytes("Advent_ShioriNovella\n");
            Directory.CreateDirectory(folder);
            // A file named after the expected checksum counts as a cache hit whatever the source
            // stream holds; here the source names a different asset.
            string cached = Path.Combine(folder, AdventBundleCache.PackedSHA256 + ".bundle");
            File.WriteAllBytes(cached, text);
            var hit = RunCache(new MemoryStream(Encoding.UTF8.GetBytes("Advent_Other\n")), folder);
            Assert.True(hit.CacheHit);
            Assert.False(hit.Rebuilt || hit.UsedFallback);
            Assert.Null(hit.Warning);
            Assert.NotNull(hit.Bundle.LoadAssetAsync<GameObject>("Advent_ShioriNovella").asset);
            File.Delete(cached);
            // With no cached file, this source fails the checksum, so the bundle is loaded
            // directly from it and nothing is written to the folder.
            var miss = RunCache(new MemoryStream(text), folder);
            Assert.True(miss.UsedFallback);
            Assert.False(miss.CacheHit || miss.Rebuilt);
            Assert.Equal("Embedded model checksum differs; loading directly.", miss.Warning);
            Assert.NotNull(miss.Bundle.LoadAssetAsync<GameObject>("Advent_ShioriNovella").asset);
            Assert.Empty(Directory.GetFiles(folder));
            // A null source yields a warning and no bundle.
            var none = RunCache(null, folder);
            Assert.Equal("Missing embedded models.", none.Warning);
            Assert.Null(none.Bundle);
            Assert.False(none.CacheHit || none.UsedFallback);
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Types for the lookup tests: a public field beside a private property, and a derived class
    /// whose new properties hide base fields of the same names.
    /// </summary>
    class Plain { public object Field = "field"; object Hidden => "property"; public int Count = 3; }
    class Base { public object Value; public int Number = 1; }
    class Both : Base { public new object Value => "property"; public new int Number => 2; }

    [Fact]
    public void RuntimeMembersReadFieldsPropertiesAndMissingMembers()
    {
        var plain = new Plain();
        Assert.Equal("field", AdventRuntimeMembers.Read(plain, "Field"));
        Assert.Equal("property", AdventRuntimeMembers.Read(plain, "Hidden"));
        Assert.True(AdventRuntimeMembers.TryRead(plain, "Count", out int count) && count == 3);
        var both = new Both();
        // While the base field is null the hiding property answers; once the field holds a value,
        // the field wins.
        Assert.Equal("property", AdventRuntimeMembers.Read(both, "Value"));
        ((Base)both).Value = "field";
        Assert.Equal("field", AdventRuntimeMembers.Read(both, "Value"));
        // For the int member the base field's 1 is returned, not the property's 2.
        Assert.True(AdventRuntimeMembers.TryRead(both, "Number", out int number) && number == 1);
        Assert.Null(AdventRuntimeMembers.Read(plain, "Missing"));
        Assert.Null(AdventRuntimeMembers.Read(null, "Field"));
        Assert.False(AdventRuntimeMembers.TryRead(plain, "Missing", out object _));
        // A member of the wrong type fails and leaves the out value at its default, 0.
        Assert.False(AdventRuntimeMembers.TryRead(plain, "Field", out int wrong));
        Assert.Equal(0, wrong);
    }
}
