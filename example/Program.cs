// The host's part: loads the plug-in as BepInEx does, makes a round with two players, and runs host actions read
// from stdin, one a line. Usage: PORT [FOLDER] hosts on 127.0.0.1:PORT; --join PORT [FOLDER] joins a running host.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using AdventSuit;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

// The two accepted forms: "7777 dir" gives join false, at 0, port 7777; "--join 7777 dir" gives
// join true, at 1. In both, the folder is the argument after the port.
bool join = args.Length > 0 && args[0] == "--join";
int at = join ? 1 : 0;
// Exits with 1 when the port is absent or not an integer. For example, "--join" alone has
// args.Length 1, which is at most at (1).
if (args.Length <= at || !int.TryParse(args[at], out int port)) { Console.Error.WriteLine("usage: PORT [FOLDER] | --join PORT [FOLDER]"); return 1; }
// Host and joiner default to different folders, so two copies started from one directory keep
// separate config and cache paths. A relative folder is resolved against the current directory.
string folder = Path.GetFullPath(args.Length > at + 1 ? args[at + 1] : join ? "advent-join" : "advent-host");
// Paths must be set before the plug-in is added below, because BaseUnityPlugin builds its config
// file path from Paths.ConfigPath.
Paths.ConfigPath = Path.Combine(folder, "config");
Paths.CachePath = Path.Combine(folder, "cache");
Directory.CreateDirectory(Paths.ConfigPath);

var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
net.Port = port;
// Networking starts before the plug-in loads. If StartClient or StartHost returns false, the
// program prints the reason and exits with 1.
if (!(join ? net.StartClient() : net.StartHost())) { Console.Error.WriteLine("cannot " + (join ? "join" : "host") + " on 127.0.0.1:" + port); return 1; }
Console.WriteLine((join ? "joined" : "hosting") + " on 127.0.0.1:" + port + " as client " + net.LocalClientId + "; files in " + folder);

bool loaded = false;
// Any message that is not a warning, from any log source, ends the wait below. A load that logs
// only warnings therefore waits the full 200 frames.
ManualLogSource.Logged += (level, source, text) => loaded |= level != "Warning";
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
// At most 200 frames, which is about 3.3 s of game time at 1/60 s per frame.
for (int i = 0; i < 200 && !loaded; i++) Frames(1);

