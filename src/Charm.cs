using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace SingingMachine;

// Who's under the spell, and the spell itself: walking them to the machine, or carrying them.
internal static class Charm
{
    /// <summary>
    /// Walk: the player goes to the machine themselves. Carry: they go after another player and
    /// bring them back.
    /// </summary>
    internal enum Mode { Walk, Carry }

    /// <summary>
    /// One entry per charmed player. It is replaced whole by Set, so carrying starts out false
    /// again.
    /// </summary>
    internal class Info
    {
        public Mode mode;
        public PlayerAvatar other;   // Carry: who is being carried
        public bool carrying;        // Carry: they've been grabbed, dragging
        public MachineAI machine;
    }

    static readonly Dictionary<PlayerAvatar, Info> charmed = new();
    static int tickedFrame = -1;
    static PlayerAvatar swallowing;
    static MachineAI swallowMachine;
    static float progress;
    static float breakCooldown;
    static int lastHealth = -1;

    internal static List<KeyValuePair<PlayerAvatar, Info>> All()
    {
        Prune();
        // This is a copy, so callers can go on iterating while the spell is set or cleared under
        // them.
        return new List<KeyValuePair<PlayerAvatar, Info>>(charmed);
    }

    internal static bool Is(PlayerAvatar p) => p && charmed.ContainsKey(p);  // persists (for the ghost's eyes)

    internal static bool Carried(PlayerAvatar p)
    {
        foreach (var kv in charmed)
            if (kv.Value.carrying && kv.Value.other == p) return true;
        return false;
    }

    // The machine a charmed player belongs to (null otherwise), so nothing it grabs is harmed.
    internal static MachineAI MachineOf(PlayerAvatar p) =>
        p && charmed.TryGetValue(p, out var i) ? i.machine : null;

    internal static bool AnyCarrier()
    {
        foreach (var kv in charmed)
            if (kv.Value.mode == Mode.Carry) return true;
        return false;
    }

    /// <summary>
    /// This drops players who are destroyed or dead. Eyes come off only when the avatar still
    /// exists to carry them.
    /// </summary>
    internal static void Prune()
    {
        List<PlayerAvatar> gone = new();
        foreach (var kv in charmed)
            if (!kv.Key || kv.Key.deadSet) gone.Add(kv.Key);
        foreach (var p in gone)
        {
            charmed.Remove(p);
            if (p) Eyes.Player(p, false);
        }
    }

    /// <summary>
    /// Setting an already charmed player overwrites their entry, which also cancels any carry in
    /// progress.
    /// </summary>
    internal static void Set(PlayerAvatar p, Mode mode, PlayerAvatar other, MachineAI machine)
    {
        charmed[p] = new Info { mode = mode, other = other, machine = machine };
        Eyes.Player(p, true);
        if (p.isLocal)
        {
            progress = 0f;
            // An empty run makes Struggle draw a fresh key sequence on its next frame.
            run = new int[0];
            nextPath = 0f;          // recompute the route next frame
            corners = new Vector3[0];
            Tell.Local(mode == Mode.Walk
                ? "You hear the most beautiful music. You have to get closer."
                : "The music is stuck in your head. Someone else has to hear it.", 2f);
        }
    }

    internal static void Clear(PlayerAvatar p)
    {
        if (!p) return;
        if (charmed.Remove(p)) Eyes.Player(p, false);
        if (p.isLocal)
        {
            progress = 0f;
            run = new int[0];
            // The local player's cooldown is kept in CalmUntil.
            CalmUntil = Time.time + Plugin.Cooldown.Value;
            Plugin.Log.LogInfo("Singing Machine: you are free; your cooldown starts.");
            Tell.Local("You come to your senses.", 3f);
        }
    }

    internal static void ClearAll()
    {
        foreach (var p in charmed.Keys) if (p) Eyes.Player(p, false);
        charmed.Clear();
        swallowing = null;
    }

    internal static void Forget(MachineAI m)
    {
        List<PlayerAvatar> gone = new();
        foreach (var kv in charmed)
            if (kv.Value.machine == m) gone.Add(kv.Key);
        foreach (var p in gone)
        {
            charmed.Remove(p);
            if (p) Eyes.Player(p, false);
        }
        if (swallowMachine == m) swallowing = null;
    }

