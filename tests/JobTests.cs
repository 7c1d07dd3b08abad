/*
 * Drives the whole plug-in through the World harness. Each test builds a world, which loads the
 * plug-in unless load is false, places the throne, uses it as the player and advances simulated
 * time with Engine.Run, Engine.RunFrame, RunUntil or RunUntilDone. Results are read from several
 * places: the shared log text, the written .cfg file, the seat ZDO's rrflush_uid lease,
 * rrflush_ticket and rrflush_cancelled keys, the player's foods, health and attachment, and
 * objects found by name.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SydaRia.Tests
{
    /// <summary>One test for each job in JOBS.md, through the plug-in as the host loads it.</summary>
    public class JobTests
    {
        /// <summary>
        /// These are the four game methods the plug-in must patch; the load test expects
        /// Plugin.Guid among each method's Harmony owners, and the unload test expects it gone.
        /// UpdateGroundContact is not public, so it is found only with the instance and non-public
        /// binding flags.
        /// </summary>
        private static readonly MethodBase[] Patched =
        {
            typeof(Player).GetMethod("AttachStop"), typeof(Player).GetMethod("OnJump"),
            typeof(Character).GetMethod("Damage"), typeof(Character).GetMethod("UpdateGroundContact", BindingFlags.Instance | BindingFlags.NonPublic),
        };
        /// <summary>
        /// CompletionMessages holds the possible completion lines joined by '|'; a successful
        /// sequence must log exactly one of them.
        /// </summary>
        private static readonly string[] Messages = FixedGameplay.CompletionMessages.Split('|');
        /// <summary>
        /// Logged whenever a started sequence ends without clearing food: by standing up, by
        /// leaving after a blocked exit, or by unloading.
        /// </summary>
        private const string Cancelled = "[Center] Interaction cancelled or exit unverified. Food preserved.";

        /// <summary>
        /// For example, Settings(12, false) gives "[Effects]\nEjectionForce = 12\nFlightDamage =
        /// false\n". The float is concatenated in the current culture, so only whole numbers, which
        /// carry no decimal separator, are passed.
        /// </summary>
        private static string Settings(float force, bool damage = true) => "[Effects]\nEjectionForce = " + force + "\nFlightDamage = " + (damage ? "true" : "false") + "\n";

        [Fact]
        public void Load_applies_the_four_patches_and_logs_the_release()
        {
            // The expected prefix follows the stub ManualLogSource format: the level is
            // left-aligned in 7 characters and the source right-aligned in 10, so "SydaRia", with
            // 7 letters, gets three leading spaces.
            using var w = new World();
            Assert.Contains("[Info   :   SydaRia] SydaRia 0.2.21 release candidate: Effects-only configuration", w.Log);
            foreach (MethodBase method in Patched) Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void Register_adds_the_throne_to_the_hammer_with_its_cost_and_seat()
        {
            using var w = new World();
            // Assert.Single checks that exactly one piece was added to the Hammer table and
            // returns it.
            GameObject prefab = Assert.Single(PieceManager.Instance.GetPieceTable("Hammer").m_pieces);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Equal(("SydaRia_Throne", "The Porcelain Throne", "Furniture", "piece_workbench"), (prefab.name, piece.m_name, piece.m_category, piece.m_craftingStation.name));
            Assert.Equal("Answer nature's call. Sit for a moment to clear active food. Stand up to cancel.", piece.m_description);
            Assert.Equal(new[] { "Wood 10 0 True", "FineWood 2 0 True" }, piece.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} {r.m_amountPerLevel} {r.m_recover}"));
            RoyalFlushSeat seat = prefab.GetComponent<RoyalFlushSeat>();
            // GetComponent<Chair> returns the first component that is a Chair, so Same proves that
            // the seat itself serves as the prefab's Chair.
            Assert.Same(seat, prefab.GetComponent<Chair>());
            Assert.True(seat.m_attachPoint.IsChildOf(prefab.transform));
            Assert.Equal((2f, "attach_throne", new Vector3(0, 0, 1), 1f, "The Porcelain Throne"), (seat.m_useDistance, seat.m_attachAnimation, seat.m_detachOffset, seat.m_hoverOffset, seat.m_name));
        }

        [Fact]
        public void Register_refuses_a_vanilla_throne_without_its_chair()
        {
            // Passing load: false lets the test break the vanilla throne before registration runs.
            // DestroyImmediate removes the Chair at once, whereas Destroy would act only at the
            // end of a frame.
            using var w = new World(load: false);
            Object.DestroyImmediate(ZNetScene.instance.GetPrefab("piece_throne01").GetComponent<Chair>());
            w.Load();
            Assert.Contains("Vanilla piece_throne01 Chair/ZNetView unavailable; no fallback prefab used.", w.Log);
            Assert.Empty(PieceManager.Instance.GetPieceTable("Hammer").m_pieces);
        }

        [Fact]
        public void Settings_are_written_with_their_descriptions_and_edited_values_read_back()
        {
            // The first world loads without settings text and writes the defaults with their
            // description comments; it is disposed before the second world loads an edited file.
            using (var fresh = new World())
            {
                string text = File.ReadAllText(fresh.ConfigPath);
                foreach (string line in new[] { "[Effects]", "FartSound = true", "GreenCloud = true", "FlightDamage = true", "EjectionForce = 0", "LaunchAngle = 13",
                    "## Launch Angle: 10-90 degrees above horizontal throne-forward; default 13." })
                    Assert.Contains(line, text);
            }
            using var edited = new World("[Effects]\nEjectionForce = 60\nLaunchAngle = 45\nFartSound = false\n");
            // The edited values, not the defaults, must be what the bound entries hold after
            // loading.
            Assert.Equal((60f, 45f, false), (Plugin.EjectionForce.Value, Plugin.LaunchAngle.Value, Plugin.FartSound.Value));
        }

        [Fact]
        public void Retired_sections_are_dropped_on_load_and_on_reload_after_a_backup()
        {
            // The given file holds a retired [Gameplay] section beside [Effects]. After loading,
            // that section must be gone from disk while EjectionForce keeps its edited value and
            // exactly one legacy backup exists.
            using var w = new World("[Gameplay]\nWoodCost = 3\n\n[Effects]\nEjectionForce = 60\n");
            string text = File.ReadAllText(w.ConfigPath);
            Assert.DoesNotContain("Gameplay", text);
            Assert.Contains("EjectionForce = 60", text);
            Assert.Equal(60f, Plugin.EjectionForce.Value);
            Assert.Single(Directory.GetFiles(Path.Combine(w.Dir, "BepInEx", "config", "SydaRia-ConfigBackups"), "legacy-*.bak"));

            // Appending [Presentation] changes the file's bytes, so the retirement that follows
            // Reload must write a second backup under a different hash name.
            File.AppendAllText(w.ConfigPath, "\n[Presentation]\nScale = 2\n");
            // Config is a protected property of BaseUnityPlugin, so the plug-in's ConfigFile is
            // fetched by reflection with non-public instance flags.
            var config = (ConfigFile)typeof(BaseUnityPlugin).GetProperty("Config", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(w.Host.GetComponent<Plugin>());
            config.Reload();
            Assert.DoesNotContain("Presentation", File.ReadAllText(w.ConfigPath));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(w.Dir, "BepInEx", "config", "SydaRia-ConfigBackups")).Length);
        }

        [Fact]
        public void Hover_names_the_throne_and_its_action_within_use_distance()
        {
            using var w = new World();
            w.Place();
            var hover = w.Throne.GetComponent<Hoverable>();
            // The seat's use distance is 2, as checked above: at z = 3 the hover text is empty,
            // while at z = 1.3 it shows the name and the E prompt.
            w.Player.transform.position = new Vector3(0, 0, 3);
            Assert.Equal("", hover.GetHoverText());
            w.Player.transform.position = new Vector3(0, 0, 1.3f);
            Assert.Equal("The Porcelain Throne\n[<color=yellow><b>E</b></color>] Answer Nature's Call", hover.GetHoverText());
            w.Use();
            // Once the player is seated, the same hover text offers standing up instead.
            Assert.EndsWith("] Stand up / cancel", hover.GetHoverText());
        }

        [Fact]
        public void Use_is_refused_without_food_while_occupied_in_another_ward_or_out_of_range()
        {
            // Each refusal is checked in turn, adding only what the next check needs: first one
            // food, then another player on the seat, then a foreign ward, then standing at z = 3,
            // out of range.
            using var w = new World();
            w.Place(foods: 0);
            w.Use();
            Assert.Contains("[Center] Nothing to clear. Your bowels are already empty.", w.Log);
            w.Player.GetFoods().Add(new Player.Food());
            // A second player is spawned 3 units away and attached by hand to the seat's attach
            // point with the throne animation, so the seat counts as occupied.
            Player other = Object.Instantiate(ZNetScene.instance.GetPrefab("Player").GetComponent<Player>(), new Vector3(3, 0, 0), Quaternion.identity);
            other.AttachStart(w.Throne.GetComponent<Chair>().m_attachPoint, null, false, false, false, "attach_throne", Vector3.forward, null);
            w.Use();
            Assert.Contains("[Center] The throne is occupied.", w.Log);
            // DestroyImmediate removes the occupant at once, so the next Use in the same frame no
            // longer sees it.
            Object.DestroyImmediate(other.gameObject);
            PrivateArea ward = new GameObject("ward").AddComponent<PrivateArea>();
            // An owner one above the local UID never equals it, so the ward always belongs to
            // someone else.
            ward.m_owner = ZNet.GetUID() + 1;
            w.Use();
            Assert.False(w.Player.IsAttached());
            Object.DestroyImmediate(ward.gameObject);
            w.Player.transform.position = new Vector3(0, 0, 3);
            w.Use();
            Assert.False(w.Player.IsAttached());
            // No refused use may leave a lease behind: rrflush_uid stays 0.
            Assert.Equal(0, w.SeatZdo.GetLong("rrflush_uid"));
        }

        [Fact]
        public void Use_without_a_clear_front_floor_says_so_and_releases_the_lease()
        {
            using var w = new World();
            // The throne is placed off the origin and a box is set into the floor space in front
            // of it; Use must fail with the clear-floor message, leave the player standing and
            // release the lease.
            w.Place(x: 1.2f, z: 0.9f);
            World.Box(new Vector3(-0.125f, 1, 1.25f), new Vector3(1.75f, 2, 1.6f));
            w.Use();
            Assert.Contains("[Center] Leave a clear, level floor space in front of the throne.", w.Log);
            Assert.False(w.Player.IsAttached());
            Assert.Equal(0, w.SeatZdo.GetLong("rrflush_uid"));
        }

        [Fact]
        public void Sitting_plays_the_fart_and_gas_then_a_verified_stand_up_clears_the_food()
        {
            using var w = new World();
            w.Place();
            w.Use();
            Assert.True(w.Player.IsAttached());
            // A successful Use takes the lease, so rrflush_uid is non-zero while the player is
            // seated.
            Assert.NotEqual(0, w.SeatZdo.GetLong("rrflush_uid"));
            w.RunUntilDone();
            Assert.Empty(w.Player.GetFoods());
            Assert.Single(Messages, m => w.Log.Contains("[Center] " + m));
            Assert.Contains("endDSP=", w.Log);
            // Three gas bursts, a 36-particle cloud and the endDSP line are the logged marks that
            // the full effects sequence ran.
            Assert.Equal(3, Regex.Matches(w.Log, "RRFlush gas burst=").Count);
            Assert.Contains("RRFlush cloud spawn check: particles=36; rendererReady=True", w.Log);
            // The verified stand-up leaves the player within 5 cm of (0, 0, 1.05), and the lease
            // is then released.
            Assert.True(Vector3.Distance(w.Player.transform.position, new Vector3(0, 0, 1.05f)) < 0.05f);
            Assert.Equal(0, w.SeatZdo.GetLong("rrflush_uid"));
        }

        [Fact]
        public void Standing_up_while_seated_cancels_and_keeps_the_food()
        {
            using var w = new World();
            w.Place();
            w.Use();
            // One simulated second gets the sequence under way before the jump stands the player
            // up.
            Engine.Run(1f);
            w.Player.OnJump();
            w.RunUntilDone();
            // Two foods are the count Place gives by default, so nothing was cleared.
            Assert.Equal(2, w.Player.GetFoods().Count);
            Assert.Contains(Cancelled, w.Log);
            Assert.DoesNotContain(Messages, m => w.Log.Contains(m));
        }

        [Fact]
        public void A_front_blocked_before_the_exit_keeps_the_player_seated_and_the_food()
        {
            using var w = new World();
            w.Place();
            w.Use();
            Engine.Run(1f);
            // The crate arrives after the player sits. RunUntil waits for the blocked-exit
            // message, and a further second shows that the player is held in the seat rather than
            // ejected.
            GameObject crate = World.Box(new Vector3(0, 1, 1.6f), new Vector3(3, 2, 1.4f));
            w.RunUntil(() => w.Log.Contains("[Center] Exit blocked. Food preserved. Clear the front; Ctrl/jump still cancel."));
            Engine.Run(1f);
            Assert.True(w.Player.IsAttached());
            // Destroy acts at the end of the frame; the sequence then ends as cancelled rather
            // than completed, and the food is kept.
            Object.Destroy(crate);
            w.RunUntilDone();
            Assert.False(w.Player.IsAttached());
            Assert.Equal(2, w.Player.GetFoods().Count);
            Assert.Contains(Cancelled, w.Log);
        }

        [Fact]
        public void Launch_follows_the_throne_forward_with_continuous_collisions_restored_after()
        {
            using var w = new World(Settings(100) + "LaunchAngle = 20\n");
            w.Place();
            w.Use();
            Rigidbody body = w.Player.GetComponent<Rigidbody>();
            // GetComponent returns null while the monitor is absent, and Object's implicit bool
            // turns that into false, so this waits until the flight monitor is attached.
            w.RunUntil(() => w.Player.GetComponent<LaunchCollisionMonitor>());
            // The ratio 99.383 / 273.052 ≈ 0.364 is the tangent of 20°, so the launch leaves 20°
            // above the throne's forward (+z) axis, with no sideways part.
            Assert.Contains("requested=(0.000, 99.383, 273.052)", w.Log);
            // Continuous collision detection is on only for the flight; it returns to Discrete
            // once the flight ends.
            Assert.Equal(CollisionDetectionMode.ContinuousDynamic, body.collisionDetectionMode);
            w.RunUntilDone();
            Assert.Equal(CollisionDetectionMode.Discrete, body.collisionDetectionMode);
            Assert.Contains("RRLaunch scream started", w.Log);
            // A force of 100 carries the player past z = 1000 when nothing is in the way.
            Assert.True(w.Player.transform.position.z > 1000f);
        }

        [Fact]
        public void Flight_impacts_deal_blunt_damage_from_the_approach_speed_unless_flight_damage_is_off()
        {
            // Both settings run in one test; because the using var sits inside the loop body, each
            // World is disposed at the end of its pass.
            foreach (bool damage in new[] { true, false })
            {
                using var w = new World(Settings(12, damage));
                w.Place();
                // A wall 4 units ahead stops the flight and provides the impact.
                World.Box(new Vector3(0, 2, 4), new Vector3(4, 4, 0.5f));
                w.Use();
                w.RunUntilDone();
                Assert.Empty(w.Player.GetFoods());
                if (!damage) { Assert.Equal(100f, w.Player.GetHealth()); Assert.Contains("RRImpact custom launch damage disabled", w.Log); continue; }
                // normalSpeed is read from the impact log in the invariant culture; 10 to 18 is
                // the approach speed expected for force 12 against this wall.
                float speed = float.Parse(Regex.Match(w.Log, @"RRImpact damage: .*?normalSpeed=([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                Assert.InRange(speed, 10f, 18f);
                // Expected health is 100 - 0.5 * (speed - 5)^2, within 0.05 either way; for
                // example, a speed of 12 gives 100 - 0.5 * 49 = 75.5, so health must lie between
                // 75.45 and 75.55.
                Assert.InRange(w.Player.GetHealth(), 99.95f - 0.5f * (speed - 5f) * (speed - 5f), 100.05f - 0.5f * (speed - 5f) * (speed - 5f));
            }
        }

        [Fact]
        public void A_settled_landing_plays_the_victory_toot_and_puff()
        {
            // With flight damage off, the landing logs native fall damage as disabled, ends with
            // reason=landed, and plays the victory sound with a 10-particle cloud, leaving health
            // at 100.
            using var w = new World(Settings(60, false));
            w.Place();
            w.Use();
            w.RunUntilDone();
            Assert.Contains("RRImpact native launch fall damage disabled", w.Log);
            Assert.Contains("RRLaunch end: reason=landed", w.Log);
            Assert.Contains("RRVictory settled alive flight", w.Log);
            Assert.Contains("sound=True; cloud=True", w.Log);
            Assert.Contains("RRFlush cloud spawn check: particles=10;", w.Log);
            Assert.Equal(100f, w.Player.GetHealth());
        }

        [Fact]
        public void A_fatal_flight_impact_plays_the_splat_but_another_death_plays_nothing()
        {
            using (var w = new World(Settings(60)))
            {
                w.Place();
                // At force 60 the flight meets this 20 by 20 wall, 40 units out, hard enough to
                // kill.
                World.Box(new Vector3(0, 10, 40), new Vector3(20, 20, 1));
                w.Use();
                w.RunUntilDone();
                Assert.True(w.Player.IsDead());
                Assert.Contains("RRFatalImpact sound/gore triggered together", w.Log);
                Assert.Contains("RRFatalImpact gore renderer ready; particles=110", w.Log);
            }
            using (var w = new World(Settings(60)))
            {
                w.Place();
                w.Use();
                w.RunUntil(() => w.Player.GetComponent<LaunchCollisionMonitor>());
                Engine.Run(0.5f);
                // Here death comes from a 500-point hit in mid-flight rather than from an impact,
                // so no fatal-impact sound or gore may play.
                var hit = new HitData(); hit.m_damage.m_damage = 500f;
                w.Player.Damage(hit);
                w.RunUntilDone();
                Assert.True(w.Player.IsDead());
                Assert.DoesNotContain("RRFatalImpact", w.Log);
            }
        }

        [Fact]
        public void A_new_jump_ends_the_flight_and_restores_collision_detection()
        {
            using var w = new World(Settings(60));
            w.Place();
            w.Use();
            w.RunUntil(() => w.Player.GetComponent<LaunchCollisionMonitor>());
            Engine.Run(0.5f);
            // A jump while flying ends the flight within one frame: the reason is logged,
            // collision detection returns to Discrete and the monitor is removed.
            w.Player.OnJump();
            Engine.RunFrame();
            Assert.Contains("RRLaunch end: reason=deliberate new jump", w.Log);
            Assert.Equal(CollisionDetectionMode.Discrete, w.Player.GetComponent<Rigidbody>().collisionDetectionMode);
            Assert.False(w.Player.GetComponent<LaunchCollisionMonitor>());
        }

        [Fact]
        public void Effects_reach_near_clients_up_to_four_and_a_remote_scream_is_heard_in_3d()
        {
            // FartSound is off in the loaded settings, yet the completion object is still expected
            // to appear for a player in range.
            using var w = new World("[Effects]\nFartSound = false\n");
            w.Place();
            ZNetView view = w.Throne.GetComponent<ZNetView>();
            // At z = 31 the player is too far for the completion effect to spawn; at z = 20 it
            // spawns.
            w.Player.transform.position = new Vector3(0, 0, 31);
            view.InvokeRPC(ZNetView.Everybody, "RRFlush_Effects", 11L, false);
            Assert.Empty(World.Named("SydaRia_completion"));
            w.Player.transform.position = new Vector3(0, 0, 20);
            // Five effect RPCs with distinct tokens must yield only four completion objects.
            for (long token = 12; token < 17; token++) view.InvokeRPC(ZNetView.Everybody, "RRFlush_Effects", token, false);
            Assert.Equal(4, World.Named("SydaRia_completion").Count());

            // A scream for the local player's own ZDOID spawns nothing. A scream for another
            // player spawns a single playing source, fully 3D (spatialBlend 1) and parented to
            // that player.
            Player remote = Object.Instantiate(ZNetScene.instance.GetPrefab("Player").GetComponent<Player>(), new Vector3(5, 0, 5), Quaternion.identity);
            view.InvokeRPC(ZNetView.Everybody, "RRFlush_Scream", 20L, w.Player.GetZDOID());
            view.InvokeRPC(ZNetView.Everybody, "RRFlush_Scream", 21L, remote.GetZDOID());
            Engine.RunFrame();
            AudioSource scream = Assert.Single(World.Named("SydaRia_launch_scream")).GetComponent<AudioSource>();
            Assert.True(scream.transform.IsChildOf(remote.transform));
            Assert.Equal(1f, scream.spatialBlend);
            Assert.True(scream.isPlaying);
        }

        [Fact]
        public void A_cancelled_sequence_is_broadcast_and_stops_its_audio_and_gas()
        {
            using var w = new World();
            w.Place(foods: 0);
            ZNetView view = w.Throne.GetComponent<ZNetView>();
            // The lease and ticket are set by hand, so the effects RPC with ticket 31 is accepted
            // and starts its sound without anyone being seated.
            w.SeatZdo.Set("rrflush_uid", ZNet.GetUID());
            w.SeatZdo.Set("rrflush_ticket", 31L);
            view.InvokeRPC(ZNetView.Everybody, "RRFlush_Effects", 31L, false);
            Engine.Run(0.5f);
            AudioSource fart = World.Named("SydaRia_completion").Single().GetComponent<AudioSource>();
            Assert.True(fart.isPlaying);
            // The cancel RPC for ticket 31 must, within one frame, stop the sound and remove the
            // completion objects; it must also record 31 as the cancelled ticket.
            view.InvokeRPC("RRFlush_CancelSequence", 31L);
            Engine.RunFrame();
            Assert.False(fart.isPlaying);
            Assert.Empty(World.Named("SydaRia_completion"));
            Assert.Equal(31L, w.SeatZdo.GetLong("rrflush_cancelled"));
        }

        [Fact]
        public void Unloading_cancels_the_seat_and_removes_the_patches()
        {
            using var w = new World();
            w.Place();
            w.Use();
            Engine.Run(1f);
            // Destroying the plug-in's host object takes effect at the end of the frame that
            // RunFrame runs; the unload must then detach the player and remove all four patches.
            Object.Destroy(w.Host);
            Engine.RunFrame();
            Assert.False(w.Player.IsAttached());
            // GetPatchInfo returns null for a method with no patches left, so the null case counts
            // as having no owners.
            foreach (MethodBase method in Patched) Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(method)?.Owners ?? Enumerable.Empty<string>());
            // Running on afterwards must not resume the sequence: the player stays off the seat
            // with both foods.
            w.RunUntilDone();
            Assert.False(w.Player.IsAttached());
            Assert.Equal(2, w.Player.GetFoods().Count);
            Assert.Contains(Cancelled, w.Log);
        }
    }
}
