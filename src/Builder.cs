using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.Events;

namespace SingingMachine
{
    /// <summary>Puts the Singing Machine into the game. The body is REPO's Robe with everything
    /// theatrical stripped off; the machine itself is a lid-and-base model loaded from the embedded assets.</summary>
    internal static class Builder
    {
        public const string PrefabName = "Enemy - Singing Machine";
        public static EnemySetup Setup;

        static bool tried;

        internal const float Height = 1.27f;

        // The lid's hinge point in the model's own space.
        internal static readonly Vector3 Hinge = new Vector3(-0.5165f, 0.8906f, 0f);
        internal static readonly Vector3 Trough = new Vector3(0.25f, 0.75f, 0f);

        public static void BuildAndRegister(EnemyDirector director)
        {
            // The flag is set before any work, so a throw below is not retried on later calls.
            if (tried) return;
            tried = true;

            // All three difficulty lists are searched, and the first setup whose name contains
            // "Robe" is taken.
            EnemySetup robe = director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3)
                .FirstOrDefault(s => s && s.name.Contains("Robe"));
            if (robe == null) throw new Exception("Could not find REPO's Robe enemy to build on. The game may have been updated.");

            // Only a spawn object carrying an EnemyParent is used.
            GameObject source = robe.spawnObjects.Select(r => r?.Prefab).FirstOrDefault(p => p && p.GetComponent<EnemyParent>());
            if (source == null) throw new Exception("The Robe enemy has no prefab.");

            // --- Prefab ---
            var container = new GameObject("Singing Machine Prefabs");
            // The clone sits under an inactive container so its scripts do not run. The hide flags
            // and DontDestroyOnLoad keep it across scene loads.
            container.SetActive(false);
            container.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(container);

            GameObject prefab = UnityEngine.Object.Instantiate(source, container.transform);
            prefab.name = PrefabName;

            var parent = prefab.GetComponent<EnemyParent>();
            var enemy = prefab.GetComponentInChildren<Enemy>(true);
            var erb = prefab.GetComponentInChildren<EnemyRigidbody>(true);
            if (!enemy || !erb) throw new Exception("The Robe prefab is missing its Enemy or EnemyRigidbody.");

            // Grab its look before the Robe's appearance script goes.
            Material robeMat = prefab.GetComponentsInChildren<Renderer>(true)
                .Where(r => r is not ParticleSystemRenderer).Select(r => r.sharedMaterial).FirstOrDefault(m => m);

            // Strip the Robe's own scripts while keeping its roaming AI.
            foreach (var mb in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb && mb.GetType().Name.StartsWith("EnemyRobe"))
                    UnityEngine.Object.DestroyImmediate(mb);

            // The Robe's animators and renderers stay on the prefab but are switched off, and the
            // model built below supplies the look.
            foreach (var anim in prefab.GetComponentsInChildren<Animator>(true)) anim.enabled = false;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            // Switch off the Robe's lights and keep its sounds from playing on their own.
            foreach (var light in prefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
            // The sources are kept but no longer start on their own when spawned.
            foreach (var src in prefab.GetComponentsInChildren<AudioSource>(true)) src.playOnAwake = false;

            // Never despawn when stuck or chasing.
            var despawn = enemy.GetComponent<EnemyStateDespawn>();
            if (despawn) { despawn.StuckDespawn = false; despawn.ChaseDespawn = false; }

            // Clear the Robe's spawn, vision and investigate events.
            var spawnState = enemy.GetComponent<EnemyStateSpawn>();
            if (spawnState) spawnState.OnSpawn = new UnityEvent();
            var vision = enemy.GetComponent<EnemyVision>();
            if (vision) vision.onVisionTriggered = new UnityEvent();
            var investigate = enemy.GetComponent<EnemyStateInvestigate>();
            if (investigate) investigate.onInvestigateTriggered = new UnityEvent();

            // Its own health and impact damage, without the Robe's hurt and death events.
            var health = enemy.GetComponent<EnemyHealth>();
            if (health)
            {
                health.onHurt = new UnityEvent();
                health.onDeathStart = new UnityEvent();
                health.onDeath = new UnityEvent();
                health.onObjectHurt = new UnityEvent();
                health.health = Plugin.Health.Value;
                health.impactHurt = true;
                health.impactLightDamage = 0;
                health.impactMediumDamage = 5;
                health.impactHeavyDamage = 20;
            }

            // Clear every UnityEvent on the Robe's rigidbody.
            foreach (var field in typeof(EnemyRigidbody).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (field.FieldType == typeof(UnityEvent)) field.SetValue(erb, new UnityEvent());

            RebuildBody(erb);

            // The machine's visible model, carried by the rigidbody.
            GameObject model = BuildModel(robeMat, erb.transform, out Transform lid);
            // meshParent now points at the new model rather than the Robe's hidden meshes.
            if (health) health.meshParent = model.transform;

            // All of the machine's own behaviour.
            var ai = enemy.gameObject.AddComponent<MachineAI>();
            ai.model = model.transform;
            ai.lid = lid;

            // --- Presets ---
            parent.enemyName = "Singing Machine";
            parent.enemyNameLocalized = null;
            // Config tiers 1..3 map to enum values 0..2. Out-of-range values are clamped, so 5
            // becomes tier 3.
            parent.difficulty = (EnemyParent.Difficulty)(Mathf.Clamp(Plugin.Difficulty.Value, 1, 3) - 1);
            parent.SpawnedTimeMin = 3000f;
            parent.SpawnedTimeMax = 3600f;
            parent.DespawnedTimeMin = 60f;
            parent.DespawnedTimeMax = 90f;

            // This is a copy, so the Robe's own setup and rarity stay untouched.
            Setup = UnityEngine.Object.Instantiate(robe);
            Setup.name = PrefabName;
            var rarity = ScriptableObject.CreateInstance<RarityPreset>();
            rarity.name = "Rarity - Singing Machine";
            rarity.chance = Plugin.Rarity.Value;
            Setup.rarityPreset = rarity;

            UnityEngine.Object.DontDestroyOnLoad(Setup);
            UnityEngine.Object.DontDestroyOnLoad(rarity);

            var content = ScriptableObject.CreateInstance<EnemyContent>();
            // These EnemyContent fields are private, so they are reached by name through
            // reflection. If a field by that name is missing, this throws.
            AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
            AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { prefab });
            Enemies.RegisterEnemy(content);

            Plugin.Log.LogInfo($"Registered the Singing Machine (difficulty tier {Plugin.Difficulty.Value}).");
        }

