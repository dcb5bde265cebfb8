// Stand-in for the game's enemy side (global namespace): enemies, their parts and states, the director, plain.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

/// <summary>
/// Each EnemyParent holds one pooled Enemy. Spawn turns on its branch, draws a random spawned time,
/// fires the spawn state's OnSpawn and leaves the Enemy Idle. Update counts that time down to mark
/// the Enemy Despawn, and after Despawn a random wait spawns it again. Enemy looks up its parts
/// once in Awake, so parts added later are not seen. EnemyRigidbody pins the body to its target,
/// or, while following is off or the enemy is stunned, moves the enemy across the floor to the
/// body. The agent, stun and rigidbody timers count down by Time.deltaTime in Update.
/// EnemyDirector.Spawn instantiates a setup's prefabs, records and spawns each parent, and returns
/// the first.
/// </summary>
public enum EnemyState { None, Spawn, Idle, Roaming, Investigate, ChasePrepare, Chase, ChaseEnd, LookUnder, Stunned, Leave, Despawn }

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public EnemyState CurrentState;
    public bool HasNavMeshAgent { get; private set; }
    public EnemyNavMeshAgent NavMeshAgent { get; private set; }
    public bool HasRigidbody { get; private set; }
    public EnemyRigidbody Rigidbody { get; private set; }
    public bool HasHealth { get; private set; }
    public EnemyHealth Health { get; private set; }
    public bool HasStateStunned { get; private set; }
    public EnemyStateStunned StateStunned { get; private set; }
    public EnemyParent EnemyParent { get; private set; }
    public PhotonView photonView { get; private set; }
    void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        if (!CenterTransform) CenterTransform = transform;
        photonView = GetComponent<PhotonView>();
        HasNavMeshAgent = NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        HasRigidbody = Rigidbody = (EnemyParent ? EnemyParent.transform : transform).GetComponentInChildren<EnemyRigidbody>(true);
        HasHealth = Health = GetComponent<EnemyHealth>();
        HasStateStunned = StateStunned = GetComponent<EnemyStateStunned>();
    }
}

// The prefab root; its Enemy waits on an inactive child until spawned, and the same objects are reused.
public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName = "Enemy";
    public object enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin = 240f, SpawnedTimeMax = 300f, DespawnedTimeMin = 60f, DespawnedTimeMax = 120f;
    Enemy enemy;
    public Enemy Enemy => enemy ? enemy : enemy = GetComponentInChildren<Enemy>(true);
    public bool Spawned { get; private set; }
    public float SpawnedTimer { get; private set; }
    public float DespawnedTimer { get; private set; }
    void Awake() => enemy = GetComponentInChildren<Enemy>(true);
    // What is switched: the Enemy's object and the child of this root holding it (the same when the Enemy is a direct child).
    void Show(bool on)
    {
        var t = Enemy.transform;
        while (t.parent && t.parent != transform) t = t.parent;
        if (on) { t.gameObject.SetActive(true); Enemy.gameObject.SetActive(true); }
        else { Enemy.gameObject.SetActive(false); t.gameObject.SetActive(false); }
    }
    public void Spawn()
    {
        Spawned = true;
        SpawnedTimer = UnityEngine.Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        Enemy.CurrentState = EnemyState.Spawn;
        Show(true);
        var s = Enemy.GetComponent<EnemyStateSpawn>();
        if (s) s.OnSpawn.Invoke();
        Enemy.CurrentState = EnemyState.Idle;
    }
    public void Despawn()
    {
        if (!Spawned) return;
        Show(false);
        Spawned = false;
        DespawnedTimer = Mathf.Max(0.01f, UnityEngine.Random.Range(DespawnedTimeMin, DespawnedTimeMax));
    }
    public void SpawnedTimerSet(float time) => SpawnedTimer = time;
    void Update()
    {
        if (Spawned) { SpawnedTimer -= Time.deltaTime; if (SpawnedTimer <= 0f && Enemy) Enemy.CurrentState = EnemyState.Despawn; }
        else if (DespawnedTimer > 0f && (DespawnedTimer -= Time.deltaTime) <= 0f) Spawn();
    }
}

// The enemy's physical body: it follows its target unless following is switched off or the enemy is stunned;
// then physics moves it and the enemy is put where the body is.
public class EnemyRigidbody : MonoBehaviour
{
    public Transform followTarget;
    public Collider playerCollision;
    public bool gravity = true, stunFromFall = true, grabStun = true;
    public UnityEvent onGrabbed = new(), onGrabbedEnd = new(), onTouchPlayer = new(), onTouchPhysObject = new();
    Enemy e; Rigidbody body;
    float posOff, rotOff;
    public Enemy enemy
    {
        get { if (!e) { var p = GetComponentInParent<EnemyParent>(); e = p ? p.Enemy : GetComponentInParent<Enemy>(); } return e; }
    }
    public Rigidbody rb => body ? body : body = GetComponent<Rigidbody>();
    void Awake() { _ = enemy; _ = rb; }
    public void DisableFollowPosition(float time, float resetSpeed) => posOff = Mathf.Max(posOff, time);
    public void DisableFollowRotation(float time, float resetSpeed) => rotOff = Mathf.Max(rotOff, time);
    void Update()
    {
        posOff -= Time.deltaTime; rotOff -= Time.deltaTime;
        if (!enemy || !rb || !enemy.gameObject.activeInHierarchy) return;
        var et = enemy.transform;
        var target = followTarget ? followTarget : et;
        bool stunned = enemy.CurrentState == EnemyState.Stunned;
        if (posOff <= 0f && !stunned)
        {
            rb.isKinematic = false;
            rb.position = target.position;
            rb.linearVelocity = Vector3.zero;
        }
        else
        {
            var p = rb.position;
            var off = target.IsChildOf(et) ? target.position - et.position : Vector3.zero;
            // The controller stays on the floor; only its place across it follows the body.
            et.position = new Vector3(p.x - off.x, et.position.y, p.z - off.z);
            rb.position = p;
        }
        if (rotOff <= 0f && !stunned) rb.rotation = target.rotation;
    }
}

