using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace SingingMachine;

public class MachineAI : MonoBehaviour
{
    enum State
    {
        Idle,
        Eating,
        Grinding,
    }

    [SerializeField] internal Transform model;
    [SerializeField] internal Transform lid;

    State state;
    Enemy enemy;
    PhotonView view;
    float lidAngle, lidTarget;
    float shake;
    AudioSource song, grind;
    Light glow;
    float stateUntil, nextSuck;
    PlayerAvatar meal;
    Enemy mealEnemy;
    float lastBusy;
    bool fed, leaving;
    float unseenFor, nextSeenCheck;
    readonly Dictionary<int, float> nearSince = new();
    readonly Dictionary<Enemy, float> enemyHeard = new();
    readonly Dictionary<int, float> immuneUntil = new();
    bool seen = true;
    readonly HashSet<int> ticking = new();
    bool warnMe;
    Collider[] rooms;
    bool open, enemyCharmed;
    float nextTouch;
    Collider[] body;

    Enemy pinned;
    Rigidbody pinnedRb;
    bool pinnedKinematic;
    readonly List<(Collider, Collider)> ignored = new();
    bool anchored;
    Vector3 anchor;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        view = GetComponent<PhotonView>();
        var spawn = GetComponent<EnemyStateSpawn>();
        if (spawn)
            spawn.OnSpawn.AddListener(OnSpawn);
        var health = GetComponent<EnemyHealth>();
        if (health)
            health.onDeath.AddListener(OnDeath);
    }

    void OnEnable()
    {
        // PUN caches which components receive RPCs, so the cache is refreshed whenever this is
        // enabled.
        if (view)
            view.RefreshRpcMonoBehaviourCache();
        // The object is reused between spawns, so the visible state, and a meal that a despawn
        // cut short, are reset on each enable.
        state = State.Idle;
        Unpin();
        meal = null;
        mealEnemy = null;
        lidTarget = 0f;
        open = false;
        nearSince.Clear();
        ticking.Clear();
        warnMe = false;
    }

    Vector3 Feet => model ? model.position : transform.position;
    Vector3 TroughWorld => model ? model.TransformPoint(Builder.Trough) : transform.position + Vector3.up;

    public void OnSpawn()
    {
        lastBusy = Time.time;
        // It may come back elsewhere, so its rooms are found again.
        rooms = null;
        fed = false;
        leaving = false;
        if (SemiFunc.IsMasterClientOrSingleplayer())
            SemiFunc.EnemySpawn(enemy);
    }

    public void OnDeath()
    {
        // Sent to every client before the despawn, so no charm or eye effect outlives the machine.
        Send("SM_ReleaseAllRPC", RpcTarget.All);
        if (SemiFunc.IsMasterClientOrSingleplayer() && enemy.EnemyParent)
            enemy.EnemyParent.Despawn();
    }

    void Update()
    {
        // Charm, warning and visuals run on every client; the rest runs only on the host.
        Charm.Tick(this);
        WarnMe();
        Visuals();
        if (SemiFunc.IsMasterClientOrSingleplayer())
            Host();
    }

    // Host only: charms, the eating, then the machine moves on.
    void Host()
    {
        // Nothing happens outside a fully generated level.
        if (!SemiFunc.RunIsLevel() || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
            return;
        float now = Time.time;
        var feet = Feet;
        Leave(now, feet);
        var rb = enemy && enemy.HasRigidbody && enemy.Rigidbody ? enemy.Rigidbody.rb : null;
        // While busy, the body is held at the position where the meal began. Clearing anchored
        // afterwards makes the next meal capture a fresh spot.
        if (Busy && rb)
        {
            if (!anchored)
            {
                anchored = true;
                anchor = rb.position;
            }

            rb.position = anchor;
            rb.linearVelocity = Vector3.zero;
        }
        else
        {
            anchored = false;
        }

        if (mealEnemy)
        {
            // Held inside while the meal lasts.
            if (state == State.Eating || state == State.Grinding)
                Pin(mealEnemy);
        }

        // The grind has a deadline. If a fault cut it short, stop the noise.
        if ((state == State.Eating || state == State.Grinding) && now > stateUntil + 10f)
        {
            Plugin.Log.LogWarning("Singing Machine: a meal never finished; it stops.");
            StopAllCoroutines();
            Unpin();
            meal = null;
            mealEnemy = null;
            fed = true;
            Send("SM_CloseRPC", RpcTarget.All);
            SetState(State.Idle);
        }

        foreach (var (p, info) in Charm.All())
        {
            if (!p || p.deadSet || p.isDisabled)
            {
                Free(p);
                continue;
            }

            // Charms only move on while the machine is idle.
            if (state != State.Idle)
                continue;
            if (info.mode == Charm.Mode.Carry && info.other)
            {
                // A player who broke free is not picked up again while their cooldown lasts.
                if (!info.carrying && !Immune(info.other) && Flat(p.transform.position, info.other.transform.position) < 1.4f)
                {
                    Send("SM_PickUpRPC", RpcTarget.All, Id(p), Id(info.other));
                    continue;
                }

                if (info.carrying && Flat(p.transform.position, feet) < 3.5f)
                {
                    var other = info.other;
                    Send("SM_ThrowRPC", RpcTarget.All, Id(p), Id(other));
                    Free(p, true);
                    StartCoroutine(Landing(other));
                    // One meal starts per frame; the rest of the charm records wait for the next
                    // Update.
                    return;
                }
            }
            else if (info.mode == Charm.Mode.Walk && Flat(p.transform.position, feet) < 1.6f)
            {
                Eat(p);
                return;
            }
        }

        if (state == State.Idle)
        {
            // The lid is open while any enemy is charmed or any charm record belongs to this
            // machine. The RPC goes out only when that changes.
            bool holding = enemyCharmed;
            foreach (var (_, info) in Charm.All())
            {
                if (info.machine == this)
                    holding = true;
            }

            if (holding != open)
            {
                open = holding;
                Send(open ? "SM_OpenRPC" : "SM_CloseRPC", RpcTarget.All);
            }

            // While it's open, anyone or anything that touches it goes in.
            if (open && now >= nextTouch)
            {
                nextTouch = now + 0.1f;
                if (Touching())
                    return;
            }
        }

        // The set is copied first because Ticking removes from it, and a HashSet cannot change
        // while it is being enumerated.
        if (state != State.Idle && ticking.Count > 0)
        {
            // No charm builds while it's busy.
            foreach (int id in new List<int>(ticking))
                Ticking(id, false);
        }

        switch (state)
        {
            case State.Idle:
                Approach(now, feet);
                // Enemies within reach are drawn to the trough and go in once close.
                if (now >= nextSuck)
                {
                    nextSuck = now + 0.1f;
                    Suck(feet);
                }

                break;
            case State.Eating:
            case State.Grinding:
                // While it eats, charmed enemies wait nearby.
                if (now >= nextSuck)
                {
                    nextSuck = now + 0.1f;
                    Suck(feet, true);
                }

                break;
        }
    }

    // The machine moves on. After a meal it waits for the crowd to drop off, so nobody
    // watches it float away. If nobody comes, it goes all the same.
    void Leave(float now, Vector3 feet)
    {
        bool busy = state != State.Idle;
        foreach (var (_, info) in Charm.All())
        {
            if (info.machine == this)
                busy = true;
        }

        // Leaving starts by setting the spawn timer to zero. Once the enemy reaches its Despawn
        // state, the parent is despawned here if it is still spawned.
        if (leaving && enemy.CurrentState == EnemyState.Despawn && enemy.EnemyParent && enemy.EnemyParent.Spawned)
        {
            enemy.EnemyParent.Despawn();
            return;
        }

        if (busy)
        {
            lastBusy = now;
            unseenFor = 0f;
            return;
        }

        if (leaving)
            return;
        var parent = enemy ? enemy.EnemyParent : null;
        if (!parent)
            return;

        if (now >= nextSeenCheck)
        {
            nextSeenCheck = now + 0.25f;
            seen = SeenByAnyone(feet);
        }

        // Seen is refreshed only every 0.25 s, and unseenFor grows only while unseen. After a meal
        // it needs AfterMeal seconds unseen without a break. Unfed, it needs IdleLeave seconds
        // since it was last busy and only has to be unseen at that moment.
        unseenFor = seen ? 0f : unseenFor + Time.deltaTime;
        bool ok = fed
            ? unseenFor >= Plugin.AfterMeal.Value
            : now - lastBusy > Plugin.IdleLeave.Value && !seen;
        if (!ok)
            return;
        leaving = true;
        Plugin.Log.LogInfo($"Singing Machine: moves on ({(fed ? "fed" : "no one came")}).");
        parent.SpawnedTimerSet(0f);
    }

    // Whether anyone can see it: up close from any side, or farther off, whatever they're
    // facing. Line of sight stops at map geometry, so nobody sees it through a wall.
    bool SeenByAnyone(Vector3 feet)
    {
        var at = feet + Vector3.up * 0.7f;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (!p || p.deadSet || p.isDisabled)
                continue;
            var head = p.transform.position + Vector3.up * 1.5f;
            float d = Vector3.Distance(head, at);
            // Within 6 m it counts as seen through walls too. From 6 to 30 m it needs a clear
            // line, and beyond that it is never seen.
            if (d < 6f)
                return true;
            if (d < 30f && !Physics.Linecast(head, at, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                return true;
        }

        return false;
    }

    // How far a point lies outside its near range or its room, with a small margin;
    // zero or less once it's inside. Anything on another floor counts as far outside.
    float Outside(Vector3 at, Vector3 feet)
    {
        // Example: NearRange 4 with a player 5 m away gives 1. If the player stands inside a room
        // volume and BeyondRoom is 1, the room gives -1, so the minimum counts them as inside.
        if (Mathf.Abs(at.y - feet.y) > 2.5f)
            return 999f;
        float outside = Flat(at, feet) - Plugin.NearRange.Value;
        foreach (var m in MyRooms(feet))
        {
            if (m)
                outside = Mathf.Min(outside, Vector3.Distance(m.ClosestPoint(at), at) - Plugin.BeyondRoom.Value);
        }

        return outside;
    }

    // How far its song carries: the near range, or out to the farthest corner of its
    // room with the margin, and a bit more.
    float Hearing()
    {
        var feet = Feet;
        float reach = Plugin.NearRange.Value;
        foreach (var m in MyRooms(feet))
        {
            if (!m)
                continue;
            var b = m.bounds;
            foreach (float x in new[] { b.min.x, b.max.x })
            {
                foreach (float z in new[] { b.min.z, b.max.z })
                    reach = Mathf.Max(reach, Flat(new Vector3(x, feet.y, z), feet) + Plugin.BeyondRoom.Value);
            }
        }

        // Example: NearRange 5, a room corner 8 m away and BeyondRoom 2 make 10, so the song
        // carries 11.5 m.
        return reach * 1.15f;
    }

    // The room volumes it sits in, found once a spawn and cached. An empty result caches too.
    Collider[] MyRooms(Vector3 feet)
    {
        // The rooms are found once a spawn, with a 0.3 m sphere half a metre above the feet, on all
        // layers, triggers included. The first result, even an empty one, is kept until the next
        // spawn.
        if (rooms == null)
        {
            var found = new List<Collider>();
            foreach (var m in Physics.OverlapSphere(feet + Vector3.up * 0.5f, 0.3f, -1, QueryTriggerInteraction.Collide))
            {
                if (m && m.GetComponentInParent<RoomVolume>())
                    found.Add(m);
            }

            rooms = found.ToArray();
        }

        return rooms;
    }

    // A local player charmed by this machine sees a warning; one the charm is building
    // on gets a warning too, unless it's eating or things are calm.
    void WarnMe()
    {
        var me = PlayerAvatar.instance;
        if (!me || me.deadSet || me.isDisabled || !SemiFunc.RunIsLevel())
            return;
        if (Charm.Is(me))
        {
            if (Charm.MachineOf(me) == this)
                Ui.Warning(1f);
            return;
        }

        if (!warnMe || state == State.Eating || state == State.Grinding ||
            Time.time < Charm.CalmUntil)
            return;
        Ui.Warning(1f, true);
    }

    void Ticking(int id, bool on)
    {
        // Add and Remove return false when nothing changes, so the warning RPC goes out only when
        // building starts or stops, even though this is called every frame.
        if (on ? !ticking.Add(id) : !ticking.Remove(id))
            return;
        Plugin.Log.LogInfo($"Singing Machine: charm {(on ? "starts" : "stops")} building on {(WhoIs(id) ? WhoIs(id).name : id.ToString())}.");
        Send("SM_WarnRPC", RpcTarget.All, id, on);
    }

    [PunRPC]
    public void SM_WarnRPC(int who, bool on)
    {
        var me = WhoIs(who);
        // Only the client whose player is named keeps the flag.
        if (me && me.isLocal)
            warnMe = on;
    }

    // Within the machine's room counts, not only within a walking distance of it:
    // a machine across a wide room would otherwise miss those in it.
    bool Reaches(Vector3 at, Vector3 feet, float range)
    {
        if (Mathf.Abs(at.y - feet.y) > 2.5f)
            return false;
        if (Flat(at, feet) < range)
            return true;
        // This shares the rooms cache with MyRooms and fills it the same way, whichever of the two
        // runs first.
        if (rooms == null)
        {
            var found = new List<Collider>();
            foreach (var m in Physics.OverlapSphere(feet + Vector3.up * 0.5f, 0.3f, -1, QueryTriggerInteraction.Collide))
            {
                if (m && m.GetComponentInParent<RoomVolume>())
                    found.Add(m);
            }

            rooms = found.ToArray();
        }

        foreach (var m in rooms)
        {
            if (!m)
                continue;
            // ClosestPoint returns the point itself when it lies inside the collider, so a
            // near-zero gap means the point is in the room.
            if ((m.ClosestPoint(at) - at).sqrMagnitude < 0.0001f)
                return true;
        }

        return false;
    }

    static float Flat(Vector3 a, Vector3 b)
    {
        // Vector3 is a struct, so zeroing y here leaves the caller's values untouched.
        a.y = b.y = 0f;
        return Vector3.Distance(a, b);
    }

    /// <summary>
    /// A missing player or view gives -1, which WhoIs turns back into null.
    /// </summary>
    static int Id(PlayerAvatar p) => p && p.photonView ? p.photonView.ViewID : -1;

    /// <summary>
    /// A player with no entry is not immune.
    /// </summary>
    bool Immune(PlayerAvatar p) => immuneUntil.TryGetValue(Id(p), out float until) && Time.time < until;

    // Pulls each nearby player after a time spent around it, not at once.
    void Approach(float now, Vector3 feet)
    {
        float tick = Time.deltaTime;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (!p || p.deadSet || p.isDisabled || Charm.Is(p) || Immune(p))
            {
                if (p)
                {
                    nearSince.Remove(Id(p));
                    Ticking(Id(p), false);
                }

                continue;
            }

            int id = Id(p);
            nearSince.TryGetValue(id, out float t);
            bool near = Outside(p.transform.position, feet) <= 0f;
            // Building counts from the moment they're near, so the warning goes out by itself.
            Ticking(id, near);
            // Near time builds at full rate and drains at half rate. With NearSeconds 4, a player
            // who stayed 3 s needs 6 s away before the count is gone.
            t = near ? t + tick : t - tick * 0.5f;
            if (t <= 0f)
                nearSince.Remove(id);
            else if (t >= Plugin.NearSeconds.Value)
            {
                nearSince.Remove(id);
                Ticking(id, false);
                Take(p);
            }
            else
                nearSince[id] = t;
        }
    }

    // Enemies in reach are charmed after a while: those on a navmesh are led to the
    // trough, the rest are pushed there, and each goes in once it's close.
    void Suck(Vector3 feet, bool wait = false)
    {
        var director = EnemyDirector.instance;
        enemyCharmed = false;
        if (!director || director.enemiesSpawned == null)
            return;
        foreach (var e in director.enemiesSpawned)
        {
            var en = e ? e.Enemy : null;
            if (!en || en == enemy || !e.Spawned || !en.HasRigidbody || !en.Rigidbody || !en.Rigidbody.rb)
                continue;
            if (en.HasHealth && en.Health && en.Health.dead)
                continue;
            if (en.GetComponent<MachineAI>() || en == mealEnemy)
                continue;
            var pos = en.Rigidbody.rb.position;
            float dist = Flat(pos, feet);
            enemyHeard.TryGetValue(en, out float heard);
            bool inReach = Reaches(pos, feet, Plugin.SuckRange.Value);
            // Suck runs every 0.1 s, so heard grows by about one per second in reach and drains at
            // half that out of reach. It is capped at the charm threshold, so one miss drops a
            // charmed enemy back below it.
            heard = inReach ? heard + 0.1f : heard - 0.05f;
            if (heard <= 0f)
                enemyHeard.Remove(en);
            else
                enemyHeard[en] = Mathf.Min(heard, Plugin.NearSeconds.Value * 0.5f);
            if (!inReach || heard < Plugin.NearSeconds.Value * 0.5f)
            {
                // Eyes off once it stops charming, even before it eats anything.
                if (Eyes.HasEnemy(en))
                    Send("SM_EnemyEyesRPC", RpcTarget.All, en.photonView ? en.photonView.ViewID : -1, false);
                continue;
            }

            if (!Eyes.HasEnemy(en))
                Send("SM_EnemyEyesRPC", RpcTarget.All, en.photonView ? en.photonView.ViewID : -1, true);
            enemyCharmed = true;
            // While it eats, a charmed one waits a few metres out from the trough.
            if (wait)
            {
                var away = pos - TroughWorld;
                away.y = 0f;
                // The wait spot is 3 m from the trough on the enemy's side. Within 0.1 m of the
                // trough, no side can be told, so forward is used.
                var waitAt = TroughWorld +
                             (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 3f;
                if (en.HasNavMeshAgent && en.NavMeshAgent)
                    Lure.Hold(en, waitAt);
                else if (en.HasStateStunned && en.StateStunned)
                    en.StateStunned.Set(0.5f);

                continue;
            }

            if (en.HasNavMeshAgent && en.NavMeshAgent)
            {
                Lure.Hold(en, TroughWorld);
                // The trough isn't on the navmesh, so test the enemy's own spot against it;
                // the agent stops a step short against its stopping distance.
                float spot = Vector3.Distance(pos, TroughWorld);
                float root = Vector3.Distance(en.transform.position, TroughWorld);
                if (spot < 2.5f && root < 3f)
                {
                    Plugin.Log.LogInfo($"Singing Machine: {en.name} reaches it ({spot:F1} m from the trough); eaten.");
                    Lure.Release(en);
                    EatEnemy(en);
                    return;
                }

                continue;
            }

            if (en.HasStateStunned && en.StateStunned)
                en.StateStunned.Set(0.5f);
            var r = en.Rigidbody.rb;
            var d = TroughWorld - pos;
            d.y = Mathf.Max(0f, d.y);
            // The force is scaled by mass, so every enemy is pulled at about 25 m/s². Only upward
            // pull is kept, so it never drives an enemy into the floor.
            r.AddForce(d.normalized * r.mass * 25f, ForceMode.Force);
            if (dist < 1.4f)
            {
                EatEnemy(en);
                return;
            }
        }
    }

    // Charms a player: they walk in alone, or, with another player close by, they fetch
    // that one and carry them over.
    void Take(PlayerAvatar p)
    {
        PlayerAvatar other = null;
        // Only a player closer than FetchRange can be fetched, and the nearest one wins.
        float otherDist = Plugin.FetchRange.Value;

        // Only one carrier at a time.
        if (!Charm.AnyCarrier())
        {
            foreach (var q in SemiFunc.PlayerGetList())
            {
                if (!q || q == p || q.deadSet || q.isDisabled || Charm.Is(q) || Immune(q))
                    continue;
                float d = Vector3.Distance(q.transform.position, p.transform.position);
                if (d >= otherDist)
                    continue;
                otherDist = d;
                other = q;
            }
        }

        if (other)
            Charmed(p, Charm.Mode.Carry, other);
        else
            Charmed(p, Charm.Mode.Walk);
    }

    void Charmed(PlayerAvatar p, Charm.Mode mode, PlayerAvatar other = null)
    {
        Plugin.Log.LogInfo($"Singing Machine: {p.name} is charmed ({mode}{(other ? ", for " + other.name : "")}).");
        Send("SM_CharmRPC", RpcTarget.All, Id(p), (int)mode, Id(other));
    }

    void Free(PlayerAvatar p, bool calm = false)
    {
        if (!p)
        {
            // Somebody left while charmed; drop the stale records.
            Charm.Prune();
            return;
        }

        immuneUntil[Id(p)] = Time.time + Plugin.Cooldown.Value;
        Plugin.Log.LogInfo($"Singing Machine: {p.name} is freed; on cooldown for {Plugin.Cooldown.Value:F0} s.");
        Send("SM_FreeRPC", RpcTarget.All, Id(p));
    }

    void SetState(State s, float seconds = 0f)
    {
        Plugin.Log.LogInfo($"Singing Machine: {state} -> {s}" +
                           (seconds > 0 ? $" for {seconds:F0} s" : "") +
                           (meal ? $" (meal: {meal.name})" : mealEnemy ? $" (meal: {mealEnemy.name})" : ""));
        state = s;
        // With no seconds given, stateUntil is the moment of the change.
        stateUntil = Time.time + seconds;
        Send("SM_StateRPC", RpcTarget.All, (int)s);
    }

    void Eat(PlayerAvatar p)
    {
        if (state == State.Eating || state == State.Grinding)
            return;
        meal = p;
        mealEnemy = null;
        open = false;
        // Anyone sent to carry this player is let go, since the player is already being eaten.
        foreach (var (charmed, info) in Charm.All())
        {
            if (info.other == p)
                Free(charmed, true);
        }

        SetState(State.Eating);
        Send("SM_EatRPC", RpcTarget.All, Id(p));
        StartCoroutine(Meal());
    }

    // A thrown player is eaten once they come down at the trough, or after a short wait
    // at the latest.
    System.Collections.IEnumerator Landing(PlayerAvatar p)
    {
        // A thrown player is eaten within 1.2 s even if they never reach the trough, as long as
        // they are alive and the machine is still idle.
        float until = Time.time + 1.2f;
        while (p && !p.deadSet && Time.time < until)
        {
            var at = p.isTumbling && p.tumble && p.tumble.rb ? p.tumble.rb.position : p.transform.position;
            if (Vector3.Distance(at, Mouth) < 1.6f)
                break;
            yield return null;
        }

        if (p && !p.deadSet && state == State.Idle)
            Eat(p);
    }

    [PunRPC]
    public void SM_ThrowRPC(int carrier, int victim) => Charm.Throw(WhoIs(carrier), WhoIs(victim), Mouth);

    void EatEnemy(Enemy e)
    {
        if (state == State.Eating || state == State.Grinding)
            return;
        meal = null;
        mealEnemy = e;
        open = false;
        SetState(State.Eating);
        Send("SM_EatRPC", RpcTarget.All, -1);
        StartCoroutine(Meal());
    }

    System.Collections.IEnumerator Meal()
    {
        bool done = false;
        try
        {
            yield return new WaitForSeconds(1.1f);
            Safe("close", () => Send("SM_CloseRPC", RpcTarget.All));
            yield return new WaitForSeconds(0.5f);
            SetState(State.Grinding, Plugin.GrindSeconds.Value);
            float grindEnd = Time.time + Plugin.GrindSeconds.Value;
            // Small hits every half second, then a final blow before the lid reopens.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(Plugin.GrindSeconds.Value / 0.5f));
            int enemyTick = 0;
            // enemyTick is a captured local; if this step throws, it stays 0 and the enemy is hurt
            // only by the final blow.
            Safe("enemy health", () => enemyTick = mealEnemy && mealEnemy.HasHealth && mealEnemy.Health
                ? Mathf.Max(1, Mathf.CeilToInt(mealEnemy.Health.health * 1.2f / ticks))
                : 0);
            // A tick every half second, so GrindDamage is per second. With 15, each tick deals 8.
            int playerTick = Mathf.Max(1, Mathf.CeilToInt(Plugin.GrindDamage.Value * 0.5f));
            while (Time.time < grindEnd)
            {
                Safe("grind", () => Hurt(playerTick, enemyTick));
                yield return new WaitForSeconds(0.5f);
            }

            Safe("finish", () => Hurt(9999, 99999));
            yield return new WaitForSeconds(0.3f);
            // The lid opens and the head is served at the trough.
            Safe("open", () => Send("SM_OpenRPC", RpcTarget.All));
            var p = meal;
            if (p)
            {
                float until = Time.time + 3f;
                PlayerDeathHead head;
                // Waits up to 3 s for the player's head to trigger and its timer to run out before
                // serving it.
                for (head = p.playerDeathHead; Time.time < until && (!head || !head.triggered || head.triggeredTimer > 0f); head = p ? p.playerDeathHead : null)
                    yield return null;
                if (head && head.physGrabObject && head.physGrabObject.rb)
                {
                    var pgo = head.physGrabObject;
                    // The front of the model faces along its negative forward axis.
                    var front = model ? -model.forward : Vector3.forward;
                    Safe("head", () => pgo.Teleport(TroughWorld + Vector3.up * 0.9f + front * 0.3f, Quaternion.LookRotation(front)));
                    // A physics step passes between the move and the push.
                    yield return new WaitForFixedUpdate();
                    Safe("head", () =>
                    {
                        if (pgo && pgo.rb)
                            pgo.rb.AddForce((front + Vector3.up) * 3.5f, ForceMode.Impulse);
                    });
                }
            }

            yield return new WaitForSeconds(1.2f);
            done = true;
        }
        // Not even a fault may leave it grinding with its lid shut forever.
        finally
        {
            // An exception thrown outside Safe ends the coroutine and still runs this block, with
            // done left false.
            if (!done)
                Plugin.Log.LogWarning("Singing Machine: a meal was cut short; it stops grinding.");
            Safe("end", () => Send("SM_CloseRPC", RpcTarget.All));
            Unpin();
            meal = null;
            mealEnemy = null;
            fed = true;
            if (state == State.Eating || state == State.Grinding)
                Safe("end", () => SetState(State.Idle));
        }
    }

    // While the lid is up, any player or enemy that touches the trough or its body is eaten.
    bool Touching()
    {
        bool Near(Vector3 at)
        {
            if (Vector3.Distance(at, TroughWorld) < 1.2f)
                return true;
            foreach (var c in body)
            {
                if (c && Vector3.Distance(c.ClosestPoint(at), at) < 0.45f)
                    return true;
            }

            return false;
        }

        // Unlike the rooms, the body is searched again for as long as nothing solid has been
        // found.
        if (body == null || body.Length == 0)
        {
            var found = new List<Collider>();
            foreach (var c in (model ? model : transform).GetComponentsInChildren<Collider>())
            {
                if (c && !c.isTrigger)
                    found.Add(c);
            }

            body = found.ToArray();
        }

        foreach (var p in SemiFunc.PlayerGetList())
        {
            // Carried players are skipped; they go in through the throw.
            if (!p || p.deadSet || p.isDisabled || Charm.Carried(p))
                continue;
            var at = p.isTumbling && p.tumble && p.tumble.rb ? p.tumble.rb.position : p.transform.position;
            // Two heights are sampled, so both low and tall parts of a player count.
            if (!Near(at + Vector3.up * 0.3f) && !Near(at + Vector3.up * 1.2f))
                continue;
            Plugin.Log.LogInfo($"Singing Machine: {p.name} touches it while it's open; eaten.");
            Eat(p);
            return true;
        }

        var director = EnemyDirector.instance;
        if (director && director.enemiesSpawned != null)
        {
            foreach (var e in director.enemiesSpawned)
            {
                var en = e ? e.Enemy : null;
                if (!en || en == enemy || !e.Spawned || en.GetComponent<MachineAI>())
                    continue;
                if (en.HasHealth && en.Health && en.Health.dead)
                    continue;
                var at = en.HasRigidbody && en.Rigidbody && en.Rigidbody.rb
                    ? en.Rigidbody.rb.position
                    : en.transform.position;
                if (!Near(at) && !Near(en.transform.position))
                    continue;
                Plugin.Log.LogInfo($"Singing Machine: {en.name} touches it while it's open; eaten.");
                Lure.Release(en);
                EatEnemy(en);
                return true;
            }
        }

        return false;
    }

    // Holds a swallowed enemy inside the body: its agent paused, its colliders ignoring
    // the machine's, its body kinematic and kept in place until the meal is over.
    void Pin(Enemy e)
    {
        if (e.HasNavMeshAgent && e.NavMeshAgent)
            e.NavMeshAgent.Disable(0.3f);
        var er = e.HasRigidbody ? e.Rigidbody : null;
        if (!er || !er.rb)
            return;
        // The pin is set up only once per enemy. Switching to another enemy first unpins the old
        // one, and the original kinematic flag is saved so Unpin can restore it.
        if (pinned != e)
        {
            Unpin();
            pinned = e;
            pinnedRb = er.rb;
            pinnedKinematic = er.rb.isKinematic;
            var host = enemy && enemy.EnemyParent ? enemy.EnemyParent.transform : transform;
            // Every pair of colliders made to ignore each other is recorded so Unpin can undo
            // exactly those.
            var ours = host.GetComponentsInChildren<Collider>(true);
            var theirs = (e.EnemyParent ? e.EnemyParent.transform : e.transform).GetComponentsInChildren<Collider>(true);
            foreach (var ec in theirs)
            {
                foreach (var oc in ours)
                {
                    if (!ec || !oc || ec == oc)
                        continue;
                    Physics.IgnoreCollision(ec, oc, true);
                    ignored.Add((ec, oc));
                }
            }

            er.rb.isKinematic = true;
        }

        // The short timeouts are renewed each host frame while the meal lasts, so they lapse soon
        // after pinning stops.
        er.DisableFollowPosition(0.3f, 5f);
        er.DisableFollowRotation(0.3f, 5f);
        er.rb.position = Inside;
        e.transform.position = Inside;
    }

    void Unpin()
    {
        // Pairs whose colliders have since been destroyed are skipped; the list is cleared either
        // way.
        foreach (var (a, b) in ignored)
        {
            if (a && b)
                Physics.IgnoreCollision(a, b, false);
        }

        ignored.Clear();
        if (pinnedRb)
            pinnedRb.isKinematic = pinnedKinematic;
        pinned = null;
        pinnedRb = null;
    }

    void Hurt(int player, int monster)
    {
        if (meal && !meal.deadSet && meal.playerHealth)
            meal.playerHealth.HurtOther(player, TroughWorld, false, SemiFunc.EnemyGetIndex(enemy), false);

        if (monster > 0 && mealEnemy && mealEnemy.HasHealth && mealEnemy.Health && !mealEnemy.Health.dead)
            mealEnemy.Health.Hurt(monster, Vector3.down);
    }

    /// <summary>
    /// A failing step is logged and swallowed, so the meal goes on to its end and the lid still
    /// reopens and closes.
    /// </summary>
    static void Safe(string what, System.Action a)
    {
        try
        {
            a();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Singing Machine: meal ({what}) failed: {e}");
        }
    }

    void Send(string rpc, RpcTarget to, params object[] args)
    {
        // In multiplayer the call goes through the PhotonView; otherwise the method is found by
        // name with reflection and invoked directly. GetMethod(string) sees only public methods,
        // so every name passed here must be a public method of this class, and the arguments must
        // match its parameters.
        if (SemiFunc.IsMultiplayer() && view)
            view.RPC(rpc, to, args);
        else
            GetType().GetMethod(rpc).Invoke(this, args);
    }

    PlayerAvatar WhoIs(int viewId)
    {
        if (viewId < 0)
            return null;
        var view = PhotonView.Find(viewId);
        return view ? view.GetComponent<PlayerAvatar>() : null;
    }

    [PunRPC]
    public void SM_StateRPC(int s)
    {
        var next = (State)s;
        bool grinding = next == State.Grinding;
        // The song loop plays only while grinding, and its range follows Hearing.
        Loop(ref song, "machine_song", grinding, 0.3f, Hearing());

        shake = grinding ? 1f : 0f;
        if (glow)
            glow.enabled = grinding;
        state = next;
    }

    // Starts or stops a looping sound on the machine.
    void Loop(ref AudioSource src, string clip, bool on, float vol, float range)
    {
        if (on && !src)
            src = Assets.Loop(Assets.LoadSound(clip), model ? model : transform, vol * Plugin.Volume.Value, range);
        if (!on && src)
        {
            Destroy(src.gameObject);
            src = null;
        }
    }

    [PunRPC]
    public void SM_CharmRPC(int who, int mode, int other)
    {
        var p = WhoIs(who);
        if (!p)
            return;
        Charm.Set(p, (Charm.Mode)mode, WhoIs(other), this);
    }

    [PunRPC]
    public void SM_FreeRPC(int who) => Charm.Clear(WhoIs(who));

    [PunRPC]
    public void SM_ReleaseAllRPC()
    {
        Charm.ClearAll();
        Eyes.ClearEnemies();
    }

    [PunRPC]
    public void SM_PickUpRPC(int carrier, int victim) => Charm.PickUp(WhoIs(carrier), WhoIs(victim));

    // A player asks the host to be let go.
    internal void AskFree(PlayerAvatar me)
    {
        // Clients cannot free themselves; the request goes to the host.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            SM_BreakRPC(Id(me));
        else if (view)
            view.RPC(nameof(SM_BreakRPC), RpcTarget.MasterClient, Id(me));
    }

    // A carried player gets out: the carrier drops them and they get a cooldown.
    // A charmed player is simply freed.
    [PunRPC]
    public void SM_BreakRPC(int who)
    {
        // Only the host keeps cooldowns and frees players.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        var p = WhoIs(who);
        if (!p)
            return;
        foreach (var (victim, info) in Charm.All())
        {
            // A carried player is dropped by the carrier and gets the cooldown.
            if (info.other == p && info.carrying)
            {
                Send("SM_DropRPC", RpcTarget.All, Id(victim));
                immuneUntil[who] = Time.time + Plugin.Cooldown.Value;
                return;
            }
        }

        if (Charm.Is(p))
            Free(p);
    }

    [PunRPC]
    public void SM_DropRPC(int carrier) => Charm.Drop(WhoIs(carrier));

    [PunRPC]
    public void SM_EatRPC(int who)
    {
        lidTarget = 90f;
        Assets.Play(Assets.LoadSound("machine_open"), model ? model : transform, Plugin.Volume.Value, 20f);
        var p = WhoIs(who);
        if (p)
            Charm.Swallow(p, this);
    }

    [PunRPC]
    public void SM_CloseRPC()
    {
        lidTarget = 0f;
        Assets.Play(Assets.LoadSound("machine_close"), model ? model : transform, Plugin.Volume.Value, 20f);
        Charm.Swallowed(this);
    }

    [PunRPC]
    public void SM_OpenRPC()
    {
        lidTarget = 90f;
        Assets.Play(Assets.LoadSound("machine_open"), model ? model : transform, 0.7f * Plugin.Volume.Value, 20f);
    }

    [PunRPC]
    public void SM_EnemyEyesRPC(int enemyView, bool on)
    {
        var v = enemyView >= 0 ? PhotonView.Find(enemyView) : null;
        var e = v ? v.GetComponent<Enemy>() : null;
        if (e)
            Eyes.Enemy(e, on);
    }

    // Where it's fed: the trough is the mouth.
    internal Vector3 Mouth => TroughWorld;
    internal bool Busy => state == State.Eating || state == State.Grinding;

    // Under the bowl, inside the body, where a swallowed enemy is kept.
    internal Vector3 Inside => TroughWorld - Vector3.up * 0.35f;

    void Visuals()
    {
        // The lid opens at 140°/s and shuts at 220°/s, so 90° takes about 0.64 s to open and 0.41
        // s to close.
        lidAngle = Mathf.MoveTowards(lidAngle, lidTarget, Time.deltaTime * (lidTarget > lidAngle ? 140f : 220f));
        if (lid)
        {
            float wobble = shake > 0f ? Mathf.Sin(Time.time * 47f) * 1.2f : 0f;
            lid.localRotation = Quaternion.Euler(0f, 0f, lidAngle + wobble);
        }

        if (!glow && model)
        {
            glow = new GameObject("Singing Machine Glow").AddComponent<Light>();
            glow.transform.SetParent(model, false);
            glow.transform.localPosition = new Vector3(0.6f, 1.6f, 0f);
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.12f, 0.1f);
            glow.range = 5f;
            glow.intensity = 1.6f;
            glow.shadows = LightShadows.None;
            glow.enabled = false;
        }

        if (glow && glow.enabled)
            glow.intensity = 1.2f + 0.6f * Mathf.Sin(Time.time * 6f);
    }

    void OnDisable()
    {
        Unpin();
        if (song)
            Destroy(song.gameObject);
        if (grind)
            Destroy(grind.gameObject);
        // Drop this machine's charm records so nobody is left stuck in one.
        Charm.Forget(this);
    }
}
