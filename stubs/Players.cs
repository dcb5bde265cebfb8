// Stand-in for the game's player side and helpers (global namespace): plain players, tumbles, health, SemiFunc.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

// Follows in LateUpdate, after physics, before other LateUpdates.
[DefaultExecutionOrder(-100)]
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal, deadSet, isDisabled, isTumbling;
    public PlayerTumble tumble;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead playerDeathHead;
    public PhotonView photonView;
    public Rigidbody rb;
    internal static T Find<T>(T cur, Component c) where T : Object => cur ? cur : c.GetComponentInChildren<T>(true);
    // Also in Start, for content that sets isLocal or adds children after Awake.
    void Awake() => Fill();
    void Start() => Fill();
    void Fill()
    {
        if (isLocal) instance = this;
        tumble = Find(tumble, this); playerHealth = Find(playerHealth, this);
        playerAvatarVisuals = Find(playerAvatarVisuals, this); playerDeathHead = Find(playerDeathHead, this);
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!rb) rb = GetComponent<Rigidbody>();
    }
    void LateUpdate()
    {
        if (deadSet) return;
        var t = tumble ? tumble.rb : null;
        var body = t ? t.position : default;
        var pc = PlayerController.instance;
        if (isTumbling && t) transform.position = body;
        else if (isLocal && pc) transform.position = pc.transform.position;
        if (!t) return;
        if (isTumbling) t.position = body;   // the body may be our child: it stays where it lies
        else { t.position = transform.position; t.linearVelocity = Vector3.zero; }
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerEyes playerEyes;
    void Awake() => playerEyes = PlayerAvatar.Find(playerEyes, this);
}

public class PlayerEyes : MonoBehaviour { public Transform eyeLeft, eyeRight; }

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public PlayerAvatar playerAvatarScript;
    public float speed = 3f;
    float disabled, pushTime;
    Vector3 push;
    void Awake() { instance = this; if (!rb) rb = GetComponent<Rigidbody>(); }
    public void InputDisable(float time) => disabled = Mathf.Max(disabled, time);
    public void MoveForce(Vector3 direction, float amount, float time) { push = direction * amount; pushTime = time; }
    void Update()
    {
        if (!playerAvatarScript) playerAvatarScript = PlayerAvatar.instance;
        float dt = Time.deltaTime;
        var v = Vector3.zero;
        if (pushTime > 0f) { v += push * Mathf.Min(1f, pushTime / dt); pushTime -= dt; }
        if (disabled > 0f) disabled -= dt;
        else if (InputManager.instance)
        {
            var m = new Vector3(InputManager.instance.GetMovementX(true), 0f, InputManager.instance.GetMovementY(true));
            v += (m.magnitude > 1f ? m.normalized : m) * speed;
        }
        v.y = 0f;
        if (v != Vector3.zero) transform.position += v * dt;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public Rigidbody rb;
    public bool isTumbling;
    public float overrideTimer, stunTimer;
    float since;
    const float MinTime = 0.5f;
    PlayerAvatar Avatar => GetComponentInParent<PlayerAvatar>();
    void Awake() { if (!rb) rb = GetComponent<Rigidbody>(); }
    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        if (!isTumbling) { End(); return; }
        if (this.isTumbling) return;
        var a = Avatar;
        if (a && rb) { rb.position = a.transform.position; rb.linearVelocity = Vector3.zero; }
        this.isTumbling = true; since = Time.time;
        if (a) a.isTumbling = true;
    }
    public void TumbleOverrideTime(float time) => overrideTimer = time;
    public void TumbleStunTime(float time) => stunTimer = time;
    void Update()
    {
        overrideTimer = Mathf.Max(0f, overrideTimer - Time.deltaTime);
        stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
        if (isTumbling && overrideTimer <= 0f && stunTimer <= 0f && Time.time - since >= MinTime) End();
    }
    // The local player gets up where the body lies.
    void End()
    {
        if (!isTumbling) return;
        isTumbling = false;
        var a = Avatar;
        if (!a) return;
        a.isTumbling = false;
        var pc = PlayerController.instance;
        if (!a.isLocal || !pc || !rb) return;
        pc.transform.position = rb.position;
        if (pc.rb) pc.rb.linearVelocity = Vector3.zero;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    const float HeadTime = 0.5f;
    PlayerAvatar Avatar => GetComponentInParent<PlayerAvatar>();
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool unused)
    {
        var a = Avatar;
        if (health <= 0 || (a && a.deadSet)) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0 && a) Die(a);
    }
    // A plain hit, for the start and the tests.
    public void Hurt(int damage) => HurtOther(damage, transform.position, false, -1, false);
    void Die(PlayerAvatar a)
    {
        a.deadSet = true;
        var h = a.playerDeathHead;
        if (!h) return;
        var at = a.isTumbling && a.tumble && a.tumble.rb ? a.tumble.rb.position : a.transform.position;
        h.gameObject.SetActive(true);
        if (h.physGrabObject) h.physGrabObject.Teleport(at, h.transform.rotation);
        else h.transform.position = at;
        h.triggered = true; h.triggeredTimer = HeadTime;
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public bool triggered;
    public float triggeredTimer;
    public PhysGrabObject physGrabObject;
    void Awake() { if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>(); }
    void Update() => triggeredTimer = Mathf.Max(0f, triggeredTimer - Time.deltaTime);
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    void Awake() { if (!rb) rb = GetComponent<Rigidbody>(); }
    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position; transform.rotation = rotation;
        if (!rb) rb = GetComponent<Rigidbody>();
        if (rb) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
    }
}

