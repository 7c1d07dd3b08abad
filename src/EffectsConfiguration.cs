/*
 * Binds the mod's effect settings to a BepInEx config file. It first applies ConfigRetirement and
 * reloads when that reports a change. It repeats the same migration on every reload of the file
 * until disposed. Automatic saving is switched off during each pass and restored afterwards, so
 * the file is written by an explicit Save rather than on every set.
 */
namespace SydaRia {
    using BepInEx.Configuration;
    using System;

    internal sealed class EffectsConfiguration : IDisposable {
        private readonly ConfigFile config;
        private bool migrating;
        private bool disposed;
        internal readonly ConfigEntry<bool> FartSound;
        internal readonly ConfigEntry<bool> GreenCloud;
        internal readonly ConfigEntry<bool> FlightDamage;
        internal readonly ConfigEntry<float> EjectionForce;
        internal readonly ConfigEntry<float> LaunchAngle;

        internal EffectsConfiguration(ConfigFile file) {
            config = file;
            // Saved so the finally block restores the caller's setting even if migration or
            // binding throws.
            bool save = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try {
                // A true result from Apply leads to a reload, so the Bind calls below read the
                // migrated file rather than stale values.
                if (ConfigRetirement.Apply(config)) config.Reload();
                FartSound = config.Bind("Effects", "FartSound", true,
                    "Fart Sound: spatial main fart and Victory Toot.");
                GreenCloud = config.Bind("Effects", "GreenCloud", true,
                    "Green Cloud: three synchronized main bursts and small victory puff.");
                FlightDamage = config.Bind("Effects", "FlightDamage", true,
                    "Flight Damage: ON keeps Royal Flush impact and native landing damage. " +
                    "OFF suppresses only this launch's custom impacts and native fall hit; other damage remains. Sampled when launching.");
                EjectionForce = config.Bind("Effects", "EjectionForce", 0f,
                    new ConfigDescription(
                        "Ejection Force: 0 disables launch. Smooth upper-end boost preserves gentle low power; 100 requests 290.576 m/s (650 mph). Native collisions/fall damage apply.",
                        new AcceptableValueRange<float>(0f, 100f)));
                LaunchAngle = config.Bind("Effects", "LaunchAngle", 13f,
                    new ConfigDescription(
                        "Launch Angle: 10-90 degrees above horizontal throne-forward; default 13.",
                        new AcceptableValueRange<float>(10f, 90f)));
                // Writes all bound entries, including defaults created by Bind, in one pass while
                // autosave is off.
                config.Save();
                config.ConfigReloaded += OnReload;
            } finally { config.SaveOnConfigSet = save; }
        }
        private void OnReload(object sender, EventArgs args) {
            // The migrating flag stops reentry: the Reload inside this handler raises
            // ConfigReloaded again, which then returns here at once.
            if (disposed || migrating) return;
            migrating = true;
            bool save = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try {
                if (ConfigRetirement.Apply(config)) { config.Reload(); config.Save(); }
            } finally {
                config.SaveOnConfigSet = save;
                migrating = false;
            }
        }
        public void Dispose() {
            // Idempotent; once unsubscribed, later reloads no longer trigger migration.
            if (disposed) return;
            disposed = true;
            config.ConfigReloaded -= OnReload;
        }
    }
}
