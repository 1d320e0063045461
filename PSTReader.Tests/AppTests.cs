/*
 * Tests the file history and merging in Config, and the validator's handling of the License
 * setting. The Config tests push a Config through JSON before checking it, so order, timestamps
 * and open state are checked as they would be after storage. The validator tests work on the
 * shared Properties.Settings.Default and set or read its License value directly.
 */
using System.Text.Json;
using PSTReader.Common;
using Xunit;

namespace PSTReader.Tests
{
    public class AppTests
    {
        private static readonly DateTime T = new(2025, 1, 1, 12, 0, 0);

        /// <summary>
        /// The record starts closed unless isOpened is given, so any open state seen later comes
        /// from Config's own methods.
        /// </summary>
        private static FileRecord Record(string fileName, DateTime lastUpdate, bool isOpened = false) =>
            new() { FileName = fileName, LastUpdate = lastUpdate, IsOpened = isOpened };

        /// <summary>
        /// Serializes and deserializes, so assertions check only what survives a save and reload.
        /// </summary>
        private static Config RoundTrip(Config config) =>
            JsonSerializer.Deserialize<Config>(JsonSerializer.Serialize(config));

        [Fact]
        public void Config_HistoryKeepsNewestFirstAndOpenStateThroughJson()
        {
            var config = new Config();
            config.AddFile(Record("a.pst", T));
            config.AddFile(Record("b.pst", T));
            // Adding "a.pst" again with a later time has to leave one a record with that time,
            // placed first. The assertions also expect AddFile to leave records open and CloseFile
            // to close only b.
            config.AddFile(Record("a.pst", T.AddDays(1)));
            config.CloseFile("b.pst");

            var stored = RoundTrip(config);

            Assert.Equal(new[] { "a.pst", "b.pst" }, stored.FileHistory.Select(r => r.FileName));
            Assert.Equal(T.AddDays(1), stored.FileHistory[0].LastUpdate);
            Assert.Equal(new[] { true, false }, stored.FileHistory.Select(r => r.IsOpened));
        }

        [Fact]
        public void Config_MergeTakesWhatItLacksAndTheNewerRecordWins()
        {
            var stored = new Config { ColumnsConfig = "[45,32]" };
            stored.FileHistory.AddRange(new[]
            {
                Record("a.pst", T, true),
                Record("b.pst", T.AddDays(1)),
                Record("c.pst", T.AddDays(-1))
            });
            var config = new Config();
            config.AddFile(Record("a.pst", T.AddDays(2)));
            config.AddFile(Record("b.pst", T.AddDays(-2)));

            // Per file the later LastUpdate wins: a keeps T+2 from config, b takes T+1 and the
            // closed state from stored, and c, missing in config, is added. Merging null must
            // change nothing, and the empty ColumnsConfig is taken from stored.
            config.Merge(RoundTrip(stored));
            config.Merge(null);

            Assert.Equal(new[] { "a.pst", "b.pst", "c.pst" }, config.FileHistory.Select(r => r.FileName));
            Assert.Equal(new[] { T.AddDays(2), T.AddDays(1), T.AddDays(-1) },
                config.FileHistory.Select(r => r.LastUpdate));
            Assert.False(config.FileHistory[1].IsOpened);
            Assert.Equal("[45,32]", config.ColumnsConfig);
        }

        [Fact]
        public void LicenseValidator_RevokeForgetsTheStoredCertificate()
        {
            Properties.Settings.Default.License = "stored certificate";

            LicenseValidator.RevokeLicense();

            Assert.Null(Properties.Settings.Default.License);
        }

        [Fact]
        public void LicenseValidator_RefusesACertificateTheProgramCannotOpen()
        {
            string path = Path.GetTempFileName();
            // The file holds Base64 text that the validator cannot open as a certificate. The load
            // has to throw InvalidDataException and leave the License setting null.
            File.WriteAllText(path, "bm90IGEgY2VydGlmaWNhdGU=");
            Properties.Settings.Default.License = null;
            try
            {
                Assert.Throws<InvalidDataException>(() => LicenseValidator.LoadLocalLicenseFile(path));
            }
            finally
            {
                File.Delete(path);
            }

            Assert.Null(Properties.Settings.Default.License);
        }
    }
}
