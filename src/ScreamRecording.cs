/*
 * Loads the embedded launch scream into a new float array on each call. The resource must be
 * exactly Frames 32-bit floats, read little-endian by BinaryReader, and every sample must be
 * finite with magnitude at most 0.251; otherwise InvalidDataException is thrown.
 */
using System;
using System.IO;
using System.Reflection;

namespace SydaRia
{
    internal static class ScreamRecording
    {
        internal const int Rate = 44100;
        internal const int Frames = 93936;

        internal static float[] Create()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SydaRia.LaunchScream"))
            {
                // Each sample takes 4 bytes, so 93936 frames require exactly 375744 bytes. The 4L
                // keeps the product in long arithmetic.
                if (stream == null || stream.Length != Frames * 4L) throw new InvalidDataException("Embedded launch scream PCM missing or invalid.");
                using (BinaryReader r = new BinaryReader(stream))
                {
                    float[] pcm = new float[Frames];
                    for (int i = 0; i < pcm.Length; i++)
                    {
                        pcm[i] = r.ReadSingle();
                        if (float.IsNaN(pcm[i]) || float.IsInfinity(pcm[i]) || Math.Abs(pcm[i]) > 0.251f) throw new InvalidDataException("Embedded recorded PCM exceeds approved headroom.");
                    }
                    return pcm;
                }
            }
        }
    }
}