var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
// Suit 0 is "Default", which matches the players' initial currentSuitID of 0. Show can therefore
// look up a suit name before any suit command has run.
round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Default", alreadyUnlocked = true, suitMaterial = new Material(Shader.Find("Suit")) { name = "Default" } });
PlayerControllerB[] players = { PlayerControllerB.Create("Player0", 0), PlayerControllerB.Create("Player1", 1) };
round.allPlayerScripts = players;
// Start sets StartOfRound.Instance, which the plug-in's code reads for the round and its players.
round.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Text after '#' is dropped and runs of spaces collapse. For example, "move 1 0 0 5 90 # turn"
    // gives move, 1, 0, 0, 5, 90.
    string[] w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    Console.WriteLine("> " + string.Join(' ', w));
    try
    {
        // Player actions take the player index in w[1], and p stays null for every other action. A
        // bad index throws IndexOutOfRangeException or FormatException, and the catch below
        // reports it.
        PlayerControllerB p = w.Length > 1 && new[] { "suit", "voice", "move", "inside", "ship", "grab", "use", "damage", "kill" }.Contains(w[0]) ? players[int.Parse(w[1])] : null;
        switch (w[0])
        {
            case "suit":
                // Suit names may contain spaces, so every word after the index forms the name.
                string name = string.Join(' ', w.Skip(2));
                int id = round.unlockablesList.unlockables.FindIndex(s => s.unlockableName == name);
                if (id < 0) throw new ArgumentException("no suit named " + name);
                p.currentSuitID = id;
                // Two frames pass so that per-frame code sees the new suit before the next action
                // runs.
                Frames(2);
                break;
            case "frames": Frames(int.Parse(w[1])); break;
            // Key names are matched without regard to case, for example "key f1".
            case "key": EngineHost.PressKey(Enum.Parse<Key>(w[1], true)); break;
            case "voice":
                // "voice 1 off" stops speaking and sets the amplitude to 0. Any other word, such
                // as "voice 1 0.4", is parsed as the amplitude and marks the player as speaking.
                p.voicePlayerState.IsSpeaking = w[2] != "off";
                p.voicePlayerState.Amplitude = w[2] == "off" ? 0f : F(w[2]);
                break;
            case "move":
                // Coordinates come from w[2..4]. An optional w[5] turns the player to that yaw in
                // degrees.
                p.transform.position = V(w, 2);
                if (w.Length > 5) p.transform.rotation = Quaternion.Euler(0, F(w[5]), 0);
                break;
            case "inside": p.isInsideFactory = On(w[2]); break;
            case "ship": p.isInHangarShipRoom = On(w[2]); break;
            // Enemy positions start at w[1] because enemies take no player index.
            case "enemy": new GameObject("Enemy").AddComponent<EnemyAI>().transform.position = V(w, 1); break;
            case "item":
                int value = int.Parse(w[2]);
                Vector3 where = V(w, 3);
                // "item Shovel 30 0 0 2" gives the item name, scrap value and position. The three
                // weapon names get their own types, and any other name spawns a plain
                // GrabbableObject.
                _ = w[1] switch
                {
                    "Shovel" => GrabbableObject.Spawn<Shovel>(w[1], value, where),
                    "Shotgun" => GrabbableObject.Spawn<ShotgunItem>(w[1], value, where),
                    "Knife" => GrabbableObject.Spawn<KnifeItem>(w[1], value, where),
                    _ => GrabbableObject.Spawn<GrabbableObject>(w[1], value, where)
                };
                break;
            case "grab":
                // Chooses the nearest item that nobody holds. The filter on DeadBodyInfo leaves
                // out a corpse's grab object, which KillPlayer puts on the body's own object.
                GrabbableObject near = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
                    .Where(i => !i.isHeld && !i.GetComponent<DeadBodyInfo>())
                    .OrderBy(i => (i.transform.position - p.transform.position).magnitude).FirstOrDefault();
                // Unity's bool test treats a null item and a destroyed item alike.
                if (!near || !p.GrabObject(near)) throw new InvalidOperationException("nothing to grab or no free slot");
                Console.WriteLine("player " + w[1] + " holds " + near.name);
                break;
            case "use":
                if (!p.currentlyHeldObjectServer) throw new InvalidOperationException("player " + w[1] + " holds nothing");
                p.currentlyHeldObjectServer.ItemActivate(true);
                // Every enemy's hit points are printed after the use, so the effect of a weapon
                // can be read off.
                foreach (EnemyAI e in UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None)) Console.WriteLine("enemy hp " + e.enemyHP + (e.isEnemyDead ? " dead" : ""));
                break;
            case "damage": p.DamagePlayer(int.Parse(w[2])); break;
            case "kill": p.KillPlayer(); break;
            case "show": foreach (PlayerControllerB q in players) Show(q); break;
            default: throw new ArgumentException("unknown action");
        }
    }
    catch (Exception e) { Console.WriteLine("error: " + (e is IndexOutOfRangeException or NullReferenceException ? "missing or bad argument" : e.Message) + " (skipped)"); }
}
// Reached when stdin ends.
net.Shutdown();
return 0;

// Frames at 60 per second of game time. A short sleep each frame lets a peer's messages arrive; while another copy
// is connected frames take real time, so both clocks agree (a networked state goes stale after 5 s).
void Frames(int n)
{
    // When a peer is connected, a 16 ms sleep makes each 1/60 s frame take about that long in real
    // time. Alone, a 1 ms sleep is enough.
    for (int i = 0; i < n; i++) { EngineHost.RunFrame(1f / 60f); Thread.Sleep(net.ConnectedClientsIds.Count > 1 ? 16 : 1); }
}

// The invariant culture makes "0.5" parse the same under any system locale.
static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
static Vector3 V(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));
// Any word other than on or off throws, and the action is skipped.
static bool On(string s) => s == "on" ? true : s == "off" ? false : throw new ArgumentException("on or off");
// One decimal place; for example, 12.345 prints as "12.3".
static string N(float f) => f.ToString("0.0", CultureInfo.InvariantCulture);

