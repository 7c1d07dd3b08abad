/*
 * Test fixture that gives each test its own temporary working directory, optional config file,
 * captured console output, seeded random state and started world, then loads the plug-in onto a
 * host object and announces vanilla prefabs. Place spawns the throne and a player with foods, Use
 * interacts with it, and RunUntilDone and RunUntil advance frames against a time limit. Dispose
 * destroys the host, resets the engine and restores the console and working directory before
 * deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydaRia.Tests
{
    /// <summary>
    /// A fresh stand-in world in its own working directory, with the plug-in loaded as the example loads
    /// it (BaseUnityPlugin on a GameObject, then Jotunn's prefab announcement) and destroyed after.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Captured at construction so Dispose can restore them.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly StringWriter output = new StringWriter();
        public readonly string Dir = Directory.CreateTempSubdirectory("sydaria").FullName;
        public GameObject Host, Throne;
        public Player Player;
        public string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "obtezo.sydaria.cfg");
        public string Log => output.ToString();

        public World(string settings = null, bool load = true)
        {
            // Set before the config is written and the world starts, so relative paths used
            // afterwards resolve inside Dir.
            Environment.CurrentDirectory = Dir;
            if (settings != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, settings); }
            Console.SetOut(output);
            // A fixed seed keeps random outcomes repeatable between runs.
            UnityEngine.Random.InitState(3);
            Game.StartWorld();
            // Passing load false lets a test prepare the world before calling Load itself.
            if (load) Load();
        }

        public void Load()
        {
            Host = new GameObject("BepInEx_Manager");
            Host.AddComponent<Plugin>();
            PrefabManager.Instance.AnnounceVanillaPrefabs();
        }

        /// <summary>Places the throne at the origin facing +z and the local player in front of it with its foods.</summary>
        public Player Place(int foods = 2, float x = 0f, float z = 1.3f)
        {
            Throne = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Plugin.PrefabName), Vector3.zero, Quaternion.identity);
            // A yaw of 180 degrees turns the player toward −z, facing the throne at the origin
            // from z 1.3.
            Player = Game.SpawnPlayer(new Vector3(x, 0f, z), Quaternion.Euler(0f, 180f, 0f));
            for (int i = 0; i < foods; i++) Player.GetFoods().Add(new Player.Food { m_name = "food" + i });
            Engine.RunFrame();
            return Player;
        }

        public bool Use() => Throne.GetComponentInParent<Interactable>().Interact(Player, false, false);

        /// <summary>Runs frames until the seat, the exit and any flight have ended, then a little more.</summary>
        public void RunUntilDone(float limit = 60f)
        {
            // Stops when nothing is busy or limit seconds of game time pass, then runs one more
            // second.
            for (double end = Time.timeAsDouble + limit; Time.timeAsDouble < end && Busy;) Engine.RunFrame();
            Engine.Run(1f);
        }

        /// <summary>
        /// Unity's bool conversion makes a missing or destroyed component count as false.
        /// </summary>
        public bool Busy => Player.IsAttached() || Player.GetComponent<ExitMonitor>() || Player.GetComponent<LaunchCollisionMonitor>();

        public void RunUntil(Func<bool> condition, float limit = 30f)
        {
            for (double end = Time.timeAsDouble + limit; Time.timeAsDouble < end && !condition();) Engine.RunFrame();
            // Fails the test if the limit ran out before the condition held.
            Assert.True(condition());
        }

        public ZDO SeatZdo => Throne.GetComponent<ZNetView>().GetZDO();

        public static IEnumerable<GameObject> Named(string name) => Engine.objects.Where(g => g && g.name == name).ToList();

        public static GameObject Box(Vector3 center, Vector3 size)
        {
            BoxCollider box = new GameObject("box").AddComponent<BoxCollider>();
            box.transform.position = center; box.size = size;
            return box.gameObject;
        }

        public void Dispose()
        {
            // One frame after Destroy lets the host's destruction complete before the engine is
            // reset.
            if (Host) { UnityEngine.Object.Destroy(Host); Engine.RunFrame(); }
            Engine.Reset();
            Console.SetOut(console);
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(Dir, true);
        }
    }
}
