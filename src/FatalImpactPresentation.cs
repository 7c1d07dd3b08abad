/*
 * Shows a client-side death effect at a world point: a 2D splat sound routed through the game's
 * SFX mixer group and a one-shot burst of red particles, under a root destroyed after 3 s. The
 * audio clip, blood material, texture and shader reference are built on first use and cached in
 * static fields, so each Play adds only an AudioSource and a ParticleSystem. Sound and particles
 * are built and started in separate try blocks, so either can fail alone. FatalImpactLifetime
 * keeps the live list in step with root destruction, and FatalImpactSpawnCheck logs whether
 * particles appeared.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.Audio;
namespace SydaRia;

/// <summary>Native SFX-mixed splat plus bounded sprite blood, both anchored at a confirmed fatal impact.</summary>
internal static class FatalImpactPresentation
{
    /// <summary>
    /// Roots not yet destroyed; FatalImpactLifetime removes each one, so Dispose only has the rest
    /// left to destroy.
    /// </summary>
    private static readonly List<GameObject> live = new List<GameObject>();
    private static AudioClip? clip; private static Material? blood; private static Texture2D? texture;
    private static SoftReference<Shader>? shaderRef; private static bool shaderHeld;
    internal static void Play(Vector3 point)
    {
        if (ZNet.instance && ZNet.instance.IsDedicated()) return;
        GameObject root = new GameObject("SydaRia_fatal_impact"); root.transform.position = point; live.Add(root);
        root.AddComponent<FatalImpactLifetime>();
        LaunchScream.StopForFatalImpact();
        AudioSource? source = null;
        try { source = Sound(root); }
        catch (Exception e) { Plugin.Log.LogError("Fatal splat unavailable; gore remains independent: " + e); }
        ParticleSystem? particles = null;
        try { particles = Blood(root); }
        catch (Exception e) { Plugin.Log.LogError("Fatal gore unavailable; splat remains independent: " + e); }
        try { if (source) source.Play(); }
        catch (Exception e) { Plugin.Log.LogError("Fatal splat playback failed: " + e); }
        try { if (particles) { particles.Play(); particles.Emit(110); root.AddComponent<FatalImpactSpawnCheck>().Initialize(particles); } }
        catch (Exception e) { Plugin.Log.LogError("Fatal gore emission failed: " + e); }
        // The delayed destroy takes the audio source and particles with the root and fires
        // FatalImpactLifetime.OnDestroy.
        UnityEngine.Object.Destroy(root, 3f);
        Plugin.Log.LogInfo("RRFatalImpact sound/gore triggered together at=" + point + "; standalone lifetime3s; no gain; client-local.");
    }
    private static AudioSource Sound(GameObject root)
    {
        AudioMixer? master = AudioMan.instance ? AudioMan.instance.m_masterMixer : null;
        AudioMixerGroup? group = null;
        // The SFX group is found by case-insensitive name; without it the method throws rather
        // than play unrouted audio.
        if (master) foreach (AudioMixerGroup g in master.FindMatchingGroups("")) if (g && string.Equals(g.name, "SFX", StringComparison.OrdinalIgnoreCase)) { group = g; break; }
        if (!group) throw new InvalidOperationException("SFX mixer unavailable; no unrouted fallback.");
        if (!clip)
        {
            float[] data = FatalImpactRecording.Create(); AudioClip c = AudioClip.Create("SydaRia_blood_splats_1", data.Length, 1, FatalImpactRecording.Rate, false);
            // SetData must report success; on failure the new clip is destroyed and the error
            // rethrown, leaving clip unset so the next Play builds it again.
            try { MethodInfo? set = typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) }); if (set == null || !(bool)set.Invoke(c, new object[] { data, 0 })) throw new InvalidOperationException("Fatal PCM upload failed."); clip = c; }
            catch { UnityEngine.Object.Destroy(c); throw; }
        }
        // spatialBlend 0 plays the splat as 2D, independent of listener distance, with doppler
        // off.
        AudioSource s = root.AddComponent<AudioSource>(); s.playOnAwake = false; s.loop = false; s.clip = clip; s.outputAudioMixerGroup = group; s.volume = 1f; s.pitch = 1f; s.dopplerLevel = 0f; s.spatialBlend = 0f;
        return s;
    }
    private static ParticleSystem Blood(GameObject root)
    {
        if (!blood)
        {
            if (!AssetID.TryParse("0f5a6e59b3eb19f3ba0b7e7955445af0", out AssetID id)) throw new InvalidOperationException("Blood shader ID invalid.");
            if (!shaderHeld) { shaderRef = new SoftReference<Shader>(id); shaderHeld = true; shaderRef.Load(); }
            // The loaded shader must carry the expected name and be supported on this GPU,
            // otherwise no particles are built.
            Shader shader = shaderRef.Asset; if (!shader || shader.name != "Particles/Standard Unlit2" || !shader.isSupported) throw new InvalidOperationException("Verified particle shader unavailable.");
            // Keywords and properties set standard alpha blending (SrcAlpha, OneMinusSrcAlpha, no
            // depth write) in the transparent queue; each property is set only if the shader has
            // it.
            blood = new Material(shader); blood.SetOverrideTag("RenderType", "Transparent"); blood.DisableKeyword("_ALPHATEST_ON"); blood.DisableKeyword("_ALPHAPREMULTIPLY_ON"); blood.DisableKeyword("_ALPHAMODULATE_ON"); blood.EnableKeyword("_ALPHABLEND_ON");
            if (blood.HasProperty("_Mode")) blood.SetFloat("_Mode", 2f); if (blood.HasProperty("_SrcBlend")) blood.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha); if (blood.HasProperty("_DstBlend")) blood.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); if (blood.HasProperty("_BlendOp")) blood.SetInt("_BlendOp", (int)UnityEngine.Rendering.BlendOp.Add); if (blood.HasProperty("_ZWrite")) blood.SetInt("_ZWrite", 0); if (blood.HasProperty("_Color")) blood.SetColor("_Color", Color.white); blood.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            texture = new Texture2D(32, 32, TextureFormat.RGBA32, false); Color[] px = new Color[32 * 32];
            // Soft round sprite: alpha is (1 - d)² for normalized distance d from the centre, so
            // corner pixels (d ≈ 1.41) get 0 and a pixel at half radius gets 0.25; RGB stays white
            // and startColor supplies the red.
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) { float d = Mathf.Sqrt(Mathf.Pow((x - 15.5f) / 15.5f, 2f) + Mathf.Pow((y - 15.5f) / 15.5f, 2f)); px[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Max(0f, 1f - d), 2f)); }
            texture.SetPixels(px); texture.Apply(); blood.mainTexture = texture;
        }
        // Stopped and cleared at once, so nothing shows until Play starts it and emits.
        ParticleSystem p = root.AddComponent<ParticleSystem>(); p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule m = p.main; m.playOnAwake = false; m.loop = false; m.duration = .1f; m.startLifetime = new ParticleSystem.MinMaxCurve(.4f, 1.2f); m.startSize = new ParticleSystem.MinMaxCurve(.1f, .45f); m.startSpeed = new ParticleSystem.MinMaxCurve(3f, 9f);
        // maxParticles matches the 110 emitted in Play; world simulation keeps particles where
        // they spawned.
        m.startColor = new Color(.75f, .015f, .01f, .95f); m.gravityModifier = .8f; m.maxParticles = 110; m.simulationSpace = ParticleSystemSimulationSpace.World;
        var shape = p.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .3f;
        // Continuous emission is off, so Emit(110) in Play is the only source of particles.
        var emit = p.emission; emit.enabled = false;
        p.GetComponent<ParticleSystemRenderer>().sharedMaterial = blood;
        return p;
    }
    internal static void Released(GameObject go) { live.Remove(go); }
    /// <summary>
    /// Ends pending receipts first, then destroys the remaining roots and the cached clip, material
    /// and texture, and releases the shader if it is held.
    /// </summary>
    internal static void Dispose()
    {
        FatalImpactReceipt.Dispose();
        foreach (GameObject go in live.ToArray()) if (go) UnityEngine.Object.Destroy(go);
        live.Clear();
        if (clip) UnityEngine.Object.Destroy(clip);
        if (blood) UnityEngine.Object.Destroy(blood);
        if (texture) UnityEngine.Object.Destroy(texture);
        if (shaderHeld) { shaderRef!.Release(); shaderHeld = false; }
    }
}
public sealed class FatalImpactLifetime : MonoBehaviour { private void OnDestroy() { FatalImpactPresentation.Released(gameObject); } }
public sealed class FatalImpactSpawnCheck : MonoBehaviour
{
    private ParticleSystem? particles; private int frames;
    internal void Initialize(ParticleSystem value) { particles = value; }
    private void LateUpdate()
    {
        // While the count is zero, ++frames < 4 returns on calls 1–3, so the result is logged by
        // the fourth call at the latest; a missing system falls through at once and logs failure.
        if (particles && particles.particleCount == 0 && ++frames < 4) return;
        ParticleSystemRenderer? r = particles ? particles.GetComponent<ParticleSystemRenderer>() : null;
        bool ok = particles && particles.particleCount > 0 && r && r.enabled && r.sharedMaterial && r.sharedMaterial.shader && r.sharedMaterial.shader.isSupported;
        if (ok) Plugin.Log.LogInfo("RRFatalImpact gore renderer ready; particles=" + particles!.particleCount); else Plugin.Log.LogWarning("RRFatalImpact gore runtime verification FAILED.");
        UnityEngine.Object.Destroy(this);
    }
}
