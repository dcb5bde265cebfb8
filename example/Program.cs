// The start: does the host's part (BepInEx loads the plugin, the game opens a level and spawns the machine) and runs
// the frames in real time, printing the log, the screen's text when it changes, and once a second where things stand.
// dotnet run --project example -- [--players N] [--at x,z;x,z...] [--monsters Duck,Floater] [--seconds S]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

var opt = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
string Opt(string k, string d) => opt.TryGetValue(k, out var v) ? v : d;
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
var spots = Opt("at", "0,-10").Split(';').Select(p => p.Split(',')).Select(p => new Vector3(F(p[0]), 0f, F(p[1]))).ToList();
int others = int.Parse(Opt("players", (spots.Count - 1).ToString()));
var monsters = Opt("monsters", "").Split(',', StringSplitOptions.RemoveEmptyEntries);
float seconds = F(Opt("seconds", "10"));

// BepInEx: the plugin on its manager object, kept across levels.
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<SingingMachine.Plugin>();

// The game: a level with its director, the players and the monsters, then the machine.
Content.Level();
Content.Player("You", spots[0], true);
for (int i = 1; i <= others; i++) Content.Player("Player " + i, i < spots.Count ? spots[i] : spots[0] + new Vector3(1.5f * i, 0f, 0f), false);
for (int i = 0; i < monsters.Length; i++) Content.Spawn("Enemy - " + monsters[i], new Vector3(i % 2 == 0 ? 5f : -5f, 0f, 2f + i));
var machine = Content.Spawn("Enemy - Singing Machine", Vector3.zero);
Console.WriteLine(machine ? $"[start] {machine.name} spawned at {machine.Enemy.transform.position}, model: " + string.Join(", ",
    machine.GetComponentsInChildren<MeshFilter>().Where(m => m.GetComponent<Renderer>().enabled).Select(m => $"{m.name} ({m.sharedMesh.name}, {m.GetComponent<Renderer>().sharedMaterial.name})"))
    : "[start] no Singing Machine to spawn");

var clock = Stopwatch.StartNew();
string screen = "";
float nextReport = 0f, heldUntil = 0f;
while (Time.time < seconds)
{
    // The terminal's arrows and WASD are the game's movement for a short moment.
    while (!Console.IsInputRedirected && Console.KeyAvailable)
    {
        var key = Console.ReadKey(true).Key;
        if (key == ConsoleKey.Escape) seconds = 0f;
        var dir = key switch
        {
            ConsoleKey.UpArrow or ConsoleKey.W => new Vector2(0f, 1f), ConsoleKey.DownArrow or ConsoleKey.S => new Vector2(0f, -1f),
            ConsoleKey.RightArrow or ConsoleKey.D => new Vector2(1f, 0f), ConsoleKey.LeftArrow or ConsoleKey.A => new Vector2(-1f, 0f),
            _ => Vector2.zero,
        };
        InputManager.instance.movement = dir;
        heldUntil = Time.time + 0.15f;
    }
    if (Time.time > heldUntil) InputManager.instance.movement = Vector2.zero;
    Engine.Step(0.02f);
    var now = string.Join(" / ", GUI.Shown);
    if (now != screen) Console.WriteLine($"[screen {Time.time:F2}] {(now == "" ? "(nothing)" : now)}");
    screen = now;
    if (Time.time >= nextReport)
    {
        nextReport += 1f;
        var where = SemiFunc.PlayerGetList().Select(p => $"{p.name} {p.transform.position}{(p.deadSet ? " dead" : "")}")
            .Concat(EnemyDirector.instance.enemiesSpawned.Where(e => e && e.Enemy).Select(e => $"{e.enemyName} {(e.Spawned ? e.Enemy.transform.position.ToString() : "despawned")}"));
        var lid = machine ? machine.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Lid") : null;
        Console.WriteLine($"[{Time.time:F0} s] {string.Join("; ", where)}; lid {(lid ? (lid.localRotation.eulerAngles.z + 180f) % 360f - 180f : 0f):F0}°");
    }
    var ahead = Time.time - clock.Elapsed.TotalSeconds;
    if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
}