        /// <summary>Gives the Robe a machine-shaped body: a single solid collider that always stands upright.</summary>
        private static void RebuildBody(EnemyRigidbody erb)
        {
            Transform body = erb.transform;

            // The limb colliders are what tip it over; replace them with one sensible box.
            int layer = -1;
            foreach (var col in body.GetComponentsInChildren<Collider>(true))
            {
                // Only solid grab colliders are removed; triggers and the player-collision
                // collider stay. The layer of the first removed collider is reused for the new
                // box.
                if (col.isTrigger || col == erb.playerCollision || !col.CompareTag("Phys Grab Object")) continue;
                if (layer < 0) layer = col.gameObject.layer;
                var owner = col.gameObject;
                UnityEngine.Object.DestroyImmediate(col);
                // PhysGrabObjectCollider is removed only once its object has no collider left.
                if (!owner.GetComponent<Collider>()) { var c = owner.GetComponent<PhysGrabObjectCollider>(); if (c) UnityEngine.Object.DestroyImmediate(c); }
            }
            // If no collider was removed, the PhysGrabObject layer is used.
            if (layer < 0) layer = LayerMask.NameToLayer("PhysGrabObject");

            var box = new GameObject("Singing Machine Body") { layer = layer, tag = "Phys Grab Object" };
            box.transform.SetParent(body, false);
            var collider = box.AddComponent<BoxCollider>();
            // The box is 2 wide, Height tall and 0.85 deep, and spans from 0.635 below the body to
            // 0.635 above it.
            collider.size = new Vector3(2f, Height, 0.85f);
            collider.center = new Vector3(-0.1f, 0f, 0f);
            box.AddComponent<PhysGrabObjectCollider>();

            erb.gravity = true;
            erb.stunFromFall = false;
            erb.grabStun = false;

            var enemyRoot = erb.enemy ? erb.enemy.transform : null;
            // Only a follow target inside this enemy is moved, to half the height plus 0.05, which
            // is 0.685 above the enemy root.
            if (erb.followTarget && enemyRoot && erb.followTarget.IsChildOf(enemyRoot))
                erb.followTarget.position = enemyRoot.position + Vector3.up * (Height * 0.5f + 0.05f);

            // Physics never rotates the body, so it stays upright; it is heavy and strongly damped.
            var rb = body.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ | RigidbodyConstraints.FreezeRotationY;
                rb.linearDamping = 6f;
                // The mass is never below 40, even if the Robe's body was lighter.
                rb.mass = Mathf.Max(rb.mass, 40f);
                // Kept on the centre line so the base turns on the spot rather than making the box swing about a corner.
                rb.centerOfMass = Vector3.zero;
            }
        }

        private static GameObject BuildModel(Material baseMat, Transform body, out Transform lid)
        {
            int layer = body.gameObject.layer;
            var root = new GameObject("Singing Machine Model") { layer = layer };
            root.transform.SetParent(body, false);
            // Half the height down puts the model's origin at the bottom of the box.
            root.transform.localPosition = new Vector3(0f, -Height * 0.5f, 0f);

            var baseObj = new GameObject("Base") { layer = layer };
            baseObj.transform.SetParent(root.transform, false);
            baseObj.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh("machine_base");
            baseObj.AddComponent<MeshRenderer>().sharedMaterial = Assets.MakeMaterial(baseMat, "Singing Machine", Assets.LoadTexture("machine_base_albedo"), 0.35f);

            var lidObj = new GameObject("Lid") { layer = layer };
            lidObj.transform.SetParent(root.transform, false);
            // The lid's origin sits on Hinge, so rotating its transform swings the lid about the
            // hinge.
            lidObj.transform.localPosition = Hinge;
            lidObj.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh("machine_lid");
            lidObj.AddComponent<MeshRenderer>().sharedMaterial = Assets.MakeMaterial(baseMat, "Singing Machine Lid", Assets.LoadTexture("machine_lid_albedo"), 0.35f);
            lid = lidObj.transform;

            return root;
        }
    }
}