public class PhysGrabObjectCollider : MonoBehaviour { }

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    // The last soft target, for the start to print.
    public Vector3 target;
    public GameObject targetObject;
    public int targetPriority;
    void Awake() => Instance = this;
    public void AimTargetSoftSet(Vector3 position, float inTime, float outTime, float strengthNoAim, GameObject obj, int priority)
    { target = position; targetObject = obj; targetPriority = priority; }
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    // The movement keys (x right, y forward): set by the start or a test.
    public Vector2 movement;
    void Awake() => instance = this;
    public float GetMovementX(bool raw) => movement.x;
    public float GetMovementY(bool raw) => movement.y;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() => Instance = this;
}

public class RoomVolume : MonoBehaviour { }

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;
    void Awake() => instance = this;
}

public class ItemGun : MonoBehaviour { public GameObject muzzleFlashPrefab, bulletPrefab; }

public static class SemiFunc
{
    // A setting for the start and the tests: single player by default.
    public static bool Multiplayer;
    /// <summary>
    /// In this stub the answer comes only from the static Multiplayer flag that the host sets, not
    /// from the game's own game mode, which is where the game's SemiFunc reads it.
    /// </summary>
    public static bool IsMultiplayer() => Multiplayer;
    public static bool IsMasterClientOrSingleplayer() => !Multiplayer || Photon.Pun.PhotonNetwork.IsMasterClient;
    /// <summary>
    /// This stub counts any present LevelGenerator as a level, whereas the game checks which level
    /// the current run is on.
    /// </summary>
    public static bool RunIsLevel() => LevelGenerator.Instance;
    // Readies a freshly spawned enemy: onto the navmesh under its EnemyParent, its body moved along.
    public static bool EnemySpawn(Enemy enemy)
    {
        if (!enemy) return false;
        var from = enemy.EnemyParent ? enemy.EnemyParent.transform.position : enemy.transform.position;
        var to = NavMesh.SamplePosition(from, out var hit, 1000f, NavMesh.AllAreas) ? hit.position : new Vector3(from.x, 0f, from.z);
        var shift = to - enemy.transform.position;
        var rb = enemy.HasRigidbody && enemy.Rigidbody ? enemy.Rigidbody.rb : null;
        enemy.transform.position = to;
        if (rb && !rb.transform.IsChildOf(enemy.transform)) { rb.position += shift; rb.linearVelocity = Vector3.zero; }
        return true;
    }
    public static List<PlayerAvatar> PlayerGetList() => Engine.All<PlayerAvatar>();
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "StaticGrabObject");
    public static int EnemyGetIndex(Enemy enemy)
    {
        var d = EnemyDirector.instance;
        var p = enemy ? enemy.EnemyParent : null;
        return d && p && d.enemiesSpawned != null ? d.enemiesSpawned.IndexOf(p) : -1;
    }
}