    internal static void PickUp(PlayerAvatar carrier, PlayerAvatar victim)
    {
        if (!carrier || !charmed.TryGetValue(carrier, out var i)) return;
        i.carrying = true;
        i.other = victim;
        if (victim && victim.isLocal)
        {
            progress = 0f;
            run = new int[0];
            Tell.Local("They've got you. Struggle!", 3f);
        }
        if (carrier.isLocal) nextPath = 0f;
    }

    internal static void Drop(PlayerAvatar carrier)
    {
        if (!carrier || !charmed.TryGetValue(carrier, out var i)) return;
        var victim = i.other;
        i.carrying = false;
        if (victim && victim.isLocal)
        {
            progress = 0f;
            run = new int[0];
            CalmUntil = Time.time + Plugin.Cooldown.Value;
            Plugin.Log.LogInfo("Singing Machine: you wriggle free; your cooldown starts.");
            Tell.Local("You wriggle free.", 3f);
        }
    }

    internal static void Swallow(PlayerAvatar p, MachineAI m)
    {
        // Clear comes first, so the usual release and cooldown happen before the swallow takes
        // hold.
        Clear(p);
        swallowing = p;
        swallowMachine = m;
        if (p.isLocal) Tell.Local("One's blood shall make wondrous chords.", 4f);
    }

    internal static void Swallowed(MachineAI m)
    {
    }

    // -------- each frame --------

    const float PullingRange = 3f;
    const float TowSpeed = 2.3f;

