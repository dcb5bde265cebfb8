using System.Collections.Generic;
using UnityEngine;

namespace SingingMachine;

// The local player's messages: one at a time, each for its seconds, the next waiting its turn.
internal static class Tell
{
    static readonly Queue<(string text, float seconds)> waiting = new();
    static float until;

    // What is on screen now, or null.
    internal static string Now { get; private set; }

    internal static void Local(string text, float seconds)
    {
        Plugin.Log.LogInfo("Singing Machine (to you): " + text);
        waiting.Enqueue((text, seconds));
        Tick();
    }

    internal static void Tick()
    {
        if (Now != null && Time.time < until) return;
        Now = null;
        if (waiting.Count == 0) return;
        var (text, seconds) = waiting.Dequeue();
        Now = text;
        until = Time.time + seconds;
    }
}
