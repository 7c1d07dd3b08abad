/*
 * Plays each enabled effect in its own try block, so a failure in the sound is reported with its
 * label and the cloud still runs.
 */
namespace SydaRia {
    using System;

    internal static class EffectPlayback {
        internal static void Run(bool sound, bool cloud, Action playSound,
            Action playCloud, Action<string, Exception> report) {
            if (sound) { try { playSound(); } catch (Exception exception) { report("Fart audio", exception); } }
            if (cloud) { try { playCloud(); } catch (Exception exception) { report("Green cloud", exception); } }
        }
    }
}
