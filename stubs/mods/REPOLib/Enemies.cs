// Stand-in for the REPOLib library mod (not the real library), its enemy API: an enemy content asset of a bundle
// carries the enemy's setup and spawn objects; registering it makes the spawn objects network prefabs.
using System.Collections.Generic;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : Content
    {
        public EnemySetup Setup { get; set; }
        public List<GameObject> SpawnObjects { get; set; } = new List<GameObject>();
        public override void Initialize(Mod mod) => Enemies.RegisterEnemy(this);
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        static readonly List<EnemySetup> _enemies = new List<EnemySetup>();
        public static IReadOnlyList<EnemySetup> AllEnemies => _enemies;

        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            foreach (GameObject spawn in enemyContent.SpawnObjects) NetworkPrefabs.RegisterNetworkPrefab("Enemies/" + spawn.name, spawn);
            _enemies.Add(enemyContent.Setup);
        }
    }
}
