/*
 * Coordinates a local completion effect for a seated player: a generated fart clip, a green
 * particle cloud in up to three bursts, and a follow-up launch scream, all keyed by seat and
 * token. CompletionAudio keeps one component per key in a static table. Presentation code reports
 * the started audio source through Complete and Request asks for the scream. Each frame Tick
 * starts the scream once the clip and its output drain have finished, and Status lets callers wait
 * for that same point. Cancel stops the sound and destroys the bound presentation for a key, and
 * an entry closes itself once its DSP-time deadline passes while audio is not paused.
 * ConfigRetirement strips three retired sections from the config file behind a hash-verified
 * backup, and a Harmony patch wraps Player.AttachStop for the local player's ExitMonitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace SydaRia
{
    /// <summary>
    /// One-shot gate for the scream. Request latches only the first call, fixing whether the fart's
    /// completion must be seen first; TryStart returns true at most once, and never after Expire,
    /// while paused or while the fart is still active.
    /// </summary>
    internal sealed class AudioSequenceRules
    {
        private bool requested, waitForCompletion, expired;
        internal bool CompletionSeen { get; private set; }
        internal bool Played { get; private set; }
        internal void Complete()
        {
            CompletionSeen = true;
        }
        internal void Request(bool fartEnabled)
        {
            // Later requests are ignored, so a setting that changes after the first request cannot
            // alter the wait decision.
            if (requested) return;
            requested = true;
            waitForCompletion = fartEnabled;
        }
        internal bool TryStart(bool fartActive, bool paused)
        {
            if (expired || Played || !requested || paused || fartActive) return false;
            if (waitForCompletion && !CompletionSeen) return false;
            Played = true;
            return true;
        }
        internal void Expire()
        {
            expired = true;
        }
    }
    /// <summary>
    /// Per-key sequencing state. Each instance lives on its own GameObject so Update can drive
    /// Tick, and the static pending table maps seat:token keys to the live instance.
    /// </summary>
    public sealed class CompletionAudio : MonoBehaviour
    {
        internal enum Readiness { Waiting, Ready, Failed, Cancelled }
        /// <summary>
        /// Lookups test the component with Unity's bool conversion, so an entry whose object was
        /// destroyed counts as absent.
        /// </summary>
        private static readonly Dictionary<string, CompletionAudio> pending = new Dictionary<string, CompletionAudio>();
        /// <summary>
        /// Owned by this entry alone, so the scream's at-most-once rule holds per key.
        /// </summary>
        private readonly AudioSequenceRules order = new AudioSequenceRules();
        private string key;
        private AudioSource fart;
        /// <summary>
        /// fartEnd and drainSeconds are in DSP-clock seconds; stoppedAt stays -1 until playback is
        /// first seen finished.
        /// </summary>
        private double fartEnd, drainSeconds, stoppedAt = -1.0;
        private int lastSample;
        private bool finishedLogged;
        private double expires;
        private Player player;
        private GameObject presentation;
        private bool localBarrier, expectedFart, observedPlaying, cancelled, interruptedPlayback;
        /// <summary>
        /// Marks the key as locally started and fixes whether a fart is expected; from then on
        /// WantsFart and Request use that value instead of the caller's configured one.
        /// </summary>
        internal static void BeginLocal(string key, bool fartEnabled)
        {
            var item = Get(key);
            item.localBarrier = true;
            item.expectedFart = fartEnabled;
        }
        internal static bool WantsFart(string key, bool configured)
        {
            var item = Get(key);
            // False once cancelled or once the scream has played, so a late presentation cannot
            // start the fart after the scream.
            return !item.cancelled && (item.localBarrier ? item.expectedFart : configured) && !item.order.Played;
        }
        internal static bool IsCancelled(string key)
        {
            return pending.TryGetValue(key, out var item) && item && item.cancelled;
        }
        /// <summary>
        /// If the key is already cancelled, the new presentation object is destroyed at once
        /// instead of being kept.
        /// </summary>
        internal static void BindPresentation(string key, GameObject go)
        {
            var item = Get(key);
            if (item.cancelled) UnityEngine.Object.Destroy(go);
            else item.presentation = go;
        }
        /// <summary>
        /// Checks run in order: a missing or destroyed entry is Failed, cancellation wins, pause
        /// waits, no expected fart is Ready, no Complete call yet waits, a null source is Failed,
        /// and otherwise the clip's playback decides. Unlike Get, this never creates an entry.
        /// </summary>
        internal static Readiness Status(string key)
        {
            if (!pending.TryGetValue(key, out var item) || !item) return Readiness.Failed;
            if (item.cancelled) return Readiness.Cancelled;
            if (AudioListener.pause) return Readiness.Waiting;
            if (!item.expectedFart) return Readiness.Ready;
            if (!item.order.CompletionSeen) return Readiness.Waiting;
            if (!item.fart) return Readiness.Failed;
            return item.PlaybackStatus();
        }
        /// <summary>
        /// Waits until the clip's computed end plus the output buffer drain. Example: a
        /// 44100-sample clip at 44100 Hz and pitch 1 started at DSP 100.0 gives fartEnd 101.0; with
        /// 4 buffers of 1024 samples at 48000 Hz the drain is about 0.085 s, so Ready comes no
        /// earlier than about 101.085.
        /// </summary>
        private Readiness PlaybackStatus()
        {
            double now = AudioSettings.dspTime;
            bool playing = fart && fart.isPlaying;
            // The highest sample position seen is kept only for the finish log.
            if (fart) lastSample = Math.Max(lastSample, fart.timeSamples);
            // A source that was seen playing but stopped earlier than fartEnd minus the larger of
            // 20 ms and the drain counts as interrupted; the flag latches, so every later call
            // returns Failed.
            if (observedPlaying && !playing && now < fartEnd - Math.Max(0.02, drainSeconds))
                interruptedPlayback = true;
            if (interruptedPlayback) return Readiness.Failed;
            observedPlaying |= playing;
            if (playing || now < fartEnd) return Readiness.Waiting;
            // Reaching the end without ever seeing the source play is Failed rather than Ready.
            if (!observedPlaying) return Readiness.Failed;
            // The first finished observation sets the stop time, and the drain wait is measured
            // from the later of it and fartEnd.
            if (stoppedAt < 0) stoppedAt = now;
            if (now < Math.Max(fartEnd, stoppedAt) + drainSeconds)
                return Readiness.Waiting;
            if (!finishedLogged)
            {
                finishedLogged = true;
                Plugin.Log.LogInfo("RRFlush fart naturally finished: key=" + key + "; dsp=" + now + "; clipEndDSP=" + fartEnd + "; stoppedDSP=" + stoppedAt + "; outputDrainSeconds=" + drainSeconds + "; lastObservedSample=" + lastSample + "; playing=" + playing + "; seated exit may now begin.");
            }
            return Readiness.Ready;
        }
        /// <summary>
        /// Skipped on a dedicated server. It uses Get, so a cancel that arrives before any
        /// presentation still creates an entry and blocks the fart, scream and presentation for
        /// that key until the entry closes.
        /// </summary>
        internal static void Cancel(string key)
        {
            if (ZNet.instance && ZNet.instance.IsDedicated()) return;
            var item = Get(key);
            item.cancelled = true;
            item.order.Expire();
            if (item.fart) item.fart.Stop();
            if (item.presentation) UnityEngine.Object.Destroy(item.presentation);
        }
        /// <summary>
        /// Example: seat 2 and token 5 give "2:5".
        /// </summary>
        internal static string Key(int seat, long token)
        {
            return seat + ":" + token;
        }
        /// <summary>
        /// Creates the entry on first use with a 10-second DSP deadline; a destroyed stale entry
        /// under the same key is replaced.
        /// </summary>
        private static CompletionAudio Get(string key)
        {
            if (pending.TryGetValue(key, out var item) && item) return item;
            var go = new GameObject("SydaRia_audio_sequence");
            item = go.AddComponent<CompletionAudio>();
            item.key = key;
            item.expires = AudioSettings.dspTime + 10.0;
            pending[key] = item;
            return item;
        }
        internal static bool ScreamStarted(string key)
        {
            return pending.TryGetValue(key, out var item) && item && item.order.Played;
        }
        /// <summary>
        /// Records the started source once per key; later calls, including the unconditional one
        /// from CompletionPresentation.Play's finally block, return early. A null source still
        /// marks completion, which Status then reports as Failed when a fart was expected.
        /// </summary>
        internal static void Complete(string key, AudioSource source)
        {
            if (ZNet.instance && ZNet.instance.IsDedicated()) return;
            var item = Get(key);
            if (item.cancelled) return;
            if (item.order.CompletionSeen) return;
            item.fart = source;
            // Seeds the playing flag from the source's state at report time.
            item.observedPlaying = source && source.isPlaying;
            if (source && source.clip)
            {
                int bufferLength, bufferCount;
                AudioSettings.GetDSPBufferSize(out bufferLength, out bufferCount);
                int sampleRate = AudioSettings.outputSampleRate;
                if (bufferLength < 0 || bufferCount < 0 || sampleRate <= 0)
                {
                    // Timing assumption failed: withhold scream/food, never release flight.
                    item.interruptedPlayback = true;
                    Plugin.Log.LogWarning("Audio output timing unavailable; completion cannot verify full playback; food/launch withheld.");
                }
                else item.drainSeconds = bufferLength * (double)bufferCount / sampleRate;
                // Clip length in seconds divided by pitch, with the pitch floored at 0.01 so a
                // zero or negative value cannot break the division.
                item.fartEnd = AudioSettings.dspTime + source.clip.samples / (double)source.clip.frequency / Math.Max(0.01, source.pitch);
                item.lastSample = source.timeSamples;
                // Safety deadline starts only when the confirmed DSP end exists.
                item.expires = Math.Max(item.expires, item.fartEnd + item.drainSeconds + 5.0);
            }
            item.order.Complete();
            Plugin.Log.LogInfo("RRFlush fart cue: key=" + key + "; started=" + (bool)source + "; startDSP=" + AudioSettings.dspTime + "; endDSP=" + item.fartEnd + "; outputDrainSeconds=" + item.drainSeconds + "; firstSample=" + item.lastSample);
            // Ticking at once lets a waiting scream request be evaluated in the same frame.
            item.Tick();
        }
        /// <summary>
        /// Remembers the player to play the scream on; the fart expectation comes from BeginLocal
        /// when it ran, otherwise from the caller.
        /// </summary>
        internal static void Request(string key, Player player, bool fartEnabled)
        {
            if (ZNet.instance && ZNet.instance.IsDedicated()) return;
            var item = Get(key);
            item.player = player;
            item.order.Request(item.localBarrier ? item.expectedFart : fartEnabled);
            item.Tick();
        }
        private void Update()
        {
            Tick();
        }
        internal void Tick()
        {
            // While paused nothing advances, including the timeout check.
            if (AudioListener.pause) return;
            // Playing seen on any frame counts, so a later stop is judged as natural or
            // interrupted by PlaybackStatus.
            if (fart && fart.isPlaying) observedPlaying = true;
            // Past the deadline the entry closes; an unplayed scream is logged as skipped only
            // when a player was given.
            if (AudioSettings.dspTime >= expires)
            {
                if (player && !order.Played)
                    Plugin.Log.LogWarning("RRLaunch scream skipped: completion audio not verified before timeout; flight unchanged. key=" + key);
                Close();
                return;
            }
            // The drain window after the clip also counts as active, so the scream cannot overlap
            // the tail of the fart; a failed playback keeps the scream withheld until the timeout.
            bool fartActive = fart && (fart.isPlaying || AudioSettings.dspTime < fartEnd || PlaybackStatus() != Readiness.Ready);
            // TryStart succeeds once, so LaunchScream.Play runs at most one time per entry, and
            // its exceptions are logged rather than thrown out of Update.
            if (player && order.TryStart(fartActive, false))
            {
                try
                {
                    Plugin.Log.LogInfo("RRLaunch scream cue: key=" + key + "; dsp=" + AudioSettings.dspTime + "; fartEnded=True");
                    LaunchScream.Play(player);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Launch scream unavailable; flight unchanged: " + ex); }
            }
        }
        /// <summary>
        /// Removes the table entry only if it still points at this instance, so a newer entry for
        /// the same key survives.
        /// </summary>
        private void Close()
        {
            order.Expire();
            CompletionAudio current;
            if (key != null && pending.TryGetValue(key, out current) && current == this) pending.Remove(key);
            UnityEngine.Object.Destroy(gameObject);
        }
        /// <summary>
        /// Destruction that does not come through Close gets the same guarded removal.
        /// </summary>
        private void OnDestroy()
        {
            order.Expire();
            CompletionAudio current;
            if (key != null && pending.TryGetValue(key, out current) && current == this) pending.Remove(key);
        }
        /// <summary>
        /// Iterates a copy because Close removes entries from the table; Destroy is deferred, so
        /// Clear empties the table right away.
        /// </summary>
        internal static void Dispose()
        {
            foreach (var item in new List<CompletionAudio>(pending.Values)) if (item) item.Close();
            pending.Clear();
        }
    }
    /// <summary>
    /// Shared, lazily built assets for the completion effect (one cached clip, one material and
    /// texture, and a held shader reference), plus a count of live presentations capped at four.
    /// </summary>
    internal static class CompletionPresentation
    {
        private static AudioClip fart;
        private static Material gas;
        private static Texture2D texture;
        /// <summary>
        /// Raised for each presentation object and lowered by PresentationLifetime when that object
        /// is destroyed.
        /// </summary>
        private static int active;
        private static bool mixerWarning;
        private const string CloudShaderID = "0f5a6e59b3eb19f3ba0b7e7955445af0";
        private const string CloudShaderName = "Particles/Standard Unlit2";
        private static SoftReferenceableAssets.SoftReference<Shader> cloudShader;
        private static bool shaderHeld;
        /// <summary>
        /// The finally block reports completion for the key on every exit path, with played still
        /// null after early returns or errors, so Status resolves instead of waiting until the
        /// timeout.
        /// </summary>
        internal static void Play(Vector3 position, bool surprise, string audioKey)
        {
            AudioSource played = null;
            try
            {
            // Visible audio/gas is a local presentation and never runs on server.
            if (CompletionAudio.IsCancelled(audioKey)) return;
            // No effect on a dedicated server, without a local player, with four presentations
            // already live, or farther than 30 m from the local player.
            if ((ZNet.instance && ZNet.instance.IsDedicated()) || !Player.m_localPlayer || active >= 4 ||
                Vector3.Distance(Player.m_localPlayer.transform.position, position) > 30f) return;
            bool sound = CompletionAudio.WantsFart(audioKey, Plugin.FartSound.Value);
            // When neither sound nor cloud is wanted, no object is created.
            if (!sound && !Plugin.GreenCloud.Value) return;
            var go = new GameObject("SydaRia_completion");
            CompletionAudio.BindPresentation(audioKey, go);
            go.transform.position = position + Vector3.up * 0.45f;
            // The count rises before Destroy is scheduled, and PresentationLifetime lowers it when
            // the object goes away.
            active++;
            go.AddComponent<PresentationLifetime>();
            // The object is destroyed after 9.398436 s.
            UnityEngine.Object.Destroy(go, 9.398436f);
            // The sound delegate builds the source and reports it, the cloud delegate adds
            // ThreeGasBursts, and the last callback logs which effect failed.
            EffectPlayback.Run(
                sound,
                Plugin.GreenCloud.Value,
                delegate { played = Sound(go); CompletionAudio.Complete(audioKey, played); },
                () => go.AddComponent<ThreeGasBursts>().Initialize(surprise, sound, audioKey),
                delegate(string effect, Exception ex)
                {
                    Plugin.Log.LogWarning(effect + " failed; other effect remains independent; gameplay already completed: " + ex);
                });
            if (surprise) Plugin.Log.LogInfo("RRFlush Easter egg rolled (5%); original SHITTER'S FULL! voice asset pending.");
            }
            finally { CompletionAudio.Complete(audioKey, played); }
        }
        /// <summary>
        /// Plays only through the game's SFX mixer group, found by a case-insensitive name match
        /// across every group, since an empty search string matches all. Without it, it returns
        /// null and warns only once rather than playing unrouted.
        /// </summary>
        private static AudioSource Sound(GameObject go)
        {
            var mixer = AudioMan.instance ? AudioMan.instance.m_masterMixer : null;
            AudioMixerGroup sfx = null;
            if (mixer) foreach (var g in mixer.FindMatchingGroups("")) if (g && string.Equals(g.name, "SFX", StringComparison.OrdinalIgnoreCase)) { sfx = g; break; }
            if (!sfx)
            {
                if (!mixerWarning) { mixerWarning = true; Plugin.Log.LogWarning("SFX mixer group unavailable: fart audio skipped, no unrouted fallback."); }
                return null;
            }
            if (!fart)
            {
                // The clip is built on the first call and cached in a static field for every later
                // presentation.
                var samples = FartRecording.Create();
                var clip = AudioClip.Create("SydaRia_Performer_recording", samples.Length, 1, FartRecording.Rate, false);
                // AudioClip.SetData has float[] and NativeArray<float>
                // overloads. A NativeArray implicitly converts to float[],
                // so Type.GetMethod throws AmbiguousMatchException and no
                // clip is assigned. Select the primary float[] API exactly.
                var setData = typeof(AudioClip).GetMethod(
                    "SetData",
                    new[] { typeof(float[]), typeof(int) });
                try
                {
                    if (setData == null ||
                        !(bool)setData.Invoke(clip, new object[] { samples, 0 }))
                        throw new InvalidOperationException("Could not load recorded fart PCM through verified float[] API.");
                    fart = clip;
                }
                catch
                {
                    // A clip whose data failed to load is destroyed before the exception
                    // propagates, so the field stays null and the next call retries.
                    if (clip) UnityEngine.Object.Destroy(clip);
                    throw;
                }
            }
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = fart;
            source.outputAudioMixerGroup = sfx;
            source.volume = 1f;
            // Fully 3D with no Doppler, and a linear falloff from full volume at 1.5 m to silence
            // at 22 m.
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.minDistance = 1.5f;
            source.maxDistance = 22f;
            source.rolloffMode = AudioRolloffMode.Linear;
            // Starting from sample zero keeps the end time computed in Complete matched to the
            // full clip.
            source.timeSamples = 0;
            source.loop = false;
            source.Play();
            return source;
        }
        /// <summary>
        /// Builds the shared material and falloff texture once, then adds a particle system and
        /// emits the first burst at once; emission is off, so particles appear only through Emit
        /// calls.
        /// </summary>
        internal static ParticleSystem Cloud(GameObject go, bool surprise)
        {
            if (!gas)
            {
                // Hardcoded verified Valheim particle shader: translucent,
                // no texture asset, no glow and no downstream support fallback.
                if (!SoftReferenceableAssets.AssetID.TryParse(CloudShaderID, out var shaderID))
                    throw new InvalidOperationException("Invalid verified cloud shader ID.");
                // The shader reference is loaded once and held; a failed check releases it so the
                // next call loads it again.
                if (!shaderHeld)
                {
                    cloudShader = new SoftReferenceableAssets.SoftReference<Shader>(shaderID);
                    shaderHeld = true;
                    cloudShader.Load();
                }
                var shader = cloudShader.Asset;
                if (!shader || shader.name != CloudShaderName || !shader.isSupported)
                {
                    cloudShader.Release();
                    shaderHeld = false;
                    throw new InvalidOperationException(
                        "Verified Valheim cloud shader unavailable/unsupported; " +
                        "expected " + CloudShaderName + ", actual=" + (shader ? shader.name : "null"));
                }
                gas = new Material(shader);
                // Sets the shader's mode and blend state for alpha blending without depth writes,
                // drawn in the transparent queue.
                if (gas.HasProperty("_Mode")) gas.SetFloat("_Mode", 2.0f);
                gas.SetOverrideTag("RenderType", "Transparent");
                gas.DisableKeyword("_ALPHATEST_ON");
                gas.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                gas.DisableKeyword("_ALPHAMODULATE_ON");
                gas.EnableKeyword("_ALPHABLEND_ON");
                if (gas.HasProperty("_SrcBlend")) gas.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                if (gas.HasProperty("_DstBlend")) gas.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                if (gas.HasProperty("_BlendOp")) gas.SetInt("_BlendOp", (int)BlendOp.Add);
                if (gas.HasProperty("_ZWrite")) gas.SetInt("_ZWrite", 0);
                if (gas.HasProperty("_Color")) gas.SetColor("_Color", Color.white);
                gas.renderQueue = (int)RenderQueue.Transparent;
                texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                var pixels = new Color[32 * 32];
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    // Alpha is (1 - d)^2 for the normalized distance d from the centre 15.5. Pixel
                    // (15,15) has d about 0.046 and alpha about 0.91, while pixel (0,15) has d
                    // just over 1 and alpha 0, giving a soft disc.
                    float d = Mathf.Sqrt(Mathf.Pow((x - 15.5f) / 15.5f, 2) + Mathf.Pow((y - 15.5f) / 15.5f, 2));
                    pixels[y * 32 + x] = new Color(1, 1, 1, Mathf.Pow(Mathf.Max(0, 1 - d), 2));
                }
                texture.SetPixels(pixels); texture.Apply(); gas.mainTexture = texture;
                Plugin.Log.LogInfo("RRFlush cloud shader resolved: " + shader.name + "; alpha blending configured.");
            }
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first because main-module settings such as duration cannot be
            // changed while the system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = false; main.duration = 0.4f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.7f, 3.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, surprise ? 3.3f : 1.65f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.325f * 3f, surprise ? 1.3f * 3f : 0.65f * 3f);
            main.startColor = new Color(0.26f, 0.65f, 0.06f, 0.62f);
            // Capacity fits three bursts: 108 = 3 × 36 and 270 = 3 × 90, matching the Emit counts.
            main.maxParticles = surprise ? 270 : 108;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A negative gravity modifier makes the cloud drift upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.0125f * 3f);
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.33f;
            var colors = ps.colorOverLifetime;
            colors.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(new Color(0.26f, 0.65f, 0.06f), 0), new GradientColorKey(new Color(0.15f, 0.40f, 0.04f), 1) }, new[] { new GradientAlphaKey(0.65f, 0), new GradientAlphaKey(0.40f, 0.45f), new GradientAlphaKey(0, 1) });
            colors.color = gradient;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = gas;
            ps.Play();
            // This is the first burst; ThreeGasBursts emits the later ones into the same system.
            ps.Emit(surprise ? 90 : 36);
            go.AddComponent<CloudSpawnCheck>().Initialize(ps);
            return ps;
        }
        /// <summary>
        /// Clamped at zero so an extra release cannot make the count negative.
        /// </summary>
        internal static void Released() { active = Math.Max(0, active - 1); }
        /// <summary>
        /// Destroys the cached assets, and releases the shader only when a reference is held.
        /// </summary>
        internal static void Dispose()
        {
            if (fart) UnityEngine.Object.Destroy(fart);
            if (gas) UnityEngine.Object.Destroy(gas);
            if (texture) UnityEngine.Object.Destroy(texture);
            if (shaderHeld) { cloudShader.Release(); shaderHeld = false; }
        }
    }
    /// <summary>
    /// Ties the live-presentation count to the lifetime of the object it sits on.
    /// </summary>
    public sealed class PresentationLifetime : MonoBehaviour
    {
        private void OnDestroy() { CompletionPresentation.Released(); }
    }
    /// <summary>
    /// Drives the cloud bursts from DSP time: burst 1 builds the particle system and later bursts
    /// emit into it. The component removes itself after burst 3, on an error or when its key is
    /// cancelled, and the GameObject stays.
    /// </summary>
    public sealed class ThreeGasBursts : MonoBehaviour
    {
        private GasBurstSchedule schedule;
        private ParticleSystem particles;
        private bool surprise;
        private string key;
        internal void Initialize(bool large, bool sound, string audioKey)
        {
            surprise = large;
            key = audioKey;
            schedule = new GasBurstSchedule(AudioSettings.dspTime, sound);
            // Polling at once lets a burst that is already due fire in this frame.
            Update();
        }
        private void Update()
        {
            if (CompletionAudio.IsCancelled(key)) { UnityEngine.Object.Destroy(this); return; }
            if (AudioListener.pause) return;
            // Poll returns 0 when no burst is due, otherwise the burst number.
            int burst = schedule.Poll(AudioSettings.dspTime);
            if (burst == 0) return;
            try
            {
                if (burst == 1) particles = CompletionPresentation.Cloud(gameObject, surprise);
                else if (particles)
                {
                    particles.Emit(surprise ? 90 : 36);
                    gameObject.AddComponent<CloudSpawnCheck>().Initialize(particles);
                }
                Plugin.Log.LogInfo("RRFlush gas burst=" + burst + "; key=" + key + "; dsp=" + AudioSettings.dspTime);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Gas burst unavailable; audio/exit independent: " + ex);
                UnityEngine.Object.Destroy(this);
            }
            if (burst == 3) UnityEngine.Object.Destroy(this);
        }
    }
    /// <summary>
    /// Logs once whether the cloud actually has particles and an enabled renderer with a supported
    /// shader, then removes itself.
    /// </summary>
    public sealed class CloudSpawnCheck : MonoBehaviour
    {
        private ParticleSystem particles;
        private int frames;
        internal void Initialize(ParticleSystem value) { particles = value; }
        private void LateUpdate()
        {
            if (!particles) { UnityEngine.Object.Destroy(this); return; }
            // Waits through up to three empty frames. Example: counts of 0 return at frames 1 to
            // 3, and a fourth 0 reaches the check with rendererReady false and logs the failure.
            if (particles.particleCount == 0 && ++frames < 4) return;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            bool rendererReady = particles.particleCount > 0 && renderer && renderer.enabled && renderer.sharedMaterial &&
                renderer.sharedMaterial.shader && renderer.sharedMaterial.shader.isSupported;
            string detail = "RRFlush cloud spawn check: particles=" + particles.particleCount + "; rendererReady=" + rendererReady + "; position=" + transform.position;
            if (rendererReady) Plugin.Log.LogInfo(detail);
            else Plugin.Log.LogWarning(detail + "; cloud runtime verification FAILED.");
            UnityEngine.Object.Destroy(this);
        }
    }
    /// <summary>
    /// Removes the Crafting, Gameplay and Presentation sections, with every line under them, from
    /// the config file while keeping its encoding and byte-order mark. Returns false when there is
    /// no file or none of those sections, and true after a verified replacement.
    /// </summary>
    internal static class ConfigRetirement
    {
        internal static bool Apply(ConfigFile config)
        {
            string path = config.ConfigFilePath;
            if (!File.Exists(path)) return false;
            byte[] bytes = File.ReadAllBytes(path);
            int offset = 0;
            Encoding enc = new UTF8Encoding(false, true);
            // UTF-32 LE is tested before UTF-16 LE because its mark FF FE 00 00 begins with FF FE.
            // The decoders throw on invalid bytes, so a malformed file stops the migration instead
            // of being rewritten.
            if (Prefix(bytes, new byte[] { 0xFF, 0xFE, 0x00, 0x00 })) { offset = 4; enc = new UTF32Encoding(false, false, true); }
            else if (Prefix(bytes, new byte[] { 0x00, 0x00, 0xFE, 0xFF })) { offset = 4; enc = new UTF32Encoding(true, false, true); }
            else if (Prefix(bytes, new byte[] { 0xFF, 0xFE })) { offset = 2; enc = new UnicodeEncoding(false, false, true); }
            else if (Prefix(bytes, new byte[] { 0xFE, 0xFF })) { offset = 2; enc = new UnicodeEncoding(true, false, true); }
            else if (Prefix(bytes, new byte[] { 0xEF, 0xBB, 0xBF })) offset = 3;
            string text = enc.GetString(bytes, offset, bytes.Length - offset);
            var kept = new StringBuilder();
            bool dropping = false, any = false;
            // Each match is one line with its own terminator, so the kept text reproduces the
            // original line endings; the pattern's empty match at the end is skipped.
            foreach (Match match in Regex.Matches(text, @"[^\r\n]*(?:\r\n|\n|\r|$)"))
            {
                if (match.Length == 0) continue;
                string trimmed = match.Value.Trim();
                if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    string section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    // The header sets the state before the append below, so a retired header is
                    // dropped with its section, and any other header resumes keeping.
                    dropping = string.Equals(section, "Crafting", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(section, "Gameplay", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(section, "Presentation", StringComparison.OrdinalIgnoreCase);
                    any |= dropping;
                }
                if (!dropping) kept.Append(match.Value);
            }
            if (!any) return false;
            // The original mark bytes are copied unchanged in front of the re-encoded body.
            byte[] body = enc.GetBytes(kept.ToString());
            byte[] migrated = new byte[offset + body.Length];
            Array.Copy(bytes, migrated, offset);
            Array.Copy(body, 0, migrated, offset, body.Length);
            string original = Hash(bytes);
            string directory = Path.Combine(Path.GetDirectoryName(path), "SydaRia-ConfigBackups");
            Directory.CreateDirectory(directory);
            // The backup name uses the first 16 hex digits of the original's SHA-256, so rerunning
            // on the same content reuses one backup; an existing file is never overwritten, only
            // rechecked.
            string backupPath = Path.Combine(directory, "legacy-" + original.Substring(0, 16) + ".bak");
            if (!File.Exists(backupPath))
                using (var source = new FileStream(backupPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    source.Write(bytes, 0, bytes.Length);
                    source.Flush(true);
                }
            // A backup whose hash differs, including an existing file with the same name, aborts
            // before the config is touched.
            if (Hash(File.ReadAllBytes(backupPath)) != original) throw new IOException("Legacy config backup verification failed; original retained.");

            // Writes to a unique temp file first; the finally deletes it if File.Replace did not
            // consume it.
            string candidate = path + ".migration-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(migrated, 0, migrated.Length);
                    stream.Flush(true);
                }
                // Re-reads the config so an edit made since the first read cancels the
                // replacement.
                if (Hash(File.ReadAllBytes(path)) != original)
                    throw new IOException("Config changed during migration; replacement cancelled.");
                File.Replace(candidate, path, null);
                if (Hash(File.ReadAllBytes(path)) != Hash(migrated))
                    throw new IOException("Migrated config verification failed; verified backup retained at " + backupPath);
            }
            finally { if (File.Exists(candidate)) File.Delete(candidate); }
            return true;
        }
        private static bool Prefix(byte[] data, byte[] prefix)
        {
            if (data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++) if (data[i] != prefix[i]) return false;
            return true;
        }
        private static string Hash(byte[] data)
        {
            // Uppercase hex of the SHA-256 digest without separators, 64 characters long.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }
    }
    /// <summary>
    /// Wraps Player.AttachStop for the local player only. The prefix passes the player's
    /// ExitMonitor to the postfix through Harmony state and drops it when BeforeNativeDetach
    /// returns false, so AfterNativeDetach runs only for monitors that accepted. Because the prefix
    /// returns void, the original method runs in every case.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AttachStop")]
    internal static class DismountSynchronization
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, out ExitMonitor __state)
        {
            __state = __instance == Player.m_localPlayer ?
                __instance.GetComponent<ExitMonitor>() : null;
            if (__state && !__state.BeforeNativeDetach(__instance)) __state = null;
        }
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ExitMonitor __state)
        {
            if (__state) __state.AfterNativeDetach(__instance);
        }
    }
}
