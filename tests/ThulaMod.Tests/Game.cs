using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using ThulaMod;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// The game is one world per process, so the tests take turns in it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThulaMod.Tests
{
    /// <summary>The host, loaded once: BepInEx adds ThulaPlugin to a GameObject, then the game loads.</summary>
    static class Game
    {
        public static readonly string Log = Capture(() =>
        {
            new GameObject("BepInEx_Manager").AddComponent<ThulaPlugin>();
            RoR2Application.Load();
        });

        /// <summary>The folder that holds the plug-in's dll, its bundle and its audio.</summary>
        public static readonly string PluginDir = Path.GetDirectoryName(typeof(ThulaPlugin).Assembly.Location);

        public static readonly SurvivorDef Thula = ContentManager.survivorDefs.First(s => s.name == "Thula");

        public static string Capture(Action run)
        {
            var old = System.Console.Out;
            var lines = new StringWriter();
            System.Console.SetOut(lines);
            try { run(); } finally { System.Console.SetOut(old); }
            return lines.ToString();
        }

        /// <summary>Loads a copy of the plug-in's dll from a folder of its own, which prepare fills,
        /// as BepInEx loads a plug-in from its folder; returns what it logged.</summary>
        public static string LoadCopy(Action<string> prepare)
        {
            var dir = Directory.CreateTempSubdirectory("thula").FullName;
            var dll = Path.Combine(dir, "ThulaMod.dll");
            File.Copy(typeof(ThulaPlugin).Assembly.Location, dll);
            prepare(dir);
            var plugin = Assembly.LoadFile(dll).GetType(typeof(ThulaPlugin).FullName);
            return Capture(() => new GameObject("BepInEx_Manager").AddComponent(plugin));
        }

        public static void CopyBundle(string dir)
        {
            foreach (var file in Directory.GetFiles(Path.Combine(PluginDir, "thula"), "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(dir, Path.GetRelativePath(PluginDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }
    }

    /// <summary>A test's bodies in the running stage, destroyed when it ends.</summary>
    public abstract class Arena : IDisposable
    {
        readonly List<CharacterBody> spawned = new();

        /// <summary>Thula as the local player at the origin, facing +z.</summary>
        protected CharacterBody Thula(Loadout loadout = null) =>
            Spawn(Game.Thula.bodyPrefab, TeamIndex.Player, Vector3.zero, loadout, player: true);

        protected CharacterBody Enemy(float x, float z, bool boss = false, float health = 110f)
        {
            var e = Spawn(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion(),
                TeamIndex.Monster, new Vector3(x, 0, z), boss: boss);
            e.baseMaxHealth = health;
            e.RecalculateStats();
            e.healthComponent.health = health;
            return e;
        }

        CharacterBody Spawn(GameObject prefab, TeamIndex team, Vector3 at, Loadout loadout = null, bool boss = false, bool player = false)
        {
            var body = Stage.Spawn(prefab, team, at, Vector3.forward, loadout, boss, player);
            spawned.Add(body);
            return body;
        }

        public void Dispose()
        {
            foreach (var b in spawned) UnityEngine.Object.Destroy(b.gameObject);
        }
    }
}