    /// <summary>
    /// Every machine calls this, but it only ever acts on the local player.
    /// </summary>
    internal static void Tick(MachineAI any)
    {
        if (tickedFrame == Time.frameCount) return;   // shared across machines; once per frame
        tickedFrame = Time.frameCount;
        Tell.Tick();

        var me = PlayerAvatar.instance;
        var pc = PlayerController.instance;
        if (!me || !pc || me.deadSet || me.isDisabled)
        {
            Solid();
            // A dead or missing local player can't stay swallowed, so no later frame keeps pinning
            // them.
            if (swallowing == me) swallowing = null;
            return;
        }

        if (swallowing == me && swallowMachine)
        {
            // Whatever the blow did, put them back, in one piece, where the machine is.
            var at = swallowMachine.Inside;
            Stun(me);
            var rb = me.tumble ? me.tumble.rb : null;
            if (rb && me.isTumbling)
            {
                // Ghost is recorded only when collisions were turned off here, so Solid never
                // re-enables a body that arrived already non-colliding.
                if (rb.detectCollisions) { rb.detectCollisions = false; ghost = rb; }   // pass through it
                rb.position = at;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            else HoldAt(pc, at);
            return;
        }

        foreach (var kv in charmed)
        {
            var info = kv.Value;
            if (info.other != me || !info.carrying || !kv.Key) continue;
            var carrier = kv.Key.transform;

            Stun(me);   // ragdolled, carried along

            var rb = me.tumble ? me.tumble.rb : null;
            if (rb && me.isTumbling)
            {
                if (rb.detectCollisions) { rb.detectCollisions = false; ghost = rb; }   // pass through walls
                // Keep them on the carrier's back, hanging in front.
                Vector3 want = carrier.position + carrier.forward * 0.9f + Vector3.up * 1.0f;
                // The velocity is proportional to the gap, a gain of 10. Being 0.5 m off the
                // anchor gives 5 m/s toward it.
                rb.linearVelocity = (want - rb.position) * 10f;
                rb.angularVelocity *= 0.8f;
            }

            Struggle(me, info.machine);
            return;
        }

        // Nothing is holding them: collisions back on, unless a blow is still being flown.
        Solid();
        // For 1.6 s after a throw they stay ragdolled, and the spell doesn't steer or check for
        // hits.
        if (Time.time < thrownUntil) { Stun(me); return; }

        if (!charmed.TryGetValue(me, out var mine) || !mine.machine)
        {
            // The health baseline is forgotten, so the next spell doesn't compare against stale
            // health.
            lastHealth = -1;
            return;
        }

        // Hurt? Then the spell breaks, and the cooldown starts.
        int hp = me.playerHealth ? me.playerHealth.health : -1;
        // A drop since the previous frame counts as a hit, and so does any tumble. The first frame
        // after a reset only records hp.
        bool hit = (lastHealth >= 0 && hp >= 0 && hp < lastHealth) || me.isTumbling;
        lastHealth = hp;
        // This shares breakCooldown with Struggle, so a hit can't fire AskFree again for 1.5 s.
        if (hit && Time.time >= breakCooldown)
        {
            breakCooldown = Time.time + 1.5f;
            Tell.Local("The blow knocks the music out of your head.", 3f);
            mine.machine.AskFree(me);
            return;
        }

        // A carrier who hasn't grabbed anyone yet heads for the other player. Everyone else heads
        // for the machine's mouth.
        Vector3 goal = mine.mode == Mode.Carry && !mine.carrying && mine.other
            ? mine.other.transform.position
            : mine.machine.Mouth;
        // stopNear is false only while hunting the victim, and that chase uses TowSpeed instead of
        // the configured speed.
        bool stopNear = mine.mode != Mode.Carry || mine.carrying || !mine.other;

        // The machine reaches out: if it has someone, give way to them.
        if (stopNear && mine.machine.Busy)
        {
            Vector3 d = me.transform.position - goal;
            d.y = 0f;
            if (d.magnitude < PullingRange)
            {
                pc.InputDisable(0.2f);
                Struggle(me, mine.machine);
                return;
            }
            // When outside the ring, the goal moves to 2.8 m from the mouth on the player's side.
            // From 10 m away they stop 2.8 m short of it.
            if (d.sqrMagnitude > 0.01f) goal += d.normalized * (PullingRange - 0.2f);
        }

        Walk(pc, me.transform.position, goal, stopNear ? Plugin.CharmedSpeed.Value : TowSpeed);
        Struggle(me, mine.machine);
    }

    // Collisions off while a helper has you in hand, so they pass through walls and rubble.
    static Rigidbody ghost;

    static void Solid()
    {
        if (ghost) ghost.detectCollisions = true;
        ghost = null;
    }

    // Knocked silly: ragdolled and stunned, so the spell guides instead of driving.
    static float stunNext;

    static void Stun(PlayerAvatar me)
    {
        var pc = PlayerController.instance;
        if (pc) pc.InputDisable(0.2f);
        var tumble = me.tumble;
        if (!tumble) return;
        if (!me.isTumbling) tumble.TumbleRequest(true, false);
        // The stun is refreshed at most every 0.4 s, always to 1 s, so it never stacks.
        if (Time.time >= stunNext)    // keep genuine knock-overs short
        {
            stunNext = Time.time + 0.4f;
            tumble.TumbleOverrideTime(1f);
            tumble.TumbleStunTime(1f);
        }
    }

    // Flown through the machine's throat by its pull: for a short while they're left alone.
    static float thrownUntil;

    internal static void Throw(PlayerAvatar carrier, PlayerAvatar victim, Vector3 mouth)
    {
        // The carrier lets go on every client, but only the victim's own client launches the body.
        if (carrier && charmed.TryGetValue(carrier, out var i)) i.carrying = false;
        if (!victim || !victim.isLocal) return;

        Solid();
        thrownUntil = Time.time + 1.6f;
        Tell.Local("Into the machine!", 2f);
        var rb = victim.tumble ? victim.tumble.rb : null;
        if (!rb) return;
        // Aimed at its mouth, from wherever it is.
        const float t = 0.6f;
        // This is a ballistic launch that lands 0.3 m above the mouth after t = 0.6 s. The
        // horizontal speed is the offset divided by 0.6.
        Vector3 v = (mouth + Vector3.up * 0.3f - rb.position) / t;
        // Adding g·t/2 cancels the fall over t. At g = 9.81 that is about 2.94 m/s extra upward.
        v.y += 0.5f * Mathf.Abs(Physics.gravity.y) * t;
        rb.linearVelocity = v;
    }

    internal static float CalmUntil;

    // Held in place inside the machine.
    static void HoldAt(PlayerController pc, Vector3 at)
    {
        pc.InputDisable(0.2f);
        pc.transform.position = at;
        if (pc.rb)
        {
            pc.rb.position = at;
            pc.rb.linearVelocity = Vector3.zero;
        }
        var avatar = pc.playerAvatarScript;
        if (avatar && avatar.rb)
        {
            avatar.rb.position = at;
            avatar.transform.position = at;
        }
    }

    static readonly NavMeshPath path = new();
    static Vector3[] corners = new Vector3[0];
    static float nextPath;
    static int corner;

    static void Walk(PlayerController pc, Vector3 from, Vector3 to, float speed)
    {
        // Around the walls: drive toward the route's next corner, recomputing it now and then.
        if (Time.time >= nextPath)
        {
            // The route is recomputed every 0.4 s. Set and PickUp zero nextPath to force a new
            // route immediately.
            nextPath = Time.time + 0.4f;
            corners = new Vector3[0];
            corner = 0;
            // The start snaps to the navmesh within 2 m and the goal within 3 m. On any failure
            // corners stays empty and they steer straight at the target.
            if (NavMesh.SamplePosition(from, out var a, 2f, -1)
                && NavMesh.SamplePosition(to, out var b, 3f, -1)
                && NavMesh.CalculatePath(a.position, b.position, -1, path)
                && path.corners.Length > 1)
            {
                corners = path.corners;
                // Corner 0 is the start point itself.
                corner = 1;
            }
        }

        Vector3 waypoint = to;
        while (corner > 0 && corner < corners.Length)
        {
            Vector3 c = corners[corner];
            Vector3 dc = c - from;
            dc.y = 0f;
            // Corners within 0.35 m horizontally count as reached. Once all are passed, the
            // waypoint is the target itself.
            if (dc.magnitude < 0.35f) corner++;
            else { waypoint = c; break; }
        }

        Vector3 d = waypoint - from;
        d.y = 0f;
        // Within 0.1 m they stop, and control isn't taken from them that frame.
        if (d.sqrMagnitude < 0.01f) return;
        pc.InputDisable(0.2f);          // keep the walking installed, not under their own control
        pc.MoveForce(d.normalized, speed, 0.15f);
        if (CameraAim.Instance)
            CameraAim.Instance.AimTargetSoftSet(waypoint + Vector3.up * 1.2f, 0.2f, 2f, 2f, pc.gameObject, 50);
    }

    // -------- the struggle: arrow keys, in a fixed order --------

    internal static readonly string[] Arrow = { "^", ">", "v", "<" };
    static int[] run = new int[0];      // directions (0 up,1 right,2 down,3 left), in order
    static int at;                      // how many are in
    static int lastDir = -1;
    static float lastPress = -9f;

    static int DirNow()
    {
        var input = InputManager.instance;
        if (!input) return -1;
        float x = input.GetMovementX(true), y = input.GetMovementY(true);
        // Stick input below 0.6 is neutral. When both axes are equal, the vertical one wins.
        if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)) < 0.6f) return -1;
        if (Mathf.Abs(y) >= Mathf.Abs(x)) return y > 0f ? 0 : 2;
        return x > 0f ? 1 : 3;
    }

    static void NewRun()
    {
        // The sequence is 3 to 40 keys long, whatever is configured.
        run = new int[Mathf.Clamp(Plugin.BreakPresses.Value, 3, 40)];
        for (int i = 0; i < run.Length; i++) run[i] = Random.Range(0, 4);
        at = 0;
    }

    static void Struggle(PlayerAvatar me, MachineAI machine)
    {
        // During the cooldown input is ignored entirely, and lastDir is left as it was.
        if (Time.time < breakCooldown) return;
        if (run.Length == 0) NewRun();

        int dir = DirNow();
        // lastDir also records neutral, so repeating a direction means letting go between presses.
        if (dir >= 0 && dir != lastDir)          // one step per press, not held
        {
            if (dir == run[at]) at++;
            else
            {
                NewRun();
                breakCooldown = Time.time + 0.4f;   // wrong key: take a beat before the next one
            }
        }
        lastDir = dir;
        progress = (float)at / run.Length;

        Ui.Minigame(run, at);

        if (at >= run.Length && machine)
        {
            // The sequence is emptied so the next spell starts a new one.
            run = new int[0];
            at = 0;
            progress = 0f;
            breakCooldown = Time.time + 1.5f;   // they stay broken for a moment
            machine.AskFree(me);
        }
    }
}
