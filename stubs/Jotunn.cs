// Stand-in for the Jotunn modding library (it can't be had here): its version-check attribute, the
// prefab manager (the "game prefabs available" event, cloned prefabs) and the piece manager that makes
// a custom piece buildable from a build table, with the config types the plug-in fills in.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced = 0, EveryoneMustHaveMod = 2 }
    public enum VersionStrictness { None = 0, Patch = 3 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public string PieceTable { get; set; }
        public string[] Usage { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }

    public static class PieceTables { public const string Hammer = "Hammer"; }
    public static class PieceUsages { public const string Furniture = "Furniture"; }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        /// <summary>The prefab's Piece component (added when the prefab has none).</summary>
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab; Config = pieceConfig;
            Piece = piecePrefab.GetComponent<Piece>();
            if (!Piece) Piece = piecePrefab.AddComponent<Piece>();
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Raised when the game's prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> custom = new Dictionary<string, GameObject>();

        /// <summary>
        /// Host side: the real library raises OnVanillaPrefabsAvailable itself when the game's prefabs load;
        /// here the host calls this once they exist. Each handler runs once per call; a handler that throws
        /// is logged (as the library does) and the others still run.
        /// </summary>
        public void AnnounceVanillaPrefabs()
        {
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList().Cast<Action>() ?? Enumerable.Empty<Action>())
            {
                try { handler(); }
                catch (Exception e) { Main.Log.LogError("OnVanillaPrefabsAvailable handler failed: " + e); }
            }
        }

        /// <summary>A prefab this manager made, or else the game's prefab of that name (null when neither exists).</summary>
        public GameObject GetPrefab(string name)
        {
            if (custom.TryGetValue(name, out GameObject own) && own) return own;
            return ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        }

        /// <summary>A named copy of baseObject, kept aside as a prefab (not placed in the world).</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = Engine.Copy(baseObject, name, true, out _);
            custom[name] = clone;
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly Dictionary<string, CustomPiece> pieces = new Dictionary<string, CustomPiece>();

        /// <summary>
        /// Applies the piece's config to its Piece and makes the prefab buildable: added to the game's
        /// prefabs and listed in its build table. False (logged) for a prefab name already added (and not
        /// destroyed since, as a fresh world destroys the old prefabs), or when
        /// the table, crafting station or a required item can't be found.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            GameObject prefab = customPiece.PiecePrefab;
            PieceConfig cfg = customPiece.Config;
            if (pieces.TryGetValue(prefab.name, out CustomPiece added) && added.PiecePrefab) return Fail("Piece " + prefab.name + " was already added.");
            PieceTable table = GetPieceTable(cfg.PieceTable);
            if (!table) return Fail("Piece table " + cfg.PieceTable + " not found for " + prefab.name + ".");
            CraftingStation station = null;
            if (!string.IsNullOrEmpty(cfg.CraftingStation))
            {
                GameObject stationPrefab = PrefabManager.Instance.GetPrefab(cfg.CraftingStation);
                station = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
                if (!station) return Fail("Crafting station " + cfg.CraftingStation + " not found for " + prefab.name + ".");
            }
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig req in cfg.Requirements ?? Array.Empty<RequirementConfig>())
            {
                GameObject itemPrefab = PrefabManager.Instance.GetPrefab(req.Item);
                ItemDrop item = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (!item) return Fail("Item " + req.Item + " not found for " + prefab.name + ".");
                resources.Add(new Piece.Requirement { m_resItem = item, m_amount = req.Amount, m_amountPerLevel = req.AmountPerLevel, m_recover = req.Recover });
            }
            Piece piece = customPiece.Piece;
            if (cfg.Name != null) piece.m_name = cfg.Name;
            if (cfg.Description != null) piece.m_description = cfg.Description;
            if (cfg.Usage != null && cfg.Usage.Length > 0) piece.m_category = cfg.Usage[0];
            piece.m_craftingStation = station;
            piece.m_resources = resources.ToArray();
            ZNetScene.instance.AddPrefab(prefab);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            pieces[prefab.name] = customPiece;
            return true;
        }

        /// <summary>The build table of that name: "Hammer" is the game's "_HammerPieceTable"; any other name is taken as a prefab name.</summary>
        public PieceTable GetPieceTable(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name == PieceTables.Hammer ? "_HammerPieceTable" : name ?? "");
            return prefab ? prefab.GetComponent<PieceTable>() : null;
        }

        private static bool Fail(string message) { Main.Log.LogError(message); return false; }
    }
}
