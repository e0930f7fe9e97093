/*
 * Sets up the host side of a game session for the tests. It resets the engine state and points the
 * plug-in's config and cache at a new temporary folder. It then starts a host network manager,
 * adds the plug-in and steps frames until five models are loaded, and builds a round with a
 * default suit and two players. Tests drive time with Frames, add a peer with Join, push
 * expression messages with Send and switch suits with Wear. Parallel test runs are off because
 * engine, network and plug-in state is held in statics that every fixture shares.
 */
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
    /// <summary>
    /// Each fixture gets its own folder, so config and cache files from one test never reach the
    /// next; Dispose deletes it.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "adventsuit-test-" + Guid.NewGuid().ToString("N"));
    public readonly NetworkManager Net;
    public readonly Plugin Plugin;
    public readonly StartOfRound Round;
    public readonly PlayerControllerB[] Players;

    public Fixture(bool startRound = true)
    {
        EngineHost.Reset();
        // The network polls its manager by unscaled time, which starts again at 0 here.
        typeof(AdventExpressionNetwork).GetField("nextCheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
        Paths.ConfigPath = Path.Combine(Folder, "config");
        Paths.CachePath = Path.Combine(Folder, "cache");
        Directory.CreateDirectory(Paths.ConfigPath);
        Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Net.Port = 0;
        Net.StartHost();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // Models load over several frames, so this steps up to 100 frames and stops as soon as
        // five are registered; a slow load then fails a later assertion instead of hanging.
        for (int i = 0; i < 100 && Plugin.Models.Count < 5; i++) Frames(1);
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Default", alreadyUnlocked = true, suitMaterial = new Material(Shader.Find("Suit")) { name = "Default" } });
        Players = new[] { PlayerControllerB.Create("Player0", 0), PlayerControllerB.Create("Player1", 1) };
        Round.allPlayerScripts = Players;
        // Passing false lets a test change the unlockables list before the round's Start runs.
        if (startRound) Round.Start();
    }

    public void Frames(int count, float delta = 1f / 60f)
    {
        // Once a client has joined, each frame first waits 5 ms of real time so traffic between
        // the peers in this process can arrive.
        for (int i = 0; i < count; i++) { if (client != null) System.Threading.Thread.Sleep(5); EngineHost.RunFrame(delta); }
    }

    NetworkManager client;

    /// <summary>A second peer in this process, joined as client 1; the host stays the Singleton.</summary>
    public NetworkManager Join()
    {
        client = new GameObject("Client").AddComponent<NetworkManager>();
        client.Port = Net.Port;
        client.StartClient();
        NetworkManager.Singleton = Net;
        Frames(3);
        return client;
    }

    /// <summary>An expression message as a peer sends it: player id, character, expression, flags.</summary>
    public static void Send(NetworkManager from, ulong to, ulong player, byte character, byte expression, byte flags)
    {
        // A capacity of 11 is exactly the payload: an 8-byte player id plus three single bytes.
        using var w = new FastBufferWriter(11, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(player); w.WriteValueSafe(character); w.WriteValueSafe(expression); w.WriteValueSafe(flags);
        from.CustomMessagingManager.SendNamedMessage("GarneNex.Advent.Expressions1", to, w, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>Player p puts on the suit of that name and the replacement is built.</summary>
    public AdventBody Wear(int p, string suit)
    {
        // FindIndex gives -1 for an unknown suit name; the two frames let the body replacement be
        // built before it is read.
        Players[p].currentSuitID = Round.unlockablesList.unlockables.FindIndex(s => s.unlockableName == suit);
        Frames(2);
        return Players[p].GetComponent<AdventBody>();
    }

    /// <summary>
    /// Both readers reach members of the body by name through AdventRuntimeMembers; the view model
    /// sits one object deeper, inside the viewModelAvatar member.
    /// </summary>
    public static GameObject Model(AdventBody body) => (GameObject)AdventRuntimeMembers.Read(body, "replacementModel");
    public static GameObject ViewModel(AdventBody body) => (GameObject)AdventRuntimeMembers.Read(AdventRuntimeMembers.Read(body, "viewModelAvatar"), "replacementViewModel");

    public void Dispose()
    {
        UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
        client?.Shutdown();
        Net.Shutdown();
        EngineHost.Reset();
        // A failed delete leaves the temporary folder behind instead of failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
