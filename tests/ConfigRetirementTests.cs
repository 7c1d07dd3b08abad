/*
 * Checks ConfigRetirement.Apply on a settings file in a temporary folder. When retired sections
 * are present, it must drop just those sections byte for byte, keeping the byte order mark and
 * line endings, after leaving a backup named from the original bytes. A backup of that name is
 * reused when it matches, and it stops the run with an IOException when it does not. With no file,
 * or with nothing to retire, Apply returns false and creates nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using Xunit;

namespace SydaRia.Tests
{
    public class ConfigRetirementTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder, which
        /// Dispose deletes with its contents.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("sydaria-retire").FullName;
        private string Path => System.IO.Path.Combine(dir, "obtezo.sydaria.cfg");
        /// <summary>
        /// The expected backup name is "legacy-" plus the first 16 upper-case hex digits (8 bytes)
        /// of the SHA-256 of the original bytes, so the same content always maps to the same file.
        /// </summary>
        private string Backup(byte[] original) => System.IO.Path.Combine(dir, "SydaRia-ConfigBackups", "legacy-" + Convert.ToHexString(SHA256.HashData(original))[..16] + ".bak");
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// The mixed CRLF and LF endings, the header written as "[ Presentation ]" and the kept
        /// "[Effects2]" section check three things: names are matched after trimming, sections
        /// other than the retired ones survive, and untouched bytes stay as they were.
        /// </summary>
        private const string Legacy = "## header\r\n[Effects]\nFartSound = false\n\n[Gameplay]\nWoodCost = 3\n[ Presentation ]\nX = 1\n[Effects2]\nY = 2";

        [Fact]
        public void Retired_sections_are_dropped_keeping_the_byte_order_mark_and_other_lines_after_a_verified_backup()
        {
            foreach (Encoding enc in new Encoding[] { new UTF8Encoding(true), new UnicodeEncoding(false, true) })
            {
                byte[] original = enc.GetPreamble().Concat(enc.GetBytes(Legacy)).ToArray();
                File.WriteAllBytes(Path, original);
                // With saveOnInit false the stub ConfigFile does not rewrite the file, so Apply
                // sees the bytes exactly as written.
                Assert.True(ConfigRetirement.Apply(new ConfigFile(Path, false)));
                byte[] expected = enc.GetPreamble().Concat(enc.GetBytes("## header\r\n[Effects]\nFartSound = false\n\n[Effects2]\nY = 2")).ToArray();
                Assert.Equal(expected, File.ReadAllBytes(Path));
                Assert.Equal(original, File.ReadAllBytes(Backup(original)));
                // GetFiles is not recursive, so Single shows that only the config file is left
                // beside the backup folder.
                Assert.Single(Directory.GetFiles(dir));
            }
        }

        [Fact]
        public void A_matching_backup_is_reused_and_a_mismatching_one_stops_the_migration()
        {
            byte[] original = Encoding.UTF8.GetBytes(Legacy);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Backup(original)));
            File.WriteAllBytes(Backup(original), original);
            File.WriteAllBytes(Path, original);
            Assert.True(ConfigRetirement.Apply(new ConfigFile(Path, false)));

            // The same original bytes meet a backup of that name that now holds other text; Apply
            // must throw and leave the config bytes untouched.
            File.WriteAllBytes(Path, original);
            File.WriteAllText(Backup(original), "something else");
            Assert.Throws<IOException>(() => ConfigRetirement.Apply(new ConfigFile(Path, false)));
            Assert.Equal(original, File.ReadAllBytes(Path));
        }

        [Fact]
        public void A_file_without_retired_sections_or_no_file_is_left_untouched()
        {
            Assert.False(ConfigRetirement.Apply(new ConfigFile(Path, false)));
            byte[] current = Encoding.UTF8.GetBytes("[Effects]\r\nEjectionForce = 60\r\n");
            File.WriteAllBytes(Path, current);
            Assert.False(ConfigRetirement.Apply(new ConfigFile(Path, false)));
            Assert.Equal(current, File.ReadAllBytes(Path));
            // Neither case may create the backup folder.
            Assert.False(Directory.Exists(System.IO.Path.Combine(dir, "SydaRia-ConfigBackups")));
        }
    }
}