// What the game would draw, and what the plug-in reports, for one player.
void Show(PlayerControllerB p)
{
    string suit = round.unlockablesList.unlockables[p.currentSuitID].unlockableName;
    Console.WriteLine("player " + p.playerClientId + (p.IsOwner ? " (local)" : "") + ": health " + p.health + (p.isPlayerDead ? ", dead" : "") + ", suit " + suit);
    // A null character prints "none", and so does a failed TryState.
    string character = AdventExpressionNetwork.CharacterOf(p.playerClientId);
    Console.WriteLine("  networked expression: " + (character != null && AdventExpressionNetwork.TryState(p.playerClientId, character, out AdventExpression expr) ? expr + " (" + character + ")" : "none"));
    AdventBody body = p.GetComponent<AdventBody>();
    // Without an AdventBody, only the health, suit and expression lines are printed.
    if (!body) return;
    // The replacement model is read by member name, not through a typed field.
    var model = (GameObject)AdventRuntimeMembers.Read(body, "replacementModel");
    var head = model.GetComponent<AdventHeadTracking>();
    var glow = model.GetComponent<AdventEyeGlow>();
    var jacket = model.GetComponent<AdventJacketToggle>();
    var claws = model.GetComponent<AdventClawToggle>();
    var bijou = model.GetComponent<AdventBijouAccessories>();
    // Head tracking is used unchecked. The other four components are optional, and each part of
    // the line appears only when its component exists.
    Console.WriteLine("  model " + model.name + ": head yaw " + N(head.CurrentYaw) + " pitch " + N(head.CurrentPitch) + (head.HasAttentionTarget ? ", has a target" : ", no target")
        + (glow ? ", eye glow " + (glow.Enabled ? "on" : "off") : "") + (jacket ? ", jacket " + (jacket.Shown ? "on" : "off") : "")
        + (claws ? ", claws " + (claws.Shown ? "on" : "off") : "") + (bijou ? ", crown " + (bijou.CrownShown ? "on" : "off") + ", ornaments " + (bijou.OrnamentsShown ? "on" : "off") : ""));
    Console.WriteLine("  lighting: " + Lighting(model));
    // The view model is two reads deep, body to viewModelAvatar to replacementViewModel. A null
    // result casts to null, and the line is then skipped.
    var view = (GameObject)AdventRuntimeMembers.Read(AdventRuntimeMembers.Read(body, "viewModelAvatar"), "replacementViewModel");
    // The triangle count is submesh 0's index count divided by 3; for example, 36 indices give 12
    // triangles.
    if (view) Console.WriteLine("  view model " + view.name + ": " + string.Join(", ", view.GetComponentsInChildren<SkinnedMeshRenderer>(true)
        .Select(r => r.name + " " + (r.sharedMesh ? r.sharedMesh.GetTriangles(0).Length / 3 : 0) + " triangles, " + (r.isVisible ? "drawn" : "hidden") + ", shadows " + r.shadowCastingMode)));
    // Looks for the first transform under the dead body, the body included, whose name starts with
    // "Advent_".
    var ragdoll = p.deadBody ? p.deadBody.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name.StartsWith("Advent_")) : null;
    if (ragdoll) Console.WriteLine("  ragdoll " + ragdoll.name + (ragdoll.GetComponent<AdventDeathFace>() ? " with death face" : " without death face") + ", lighting: " + Lighting(ragdoll));
}

static string Lighting(GameObject model)
{
    // Only the first renderer, inactive ones included, is sampled. AdventLightingFrame writes the
    // same values to every renderer under a model.
    Renderer r = model.GetComponentInChildren<Renderer>(true);
    var block = new MaterialPropertyBlock();
    r.GetPropertyBlock(block);
    // Prints something like "inside 1, ship 0", the values written to the property block.
    return "inside " + block.GetFloat(Shader.PropertyToID("_GflInsideFacility")) + ", ship " + block.GetFloat(Shader.PropertyToID("_GflInShip"));
}
