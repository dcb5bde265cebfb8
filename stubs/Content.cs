// Stand-in for the game's own content (its prefabs, enemy setups, items and a level's objects), built in code
// as the game has them, for the start and the tests.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

public static class Content
{
    static GameObject store;
    static Shader shader;
    public static readonly Dictionary<string, EnemySetup> Setups = new();

    // The game's assets, made once and kept across levels as assets are.
    static void Load()
    {
        if (store) return;
        store = new GameObject("Game Content");
        store.SetActive(false);
        Object.DontDestroyOnLoad(store);
        shader = Shader.Create("Game/Standard", "_AlbedoTexture=t _AlbedoColor=c _NormalTexture=t _Smoothness=f _EmissionColor=c");
        Setups["Robe"] = Setup("Robe", Robe());
        Setups["Duck"] = Setup("Duck", Monster("Duck", eyes: true, nav: true));
        Setups["Floater"] = Setup("Floater", Monster("Floater", eyes: false, nav: false));
        var fx = new Material(Shader.Create("Game/Particles Unlit Additive", "_MainTex=t _TintColor=c _DstBlend=f1")) { name = "Gun Flash" };
        foreach (var gun in new[] { "Items/Item Gun Handgun", "Items/Item Gun Shotgun" })
        {
            var item = Child(store, gun.Substring(6));
            var flash = Child(store, "Muzzle Flash");
            flash.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = fx;
            item.AddComponent<ItemGun>().muzzleFlashPrefab = flash;
            Resources.Put(gun, item);
        }
    }

