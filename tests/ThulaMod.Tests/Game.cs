using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using ThulaMod;
using UnityEngine;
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
    }
}
