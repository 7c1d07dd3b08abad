/*
 * Reads the splat sound's float samples from an embedded resource, rejecting a stream of the wrong
 * size or any non-finite or clipped sample.
 */
using System;
using System.IO;
using System.Reflection;
namespace SydaRia;

/// <summary>Exact length-checked splat WAV PCM archived inside the plugin assembly.</summary>
internal static class FatalImpactRecording
{
    internal const int Frames = 40421, Rate = 44100;
    internal static float[] Create()
    {
        using Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SydaRia.FatalImpact");
        // 40421 frames × 4 bytes = 161,684 bytes, about 0.92 s at 44100 Hz.
        if (s == null || s.Length != Frames * sizeof(float)) throw new InvalidDataException("Fatal splat PCM missing/invalid.");
        using BinaryReader r = new BinaryReader(s); float[] data = new float[Frames];
        for (int i = 0; i < data.Length; i++) { data[i] = r.ReadSingle(); if (float.IsNaN(data[i]) || float.IsInfinity(data[i]) || Math.Abs(data[i]) > 1f) throw new InvalidDataException("Fatal splat PCM invalid/clipped."); }
        return data;
    }
}
