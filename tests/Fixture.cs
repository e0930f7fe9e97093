using System;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdventSuit.Tests;

/// <summary>The host's part, as the example plays it: the plug-in loaded, a round with two players, frames.</summary>
sealed class Fixture : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "adventsuit-test-" + Guid.NewGuid().ToString("N"));
    public readonly NetworkManager Net;
    public readonly Plugin Plugin;
    public readonly StartOfRound Round;
    public readonly PlayerControllerB[] Players;

    public Fixture(bool startRound = true)
    {
        EngineHost.Reset();
        Paths.ConfigPath = Path.Combine(Folder, "config");
        Paths.CachePath = Path.Combine(Folder, "cache");
        Directory.CreateDirectory(Paths.ConfigPath);
        Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Net.Port = 0;
        Net.StartHost();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        for (int i = 0; i < 100 && Plugin.Models.Count < 5; i++) Frames(1);
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Default", alreadyUnlocked = true, suitMaterial = new Material(Shader.Find("Suit")) { name = "Default" } });
        Players = new[] { PlayerControllerB.Create("Player0", 0), PlayerControllerB.Create("Player1", 1) };
        Round.allPlayerScripts = Players;
        if (startRound) Round.Start();
    }

    public void Frames(int count, float delta = 1f / 60f)
    {
        for (int i = 0; i < count; i++) EngineHost.RunFrame(delta);
    }

    /// <summary>Player p puts on the suit of that name and the replacement is built.</summary>
    public AdventBody Wear(int p, string suit)
    {
        Players[p].currentSuitID = Round.unlockablesList.unlockables.FindIndex(s => s.unlockableName == suit);
        Frames(2);
        return Players[p].GetComponent<AdventBody>();
    }

    public static GameObject Model(AdventBody body) => (GameObject)AdventRuntimeMembers.Read(body, "replacementModel");
    public static GameObject ViewModel(AdventBody body) => (GameObject)AdventRuntimeMembers.Read(AdventRuntimeMembers.Read(body, "viewModelAvatar"), "replacementViewModel");

    public void Dispose()
    {
        UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
        Net.Shutdown();
        EngineHost.Reset();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