    static GameObject Child(GameObject parent, string name, float y = 0f)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent.transform, false);
        g.transform.localPosition = new Vector3(0f, y, 0f);
        return g;
    }

    static EnemySetup Setup(string name, GameObject prefab)
    {
        var s = ScriptableObject.CreateInstance<EnemySetup>();
        s.name = "Enemy - " + name;
        s.spawnObjects = new List<PrefabRef> { new PrefabRef { Prefab = prefab } };
        return s;
    }

    // An enemy as the game builds one: the parent, the controller with its states, and the body it steers.
    static Enemy Enemy(string name, int health, out GameObject body)
    {
        var root = Child(store, "Enemy - " + name);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name;
        parent.difficulty = EnemyParent.Difficulty.Difficulty2;
        parent.SpawnedTimeMin = parent.SpawnedTimeMax = 300f;
        parent.DespawnedTimeMin = parent.DespawnedTimeMax = 30f;
        var enable = Child(root, "Enable");
        enable.SetActive(false);
        var controller = Child(enable, name);
        var enemy = controller.AddComponent<Enemy>();
        controller.AddComponent<PhotonView>();
        foreach (var t in new[] { typeof(EnemyStateSpawn), typeof(EnemyStateDespawn), typeof(EnemyStateInvestigate), typeof(EnemyVision), typeof(EnemyStateStunned) })
            controller.AddComponent(t);
        controller.AddComponent<EnemyHealth>().health = health;
        enemy.CenterTransform = Child(controller, "Center", 1f).transform;
        body = Child(enable, "Rigidbody", 0.9f);
        // Damped, so a body that nothing pushes comes to rest as the game's do.
        var rb = body.AddComponent<Rigidbody>();
        rb.mass = 10f;
        rb.linearDamping = 6f;
        var erb = body.AddComponent<EnemyRigidbody>();
        erb.followTarget = Child(controller, "Follow", 0.9f).transform;
        var touch = Child(body, "Player Collision");
        touch.layer = LayerMask.NameToLayer("PlayerOnlyCollision");
        touch.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.6f, 0.8f);
        erb.playerCollision = touch.GetComponent<BoxCollider>();
        foreach (var part in new[] { "Head", "Torso" })
        {
            var limb = Child(body, part, part == "Head" ? 0.6f : 0f);
            limb.tag = "Phys Grab Object";
            limb.layer = LayerMask.NameToLayer("Enemy");
            limb.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 0.6f);
            limb.AddComponent<PhysGrabObjectCollider>();
        }
        var mesh = Child(body, "Mesh");
        mesh.AddComponent<MeshFilter>().sharedMesh = Cube();
        mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader) { name = name };
        return enemy;
    }

    static GameObject Robe()
    {
        var robe = Enemy("Robe", 200, out var body);
        var controller = robe.gameObject;
        controller.AddComponent<NavMeshAgent>();
        controller.AddComponent<EnemyNavMeshAgent>();
        controller.AddComponent<EnemyRobe>();
        body.AddComponent<Animator>();
        body.AddComponent<Light>();
        body.AddComponent<AudioSource>().playOnAwake = true;
        return robe.GetComponentInParent<EnemyParent>().gameObject;
    }

    static GameObject Monster(string name, bool eyes, bool nav)
    {
        var m = Enemy(name, 100, out var body);
        if (nav) { m.gameObject.AddComponent<NavMeshAgent>().speed = 2f; m.gameObject.AddComponent<EnemyNavMeshAgent>(); }
        if (eyes)
            foreach (var side in new[] { "Eye L", "Eye R" })
            {
                var eye = Child(body, side, 0.7f);
                eye.transform.localPosition = new Vector3(side == "Eye L" ? -0.1f : 0.1f, 0.7f, 0.3f);
                eye.AddComponent<MeshFilter>().sharedMesh = Cube();
                eye.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader);
                eye.transform.localScale = Vector3.one * 0.1f;
            }
        return m.GetComponentInParent<EnemyParent>().gameObject;
    }

    static Mesh Cube()
    {
        var m = new Mesh { name = "Cube" };
        var v = new List<Vector3>();
        for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f));
        m.vertices = v.ToArray();
        m.triangles = new[] { 0, 1, 2, 1, 3, 2, 4, 6, 5, 5, 6, 7 };
        m.RecalculateBounds();
        return m;
    }

    // Opens a level: the room the machine stands in, the level's managers, and the director, which lists the
    // game's enemies (without the Robe when robe is false) and wakes last, as the game's does.
    public static EnemyDirector Level(bool robe = true)
    {
        Load();
        Engine.Reset();
        var level = new GameObject("Level");
        level.AddComponent<LevelGenerator>().Generated = true;
        level.AddComponent<InputManager>();
        level.AddComponent<CameraAim>();
        var mixer = new AudioMixer { name = "Master" };
        level.AddComponent<AudioManager>().SoundMasterGroup = mixer.AddGroup("Master");
        mixer.AddGroup("Sound Effects");
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.transform.position = new Vector3(0f, 8f, -10f);
        var room = new GameObject("Room") { layer = LayerMask.NameToLayer("RoomVolume") };
        room.AddComponent<RoomVolume>();
        var box = room.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(12f, 4f, 12f);
        box.center = new Vector3(0f, 2f, 0f);
        var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Default") };
        wall.AddComponent<BoxCollider>().size = new Vector3(0.3f, 4f, 12f);
        wall.transform.position = new Vector3(6.2f, 2f, 0f);
        var directorObject = new GameObject("Enemy Director");
        directorObject.SetActive(false);
        var director = directorObject.AddComponent<EnemyDirector>();
        director.enemiesDifficulty1 = new List<EnemySetup> { Setups["Duck"] };
        director.enemiesDifficulty2 = new List<EnemySetup> { Setups["Floater"] };
        director.enemiesDifficulty3 = new List<EnemySetup>();
        if (robe) director.enemiesDifficulty2.Add(Setups["Robe"]);
        directorObject.SetActive(true);
        return director;
    }

    // A player: the avatar everyone sees and, for the local one, the controller that moves it.
    public static PlayerAvatar Player(string name, Vector3 at, bool local)
    {
        var root = new GameObject(name) { layer = LayerMask.NameToLayer("Player") };
        root.SetActive(false);
        root.transform.position = at;
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.isLocal = local;
        root.AddComponent<PhotonView>();
        root.AddComponent<Rigidbody>().isKinematic = true;
        root.AddComponent<PlayerHealth>();
        var visuals = Child(root, "Visuals").AddComponent<PlayerAvatarVisuals>();
        var eyes = Child(visuals.gameObject, "Eyes", 1.5f).AddComponent<PlayerEyes>();
        eyes.eyeLeft = Child(eyes.gameObject, "Eye Left").transform;
        eyes.eyeRight = Child(eyes.gameObject, "Eye Right").transform;
        visuals.playerEyes = eyes;
        Child(root, "Tumble").AddComponent<Rigidbody>().gameObject.AddComponent<PlayerTumble>();
        var head = Child(root, "Death Head");
        head.AddComponent<Rigidbody>();
        head.AddComponent<PhysGrabObject>();
        head.AddComponent<PlayerDeathHead>();
        if (local)
        {
            var pc = new GameObject("Player Controller");
            pc.transform.position = at;
            pc.AddComponent<Rigidbody>().isKinematic = true;
            pc.AddComponent<PlayerController>().playerAvatarScript = avatar;
        }
        root.SetActive(true);
        return avatar;
    }

    // The level spawns an enemy by its setup's name, as its director does.
    public static EnemyParent Spawn(string setup, Vector3 at)
    {
        var d = EnemyDirector.instance;
        foreach (var list in new[] { d.enemiesDifficulty1, d.enemiesDifficulty2, d.enemiesDifficulty3 })
            foreach (var s in list)
                if (s && s.name == setup) return d.Spawn(s, at);
        return null;
    }
}
