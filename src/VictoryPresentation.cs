/*
 * Plays a short toot and a small green cloud at the local player on a non-dedicated instance, and
 * only when the player is alive, not teleporting and owns its view. Both effects hang off one
 * temporary object that destroys itself after 3 s. Setup and playback are two separate
 * EffectPlayback.Run passes, each given per-effect callbacks and a logging error handler. The clip
 * is built once from embedded PCM, cached statically and released by Dispose. VictoryRecording
 * validates that PCM the same way as the scream, but with a 0.409 limit.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace SydaRia
{
    // Victory presentation: embedded toot + accompanying green cloud.
    // Each local effect is isolated.
    internal static class VictoryPresentation
    {
        private static AudioClip clip;

        // Local only.
        internal static void Play(Player player)
        {
            if (!player || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() ||
                (ZNet.instance && ZNet.instance.IsDedicated())) return;
            ZNetView view = player.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            bool sound = Plugin.FartSound.Value, cloud = Plugin.GreenCloud.Value;
            if (!sound && !cloud) return;

            GameObject go = new GameObject("SydaRia_victory");
            go.transform.position = player.transform.position + Vector3.up * 0.65f;
            // The timed destroy also removes the AudioSource and particle system added to the
            // object.
            UnityEngine.Object.Destroy(go, 3f);

            AudioSource audio = null;
            ParticleSystem particles = null;
            EffectPlayback.Run(sound, cloud,
                () => { audio = Sound(go); },
                () =>
                {
                    particles = CompletionPresentation.Cloud(go, false);
                    // Stopping and clearing first discards the cloud's default emission, so only
                    // the tuned settings below and the later Emit(10) are seen.
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = particles.main;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.65f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.5f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
                    main.maxParticles = 12;
                    ParticleSystem.ShapeModule shape = particles.shape;
                    shape.radius = 0.16f;
                },
                (effect, ex) => Plugin.Log.LogWarning("Victory " + effect + " unavailable; independent effect retained: " + ex));
            // If the player became invalid or died during setup, the object is destroyed at once
            // and nothing plays.
            if (!player || player.IsDead())
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            // Unity's bool conversion treats a missing component as false, so an effect whose
            // setup failed is skipped in the playback pass.
            EffectPlayback.Run((bool)audio, (bool)particles,
                () => audio.Play(),
                () =>
                {
                    particles.Play();
                    particles.Emit(10);
                },
                (effect, ex) => Plugin.Log.LogWarning("Victory " + effect + " playback failed: " + ex));
            Plugin.Log.LogInfo("RRVictory settled alive flight: dsp=" +
                AudioSettings.dspTime.ToString() + "; sound=" + (audio != null) +
                "; cloud=" + (particles != null) + "; once-only, local presentation.");
        }

        private static AudioSource Sound(GameObject go)
        {
            AudioMixerGroup sfx = null;
            AudioMixer master = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
            if (master != null)
            {
                // The empty filter lists every mixer group. The first one named SFX, ignoring
                // case, is used.
                foreach (AudioMixerGroup group in master.FindMatchingGroups(""))
                {
                    if (group != null && string.Equals(group.name, "SFX", StringComparison.OrdinalIgnoreCase)) { sfx = group; break; }
                }
            }
            // Never fall back to the default unrouted mixer.
            if (sfx == null) throw new InvalidOperationException("SFX mixer unavailable; no unrouted fallback.");

            // On a failed upload the candidate is destroyed and clip stays null, so no half-filled
            // clip is cached and the next call tries again.
            if (clip == null)
            {
                float[] pcm = VictoryRecording.Create();
                AudioClip candidate = AudioClip.Create("SydaRia_victory_toot", pcm.Length, 1,
                    VictoryRecording.Rate, false);
                try
                {
                    MethodInfo set = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
                    // A missing SetData(float[], int) overload and a false return are both treated
                    // as upload failure.
                    if (set == null || !(bool)set.Invoke(candidate, new object[] { pcm, 0 }))
                        throw new InvalidOperationException("Victory PCM upload failed.");
                    clip = candidate;
                }
                catch { UnityEngine.Object.Destroy(candidate); throw; }
            }

            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false; source.clip = clip; source.outputAudioMixerGroup = sfx;
            source.volume = 1f; source.pitch = 1f; source.loop = false;
            // The sound is fully positional with no Doppler shift. It fades linearly from 1.5 m to
            // silence at 22 m.
            source.spatialBlend = 1f; source.dopplerLevel = 0f;
            source.minDistance = 1.5f; source.maxDistance = 22f; source.rolloffMode = AudioRolloffMode.Linear;
            return source;
        }

        internal static void Dispose()
        {
            if (clip) UnityEngine.Object.Destroy(clip);
        }
    }

    internal static class VictoryRecording
    {
        internal const int Frames = 16449;
        internal const int Rate = 44100;
        internal static float[] Create()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SydaRia.VictoryToot"))
            {
                // 16449 samples at 4 bytes each require exactly 65796 bytes.
                if (stream == null || stream.Length != Frames * 4L) throw new InvalidDataException("Victory recording missing/invalid.");
                using (BinaryReader r = new BinaryReader(stream))
                {
                    float[] pcm = new float[Frames];
                    for (int i = 0; i < pcm.Length; i++)
                    { pcm[i] = r.ReadSingle(); if (float.IsNaN(pcm[i]) || float.IsInfinity(pcm[i]) || Math.Abs(pcm[i]) > 0.409f) throw new InvalidDataException("Victory recording exceeds approved headroom."); }
                    return pcm;
                }
            }
        }
    }
}
