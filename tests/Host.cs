using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SingingMachine;

// The host's part, as the start does it: BepInEx loads the plugin once a process, then each test opens a level.
static class Host
{
    public static readonly List<string> Log = new();
    static bool loaded;

    public static EnemyDirector Open(bool robe = true)
    {
        if (!loaded)
        {
            loaded = true;
            Debug.Logged += Log.Add;
            // The user's settings file: these values differ from the defaults, and the tests count on them.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText($"BepInEx/config/{Plugin.Guid}.cfg", "[Machine]\nHealth = 250\nDifficulty = 3\nRarity = 30\n" +
                "AfterMeal = 5\nIdleLeave = 40\n[Charm]\nNearSeconds = 2\nBreakPresses = 4\n[Meal]\nGrindSeconds = 2\n");
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<Plugin>();
        }
        SemiFunc.Multiplayer = false;
        Engine.Reset();
        // Past any cooldown or message of the last test.
        Engine.Run(25f, 0.1f);
        Log.Clear();
        return Content.Level(robe);
    }

    // The level spawns the machine, in the room at the origin unless told otherwise.
    public static MachineAI Machine(Vector3 at = default)
    {
        var parent = Content.Spawn("Enemy - Singing Machine", at);
        Engine.Step();
        return parent.Enemy.GetComponent<MachineAI>();
    }

    public static bool Until(Func<bool> done, float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end; Engine.Step()) if (done()) return true;
        return done();
    }

    public static string Screen => string.Join(" / ", GUI.Shown);

    public static float Lid(MachineAI m) => (m.lid.localRotation.eulerAngles.z + 180f) % 360f - 180f;

    public static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    // Presses movement keys as a player does: each for a frame, let go between.
    public static void Press(IEnumerable<char> keys)
    {
        foreach (var k in keys)
        {
            InputManager.instance.movement = k switch { '^' => new Vector2(0f, 1f), '>' => new Vector2(1f, 0f), 'v' => new Vector2(0f, -1f), _ => new Vector2(-1f, 0f) };
            Engine.Step();
            InputManager.instance.movement = Vector2.zero;
            Engine.Step();
        }
    }

    // The sequence the screen shows, as the keys still to press.
    public static string Sequence() => Screen.Split(" / ").First(l => l.StartsWith("Break free:")).Split('|')[1].Replace(" ", "");
}
