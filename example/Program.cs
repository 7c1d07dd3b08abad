// The host's part, as the game with BepInEx does it: starts the stand-in game, loads the plug-in,
// lets Jotunn announce the game's prefabs, places the throne, spawns the local player in front of it,
// uses the throne and runs frames until the seat, the exit and any flight have ended.
using System;
using System.Linq;
using Jotunn.Managers;
using SydaRia;
using UnityEngine;

Game.StartWorld();
GameObject bepinex = new GameObject("BepInEx_Manager");
bepinex.AddComponent<Plugin>();
PrefabManager.Instance.AnnounceVanillaPrefabs();
foreach (Piece piece in PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Select(p => p.GetComponent<Piece>()))
    Console.WriteLine("Hammer piece: " + piece.m_name + " (" + piece.m_category + ", at " + piece.m_craftingStation.m_name + "): "
        + string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount + (r.m_recover ? " (recovered)" : ""))));

GameObject throne = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Plugin.PrefabName), Vector3.zero, Quaternion.identity);
Player player = Game.SpawnPlayer(new Vector3(0f, 0f, 1.3f), Quaternion.Euler(0f, 180f, 0f));
player.GetFoods().Add(new Player.Food { m_name = "CookedMeat" });
player.GetFoods().Add(new Player.Food { m_name = "Honey" });
Engine.RunFrame();

Console.WriteLine("Hover: " + throne.GetComponentInParent<Hoverable>().GetHoverText().Replace("\n", " | "));
throne.GetComponentInParent<Interactable>().Interact(player, false, false);
for (double end = Time.timeAsDouble + 60d; Time.timeAsDouble < end
    && (player.IsAttached() || player.GetComponent<ExitMonitor>() || player.GetComponent<LaunchCollisionMonitor>());)
    Engine.RunFrame();
Engine.Run(3f);

Console.WriteLine("Foods left: " + player.GetFoods().Count + "; health: " + player.GetHealth() + "; player at " + player.transform.position + " after " + Time.time.ToString("F2") + " s");
UnityEngine.Object.Destroy(bepinex);
Engine.RunFrame();
