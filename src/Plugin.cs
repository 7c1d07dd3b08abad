/*
 * Boots the mod by checking that two non-public game members it relies on exist, binding the
 * effects settings into static fields, applying the Harmony patch classes and deferring the throne
 * piece until vanilla prefabs load. RegisterPiece clones the vanilla throne and swaps its Chair
 * for a RoyalFlushSeat that carries over the seating settings. ClearLocalFood is the static entry
 * that empties the local player's food. OnDestroy cancels any running seat sequence before
 * removing patches and disposing presentation and configuration.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SydaRia
{
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInPlugin(Guid, "SydaRia", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "obtezo.sydaria";
        public const string Version = "0.2.21";
        public const string PrefabName = "SydaRia_Throne";
        /// <summary>
        /// Resolved once at type load by exact signature. It is null when the private
        /// UpdateFood(float, bool) overload is absent, and Awake turns that into a hard failure.
        /// </summary>
        private static readonly MethodInfo UpdateFood = typeof(Player).GetMethod("UpdateFood", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(float), typeof(bool) }, null);
        /// <summary>
        /// Static copies of the entries owned by the EffectsConfiguration instance, so other
        /// classes can read settings without a plugin reference; they stay unset until Awake runs.
        /// </summary>
        internal static ConfigEntry<bool> FartSound, GreenCloud, FlightDamage;
        internal static ConfigEntry<float> EjectionForce, LaunchAngle;
        internal static ManualLogSource Log;
        private GameObject throne;
        private EffectsConfiguration effects;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            // Throwing here aborts Awake before any patch or piece registration, so nothing of the
            // mod is left half-installed.
            if (UpdateFood == null || UpdateFood.ReturnType != typeof(void)) throw new NotSupportedException("Verified Player.UpdateFood(float,bool) API unavailable; no piece registered.");
            if (!ExitPlacement.ApiAvailable) throw new NotSupportedException("Verified Player.m_detachOffset field unavailable; no piece registered.");
            effects = new EffectsConfiguration(Config);
            FartSound = effects.FartSound; GreenCloud = effects.GreenCloud; FlightDamage = effects.FlightDamage; EjectionForce = effects.EjectionForce; LaunchAngle = effects.LaunchAngle;
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(DismountSynchronization));
            harmony.PatchAll(typeof(NativeGroundContactObservation));
            harmony.PatchAll(typeof(NativeFallDamageObservation));
            harmony.PatchAll(typeof(LaunchJumpInterruption));
            // The vanilla throne prefab is not available this early, so registration waits for
            // Jotunn's event.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
            Logger.LogInfo($"SydaRia {Version} release candidate: Effects-only configuration; fixed crafting/gameplay/messages. Multiplayer runtime qualification pending.");
        }

        private void RegisterPiece()
        {
            // Unsubscribing first keeps the piece from being cloned and registered twice if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            GameObject vanilla = PrefabManager.Instance.GetPrefab("piece_throne01");
            if (!vanilla || !vanilla.GetComponent<Chair>() || !vanilla.GetComponent<ZNetView>()) throw new NotSupportedException("Vanilla piece_throne01 Chair/ZNetView unavailable; no fallback prefab used.");
            throne = PrefabManager.Instance.CreateClonedPrefab(PrefabName, vanilla);
            Chair source = throne.GetComponent<Chair>();
            if (!source.m_attachPoint) throw new NotSupportedException("Vanilla throne has no seating attachment.");
            // The values are copied out before the Chair is destroyed, because they cannot be read
            // from it afterwards.
            Transform attach = source.m_attachPoint; Vector3 detach = source.m_detachOffset; string anim = source.m_attachAnimation; float use = source.m_useDistance; float hover = source.m_hoverOffset;
            // Removed immediately rather than at frame end, so the clone never carries the vanilla
            // Chair alongside the Chair-derived seat added next.
            UnityEngine.Object.DestroyImmediate(source);
            RoyalFlushSeat seat = throne.AddComponent<RoyalFlushSeat>();
            seat.m_attachPoint = attach; seat.m_detachOffset = detach; seat.m_attachAnimation = anim; seat.m_useDistance = use; seat.m_hoverOffset = hover; seat.m_inShip = false; seat.m_name = "The Porcelain Throne";
            PieceConfig cfg = new PieceConfig { Name = seat.m_name, Description = "Answer nature's call. Sit for a moment to clear active food. Stand up to cancel.", PieceTable = PieceTables.Hammer, Usage = new[] { PieceUsages.Furniture }, CraftingStation = "piece_workbench", Requirements = Requirements() };
            if (!PieceManager.Instance.AddPiece(new CustomPiece(throne, false, cfg))) throw new InvalidOperationException("SydaRia piece registration failed.");
        }

        /// <summary>
        /// Both materials are marked recoverable, so deconstructing the piece returns them.
        /// </summary>
        private static RequirementConfig[] Requirements() { return new[] { new RequirementConfig("Wood", FixedGameplay.WoodCost, 0, true), new RequirementConfig("FineWood", FixedGameplay.FineWoodCost, 0, true) }; }

        internal static void ClearLocalFood(Player player)
        {
            // Acts only for the local, living player who owns their network object and has at
            // least one food active; anything else returns silently.
            if (!player || player != Player.m_localPlayer || player.IsDead() || player.GetFoods().Count == 0) return;
            ZNetView view = player.GetComponent<ZNetView>(); if (!view || !view.IsValid() || !view.IsOwner()) return;
            player.ClearFood(); UpdateFood.Invoke(player, new object[] { 0f, true });
            // Messages come from one '|'-separated string: "A | |B" trims and filters to ["A",
            // "B"], and the exclusive upper bound of Random.Range(0, 2) picks index 0 or 1. An
            // all-empty string shows no message.
            string[] messages = FixedGameplay.CompletionMessages.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            if (messages.Length > 0) player.Message(MessageHud.MessageType.Center, messages[UnityEngine.Random.Range(0, messages.Length)]);
        }

        private void OnDestroy()
        {
            // The running seat sequence is cancelled first, while patches and presentation objects
            // still exist for it to use.
            RoyalFlushSeat.CancelLocalCompletion();
            LaunchCollisionMonitor.EndActive("plugin cleanup");
            if (harmony != null) harmony.UnpatchSelf();
            CompletionPresentation.Dispose();
            LaunchScream.Dispose();
            FatalImpactPresentation.Dispose();
            VictoryPresentation.Dispose();
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            if (effects != null) effects.Dispose();
        }
    }
}
