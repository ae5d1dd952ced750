/*
 * Writes a settings file through the SettingsTool helper and reads it back with PelteMexSettings.
 * It checks one raw setting and the Reseller fields taken from it. A file with one altered byte,
 * and a file that does not exist, must both be reported invalid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelteMex.SettingsManager;
using Xunit;

namespace PelteMex.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsFileGivesTheResellerAndTheServerAddress()
        {
            string path = Path.GetTempFileName();
            PelteMex.Stubs.SettingsTool.Program.Write(path, new Dictionary<string, string> {
                { "domain", "http://127.0.0.1:18080" }, { "vatCode", "01234567890" }, { "companyName", "Rivenditore S.r.l." },
                { "city", "Città" }, { "province", "MI" }, { "webSiteUrl", "http://127.0.0.1:18080/" } });

            PelteMexSettings settings = new PelteMexSettings(path);
            Assert.True(settings.IsValid);
            Assert.Equal("http://127.0.0.1:18080", settings.GetSetting("domain"));
            Assert.Equal("01234567890", settings.Reseller.VatCode);
            Assert.Equal("Rivenditore S.r.l.", settings.Reseller.CompanyName);
            Assert.Equal("Città", settings.Reseller.City);
            Assert.Equal("http://127.0.0.1:18080/", settings.Reseller.WebSiteUrl);
            // A key missing from the written dictionary, such as the address, reads as an empty
            // string rather than null.
            Assert.Equal(string.Empty, settings.Reseller.Address);

            // un byte alterato fa fallire il controllo SHA-1: nessuna impostazione, nessun errore
            byte[] data = File.ReadAllBytes(path);
            // XOR with 0xFF changes byte 40 whatever its value was.
            data[40] ^= 0xFF;
            File.WriteAllBytes(path, data);
            settings = new PelteMexSettings(path);
            Assert.False(settings.IsValid);
            // GetSetting returns null for an invalid file.
            Assert.Null(settings.GetSetting("domain"));
            Assert.False(new PelteMexSettings(path + ".assente").IsValid);
        }
    }
}
