/*
 * Loads a fixed-length recording of 32-bit float samples from an embedded resource, throwing
 * instead of returning partial or out-of-range audio.
 */
using System;
using System.IO;
using System.Reflection;
namespace SydaRia;
/// <summary>Exact approved fart PCM samples archived after WebP-to-WAV conversion.</summary>
internal static class FartRecording
{
    internal const int Rate = 44100;
    internal const int Frames = 266736;
    internal const int LeadingSilentFrames = 0;
    internal static float[] Create()
    {
        using Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SydaRia.AlexFart");
        // The stream must be exactly Frames × 4 = 1,066,944 bytes, about 6.05 s at 44100 Hz.
        if (s == null || s.Length != Frames * sizeof(float)) throw new InvalidDataException("Embedded Alex fart PCM missing or invalid.");
        using BinaryReader r = new BinaryReader(s); float[] data = new float[Frames];
        // Every sample must be finite with magnitude at most 0.921; the first bad one aborts the
        // load.
        for (int i = 0; i < data.Length; i++) { data[i] = r.ReadSingle(); if (float.IsNaN(data[i]) || float.IsInfinity(data[i]) || Math.Abs(data[i]) > .921f) throw new InvalidDataException("Embedded recorded PCM exceeds approved headroom."); }
        return data;
    }
}