// Drives the UnityEngine.AI.NavMeshAgent on the Enemy's object: timed disable, stop and speed override.
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent { get; private set; }
    public float DefaultSpeed { get; private set; }
    public float DefaultAcceleration { get; private set; }
    float offTimer, stopTimer, overrideTimer;
    void Awake()
    {
        Agent = GetComponent<NavMeshAgent>();
        if (Agent) { DefaultSpeed = Agent.speed; DefaultAcceleration = Agent.acceleration; }
    }
    public bool IsDisabled() => !Agent.enabled;
    public void Enable() { offTimer = 0f; Agent.enabled = true; }
    public void Disable(float time) { offTimer = time; Agent.enabled = false; }
    public bool IsStopped() => Agent.isStopped;
    // Stopped for that time; 0 stops it for the current frame only.
    public void Stop(float time) { stopTimer = time; Agent.isStopped = true; }
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideTimer = time; Agent.speed = speed; Agent.acceleration = acceleration;
    }
    public bool SetDestination(Vector3 destination) => Agent.SetDestination(destination);
    void Update()
    {
        if (!Agent) return;
        float dt = Time.deltaTime;
        if (offTimer > 0f && (offTimer -= dt) <= 0f) Agent.enabled = true;
        if (stopTimer > 0f) stopTimer -= dt; else if (Agent.isStopped) Agent.isStopped = false;
        if (overrideTimer > 0f && (overrideTimer -= dt) <= 0f) { Agent.speed = DefaultSpeed; Agent.acceleration = DefaultAcceleration; }
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public bool dead;
    public UnityEvent onHurt = new(), onDeathStart = new(), onDeath = new(), onObjectHurt = new();
    public bool impactHurt = true;
    public int impactLightDamage = 5, impactMediumDamage = 10, impactHeavyDamage = 25;
    public Transform meshParent;
    int max;
    void Awake() => max = health;
    // The object is activated on each spawn: full health again.
    void OnEnable() { health = max; dead = false; }
    public void Hurt(int damage, Vector3 direction)
    {
        if (dead) return;
        health -= damage;
        onHurt.Invoke();
        if (health > 0) return;
        dead = true;
        onDeathStart.Invoke();
        onDeath.Invoke();
        var p = GetComponentInParent<EnemyParent>();
        if (p) p.Despawn();
    }
}

public class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new(); }
public class EnemyStateDespawn : MonoBehaviour { public bool StuckDespawn = true, ChaseDespawn = true; }
public class EnemyStateInvestigate : MonoBehaviour { public UnityEvent onInvestigateTriggered = new(); }
public class EnemyVision : MonoBehaviour { public UnityEvent onVisionTriggered = new(); }

public class EnemyStateStunned : MonoBehaviour
{
    float timer;
    public void Set(float time)
    {
        timer = time;
        var e = GetComponent<Enemy>();
        if (e) e.CurrentState = EnemyState.Stunned;
    }
    void Update()
    {
        if (timer <= 0f || (timer -= Time.deltaTime) > 0f) return;
        var e = GetComponent<Enemy>();
        if (e && e.CurrentState == EnemyState.Stunned) e.CurrentState = EnemyState.Idle;
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new(), enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
    public List<EnemyParent> enemiesSpawned = new();
    // Harmony patches this very method (REPOLib and the plugin hook it).
    void Awake() => instance = this;
    // For the level (the start and the tests): instantiates the setup's spawn objects at the point and spawns each EnemyParent.
    public EnemyParent Spawn(EnemySetup setup, Vector3 at)
    {
        EnemyParent first = null;
        foreach (var r in setup.spawnObjects)
        {
            if (r == null || !r.Prefab) continue;
            var p = Instantiate(r.Prefab, at, Quaternion.identity).GetComponent<EnemyParent>();
            if (!p) continue;
            enemiesSpawned.Add(p);
            p.Spawn();
            if (!first) first = p;
        }
        return first;
    }
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new();
    public RarityPreset rarityPreset;
}

[Serializable]
public class PrefabRef { public GameObject Prefab; }

public class RarityPreset : ScriptableObject { public float chance = 1f; }

// The Robe's own script; it only counts the frames it has run (Builder strips it from the machine).
public class EnemyRobe : MonoBehaviour
{
    public int frames;
    void Update() => frames++;
}
