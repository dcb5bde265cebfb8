// Stand-in for REPOLib (REPOLib.Objects.Sdk, REPOLib.Modules): enemy content and its registration with the EnemyDirector.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] EnemySetup _setup;
        [SerializeField] List<GameObject> _spawnObjects = new();
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    using REPOLib.Objects.Sdk;

    public static class Enemies
    {
        static readonly List<EnemySetup> registered = new();
        static bool patched;

        public static void RegisterEnemy(EnemyContent content)
        {
            var setup = content.Setup;
            // This stub only wraps each spawn object in a PrefabRef, while REPOLib also registers
            // those prefabs with the network so that Photon can spawn them.
            setup.spawnObjects = content.SpawnObjects.Select(o => new PrefabRef { Prefab = o }).ToList();
            if (!registered.Contains(setup)) registered.Add(setup);
            if (!patched)
            {
                patched = true;
                new Harmony("REPOLib").Patch(AccessTools.Method(typeof(EnemyDirector), "Awake"), postfix: new HarmonyMethod(typeof(Enemies), nameof(AddTo)));
            }
            if (EnemyDirector.instance) AddTo(EnemyDirector.instance);
            var parent = Parent(setup);
            BepInEx.Logging.Logger.CreateLogSource("  REPOLib").LogInfo($"Registered enemy \"{(parent ? parent.enemyName : setup.name)}\"");
        }

        static EnemyParent Parent(EnemySetup s) => s.spawnObjects.Select(r => r?.Prefab ? r.Prefab.GetComponent<EnemyParent>() : null).FirstOrDefault(p => p);

        // Postfix on EnemyDirector.Awake: every registered setup goes into the tier list of its EnemyParent, once.
        static void AddTo(EnemyDirector __instance)
        {
            foreach (var s in registered)
            {
                var p = Parent(s);
                var d = p ? p.difficulty : EnemyParent.Difficulty.Difficulty1;
                var tier = d == EnemyParent.Difficulty.Difficulty3 ? __instance.enemiesDifficulty3
                    : d == EnemyParent.Difficulty.Difficulty2 ? __instance.enemiesDifficulty2 : __instance.enemiesDifficulty1;
                if (!tier.Contains(s)) tier.Add(s);
            }
        }
    }
}
