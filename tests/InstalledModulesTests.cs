/*
 * Tests how InstalledModulesGateway reads what is installed from base-module INI text, an
 * sg_ver.ins line and install.log entries, one of them with a multi-line modulo.inf block. It then
 * tests exporting a pipe-separated list and importing that list back. Each test works in its own
 * temp folder, created by the constructor and deleted by Dispose. The last test covers when an
 * InstalledModule equals a VersionData.
 */
using System;
using System.IO;
using System.Linq;
using PelteMex.LiveUpdate.DataAccess;
using Xunit;

namespace PelteMex.Tests
{
    public class InstalledModulesTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "imtest" + Guid.NewGuid().ToString("N"));

        public InstalledModulesTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Writes text to a file in the test folder and returns the full path for the parser calls.
        /// </summary>
        private string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Each log line is a set of pipe-separated KEY=value pairs. The modulo.inf block between
        /// BEGIN and END supplies the progressive, release date and module id for the APPL line
        /// that closes it.
        /// </summary>
        private const string InstallLog =
            "APPL=CONTAB|DESC=Contabilita vers. 2023.1|REL=20230100|ERR=0|DATA=mar 3 ott 2023, 10.15.30 CEST\n" +
            "APPL=CONTAB|DESC=Contabilita vers. 2023.2|REL=20230200|ERR=0|DATA=mer 4 ott 2023, 09.00.00 CEST\n" +
            "APPL=PAGHE|DESC=Paghe vers. 1|REL=20230100|ERR=E042\n" +
            "APPL=IVA|REL=20230100\n" +
            ">> modulo.inf:BEGIN\n" +
            "PROGRESSIVO = \"0003\";\n" +
            "DATARIL = \"15.03.2023\";\n" +
            "MODULO = \"BIL01\";\n" +
            ">> modulo.inf:END|APPL=BILANCIO|DESC=Bilancio Ver. 3|REL=20230300|ERR=0\n";

        [Fact]
        public void ParsesInstallLogIniFilesAndExportsWhatImportReadsBack()
        {
            InstalledModulesGateway imgw = new InstalledModulesGateway();
            imgw.ParseBaseModules(Write("SYSWREL.INI", "[REL]\nSYSINTW=20230500\nRUNTIME=9.2.1-1\n"));
            imgw.ParseBaseModules(Write("sg_ver.ins", "SG_VER=\"20230400\"\n"));
            imgw.ParseInstalledModules(Write("install.log", InstallLog));

            // GetKey values look like contab_contabilita: the application and module name in lower
            // case, with the spaces of the module name dropped.
            var modules = imgw.GetInstalledModules().ToDictionary(m => m.GetKey());
            Assert.Equal("20230500", modules["sysintw_interfacciaapplicativi"].ReleaseNumber);
            // The dash in 9.2.1-1 is dropped, giving 9.2.11.
            Assert.Equal("9.2.11", modules["runtime_runtimeacucobol"].ReleaseNumber);
            // The SG_VER value lands under a sysintg key, even though the file never names that
            // application.
            Assert.Equal("20230400", modules["sysintg_sysintgateway"].ReleaseNumber);
            // la riga piu' recente vince, quella con errore e quella senza descrizione sono scartate
            Assert.Equal("20230200", modules["contab_contabilita"].ReleaseNumber);
            // The install date is read from the Italian DATA text of the line that was kept.
            Assert.Equal(new DateTime(2023, 10, 4, 9, 0, 0), modules["contab_contabilita"].InstallDate);
            Assert.False(modules.ContainsKey("paghe_paghe"));
            Assert.False(modules.Keys.Any(k => k.StartsWith("iva_")));
            InstalledModule bil = modules["bilancio_bilancio"];
            Assert.Equal("0003", bil.ProgressiveNumber);
            Assert.Equal(new DateTime(2023, 3, 15), bil.ReleaseDate);
            Assert.Equal("BIL01", bil.ModuleId);

            string lst = Path.Combine(dir, "installedmodules.lst");
            imgw.ExportInstalledModules(lst);
            // An exported line holds application, description, release, progressive, release date
            // as dd.MM.yyyy and module id, in that order.
            Assert.Contains("BILANCIO|Bilancio Ver. 3|20230300|0003|15.03.2023|BIL01", File.ReadAllLines(lst));

            InstalledModulesGateway server = new InstalledModulesGateway();
            server.ImportInstalledModules(lst);
            // Importing the export into a fresh gateway yields the same keys and keeps the parsed
            // release date.
            Assert.Equal(modules.Keys.OrderBy(k => k), server.GetInstalledModules().Select(m => m.GetKey()).OrderBy(k => k));
            Assert.Equal(new DateTime(2023, 3, 15), server.GetInstalledModules().First(m => m.Application == "BILANCIO").ReleaseDate);
        }

        [Fact]
        public void LinuxLogsKeepModulesWithoutDescriptionAndLinuxImportKeepsTheLastLine()
        {
            InstalledModulesGateway imgw = new InstalledModulesGateway();
            // With the true flag, a line with an empty DESC still yields a module.
            imgw.ParseInstalledModules(Write("install.log", "APPL=IVA|DESC=|REL=20230100\n"), true);
            Assert.Single(imgw.GetInstalledModules());

            string lst = Write("lnx.lst", "CONTAB|Contabilita|20230200|||\nCONTAB|Contabilita|20230100|||\n");
            // Both lines share one key. With true the second line, 20230100, is kept; with false
            // the first, 20230200. Each import leaves a single module for that key.
            imgw.ImportInstalledModules(lst, true);
            Assert.Equal("20230100", imgw.GetInstalledModules().Single().ReleaseNumber);
            imgw.ImportInstalledModules(lst, false);
            Assert.Equal("20230200", imgw.GetInstalledModules().Single().ReleaseNumber);
        }

        [Fact]
        public void InstalledModuleMatchesAVersionByModuleIdDateProgressiveOrRelease()
        {
            // The version is named CONTAB01, with progressive 0003, release 20230300 and a release
            // date, under Contabilita of CONTAB.
            Module m = new Module("Contabilita", 1) { Parent = new ApplicationData("CONTAB") };
            VersionData v = new VersionData("Contabilita vers. 2023", "0003", "20230300", new DateTime(2023, 3, 15)) { Name = "CONTAB01", Parent = m };
            // When both a release date and a module id are given, the id decides: the same date
            // with another id is not equal. A matching progressive alone, or release 20230300
            // alone, also matches, while 20230200 does not.
            Assert.True(new InstalledModule("CONTAB", "Contabilita", "x", "", "15.03.2023", "CONTAB01", 0).Equals(v));
            Assert.False(new InstalledModule("CONTAB", "Contabilita", "x", "", "15.03.2023", "ALTRO", 0).Equals(v));
            Assert.True(new InstalledModule("CONTAB", "Contabilita", "x", "0003", 0).Equals(v));
            Assert.True(new InstalledModule("CONTAB", "Contabilita", "20230300", 0).Equals(v));
            Assert.False(new InstalledModule("CONTAB", "Contabilita", "20230200", 0).Equals(v));
        }
    }
}
