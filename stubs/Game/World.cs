// Stand-in for the game's world and content (the game can't be had here): the host entry Game that
// builds a flat world with the game's managers and prefabs and spawns the local player, the text
// localization, the audio manager and the game's soft-referenced asset registry.
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>Host side: builds the world and spawns the player.</summary>
public static class Game
{
    private const int PlayerLayer = 9, PieceLayer = 10;

    /// <summary>
    /// A fresh world: flat ground with its top at y = 0, the network, audio and text managers, and the
    /// game's prefabs (piece_throne01, Player, piece_workbench, Wood, FineWood, _HammerPieceTable).
    /// </summary>
    public static void StartWorld()
    {
        Engine.Reset();
        BoxCollider ground = new GameObject("ground").AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, -5f, 0f); ground.size = new Vector3(20000f, 10f, 20000f);
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>(); main.AddComponent<AudioMan>();
        ZNetScene scene = main.AddComponent<ZNetScene>();
        Localization.instance = new Localization();
        AssetRegistry.assets[AssetID.Parse("0f5a6e59b3eb19f3ba0b7e7955445af0")] =
            new Shader("Particles/Standard Unlit2", true, "_Mode", "_SrcBlend", "_DstBlend", "_BlendOp", "_ZWrite", "_Color", "_MainTex");

        // The throne: a seat facing +z whose collider reaches 0.4 m in front of its origin.
        GameObject throne = Prefab("piece_throne01", PieceLayer);
        Transform attach = Child(throne, "attachpoint", new Vector3(0f, 0.5f, 0f));
        throne.AddComponent<ZNetView>();
        throne.AddComponent<Piece>().m_name = "$piece_throne";
        BoxCollider seatBox = throne.AddComponent<BoxCollider>();
        seatBox.center = new Vector3(0f, 0.7f, -0.05f); seatBox.size = new Vector3(0.9f, 1.4f, 0.9f);
        Chair chair = throne.AddComponent<Chair>();
        chair.m_name = "$piece_throne"; chair.m_useDistance = 2f; chair.m_attachPoint = attach; chair.m_detachOffset = new Vector3(0f, 0f, 1f);
        chair.m_attachAnimation = "attach_throne"; chair.m_hoverOffset = 1f;
        scene.AddPrefab(throne);

        GameObject player = Prefab("Player", PlayerLayer);
        player.AddComponent<ZNetView>();
        Rigidbody body = player.AddComponent<Rigidbody>();
        body.isKinematic = false; body.useGravity = true;
        CapsuleCollider capsule = player.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f); capsule.radius = 0.4f; capsule.height = 1.8f; capsule.direction = 1;
        player.AddComponent<Player>();
        scene.AddPrefab(player);

        GameObject bench = Prefab("piece_workbench", PieceLayer);
        bench.AddComponent<ZNetView>();
        bench.AddComponent<Piece>().m_name = "$piece_workbench";
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        BoxCollider benchBox = bench.AddComponent<BoxCollider>();
        benchBox.center = new Vector3(0f, 0.5f, 0f); benchBox.size = new Vector3(2f, 1f, 1f);
        scene.AddPrefab(bench);

        foreach (string name in new[] { "Wood", "FineWood" })
        {
            GameObject item = Prefab(name, 0);
            item.AddComponent<ZNetView>();
            item.AddComponent<ItemDrop>();
            scene.AddPrefab(item);
        }
        scene.AddPrefab(Prefab("_HammerPieceTable", 0).AddComponent<PieceTable>().gameObject);
    }

    /// <summary>Places a player at the point and makes it this peer's local player.</summary>
    public static Player SpawnPlayer(Vector3 position, Quaternion rotation)
    {
        Player player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player").GetComponent<Player>(), position, rotation);
        Player.m_localPlayer = player;
        return player;
    }

    private static GameObject Prefab(string name, int layer) => new GameObject(name, true) { layer = layer };

    private static Transform Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name) { layer = parent.layer };
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child.transform;
    }
}

/// <summary>Text localization: expands the key tokens the callers use.</summary>
public class Localization
{
    public static Localization instance { get; internal set; }
    public string Localize(string text) => text?.Replace("$KEY_Use", "E");
}

/// <summary>The audio manager, with the game's master mixer.</summary>
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }
    public AudioMixer m_masterMixer;
    private void Awake() { instance = this; m_masterMixer = new AudioMixer("Master", "SFX", "Music", "GUI"); }
}

namespace SoftReferenceableAssets
{
    /// <summary>A 128-bit asset id, written as 32 hex digits.</summary>
    public struct AssetID : IEquatable<AssetID>
    {
        private ulong high, low;
        public static bool TryParse(string text, out AssetID id)
        {
            id = default;
            return text != null && text.Length == 32
                && ulong.TryParse(text.AsSpan(0, 16), System.Globalization.NumberStyles.AllowHexSpecifier, null, out id.high)
                && ulong.TryParse(text.AsSpan(16), System.Globalization.NumberStyles.AllowHexSpecifier, null, out id.low);
        }
        internal static AssetID Parse(string text) => TryParse(text, out AssetID id) ? id : throw new FormatException(text);
        public bool Equals(AssetID other) => high == other.high && low == other.low;
        public override bool Equals(object other) => other is AssetID a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(high, low);
    }

    /// <summary>The game's assets that can be loaded by id.</summary>
    internal static class AssetRegistry
    {
        internal static readonly Dictionary<AssetID, UnityEngine.Object> assets = new Dictionary<AssetID, UnityEngine.Object>();
    }

    /// <summary>A counted reference to an asset: Asset is the asset while at least one Load is not released.</summary>
    public class SoftReference<T> where T : UnityEngine.Object
    {
        private readonly AssetID id;
        private int loads;
        public SoftReference(AssetID id) { this.id = id; }
        public T Asset => loads > 0 && AssetRegistry.assets.TryGetValue(id, out UnityEngine.Object asset) ? asset as T : null;
        public void Load() => loads++;
        public void Release() { if (loads > 0) loads--; }
    }
}
