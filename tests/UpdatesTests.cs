/*
 * Builds a small in-memory catalog, with three Contabilita versions under CONTAB and one version
 * under SYSINTW, and uses it to test how UpdatesGateway picks updates. The tests cover the XML
 * round trip from server answer to client list, the rules of Module.GetNewerVersions, and module
 * and version aliases with chains and wildcards. They also cover the Linux path, where install
 * files are exported, normalized, converted to the Windows list format and answered. Catalog and
 * Version are internal so that DatabaseTests can reuse the same catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteMex.LiveUpdate.DataAccess;
using Xunit;

namespace PelteMex.Tests
{
    public class UpdatesTests
    {
        /// <summary>
        /// Each version gets a download URL ending in its release number and the fixed hash abc,
        /// which the first test reads back.
        /// </summary>
        internal static VersionData Version(string description, string progressive, string release, string date)
        {
            VersionData v = new VersionData(description, progressive, release, DateTime.Parse(date));
            v.UpdateUrl = "http://127.0.0.1/files/" + release + ".exe";
            v.UpdateHash = "abc";
            return v;
        }

        internal static UpdatesGateway Catalog()
        {
            UpdatesGateway ugw = new UpdatesGateway(false, false);
            ApplicationData contab = new ApplicationData("CONTAB", 2);
            Module cm = new Module("Contabilita", 1) { Parent = contab };
            foreach (VersionData v in new[] {
                Version("Contabilita vers. 2023.1", "0001", "20230110", "2023-01-10"),
                Version("Contabilita vers. 2023.2", "0001", "20230200", "2023-02-10"),
                Version("Contabilita vers. 2023.3", "0002", "20230310", "2023-03-10") })
            {
                // Parent is set before each AddVersion, and likewise for the module, so
                // Parent.Parent reaches the application.
                v.Parent = cm;
                cm.AddVersion(v);
            }
            contab.AddModule(cm);
            ApplicationData sysint = new ApplicationData("SYSINTW", 1);
            Module sm = new Module("Interfaccia applicativi", 1) { Parent = sysint };
            VersionData sv = Version("Interfaccia vers. 2023.6", "0001", "20230600", "2023-06-01");
            sv.Parent = sm;
            sm.AddVersion(sv);
            sysint.AddModule(sm);
            ugw.AddApplication(contab);
            ugw.AddApplication(sysint);
            return ugw;
        }

        [Fact]
        public void ServerAnswerGivesTheClientTheNewerVersionsInPriorityOrder()
        {
            string catalogFile = Path.GetTempFileName();
            // Going through a temp file makes the server gateway work from the serialized XML
            // rather than from the objects.
            Catalog().SerializeToXml(catalogFile);
            UpdatesGateway server = new UpdatesGateway(false, false);
            server.Load(catalogFile);
            File.Delete(catalogFile);

            // The CONTAB entry uses a version description as its module name and still matches.
            // SYSINTW at 20230500 is below the catalog's 20230600.
            List<InstalledModule> installed = new List<InstalledModule> {
                new InstalledModule("CONTAB", "Contabilita vers. 2023.1", "20230110", 0),
                new InstalledModule("SYSINTW", "Interfaccia applicativi", "20230500", 0),
                new InstalledModule("IGNOTO", "Altro", "1", 0) };
            StringWriter answer = new StringWriter();
            server.GetAvailableUpdates(installed, answer, "01234567890", DateTime.MinValue);

            UpdatesGateway client = new UpdatesGateway();
            // A gateway made without arguments reads the answer as the client does, and its
            // GetAvailableUpdates lists the versions in answer order.
            client.LoadXml(answer.ToString());
            List<VersionData> updates = client.GetAvailableUpdates();
            // SYSINTW ha priorita' 1, CONTAB 2; la 2023.1 installata non torna, il modulo ignoto e' saltato
            Assert.Equal(new[] { "20230600", "20230200", "20230310" }, updates.Select(u => u.ReleaseNumber));
            Assert.Equal("CONTAB", updates[2].Parent.Parent.Name);
            // The URL and hash survive the round trip.
            Assert.Equal("http://127.0.0.1/files/20230310.exe", updates[2].UpdateUrl);
            Assert.Equal("abc", updates[2].UpdateHash);
        }

        [Fact]
        public void NewerVersionsFollowReleaseDateProgressiveAndMajorRules()
        {
            Module m = Catalog().GetApplication("contab").GetModule("Contabilita");
            List<VersionData> all = m.GetVersions().ToList();

            // rilascio uguale: con data conta la data, senza data il progressivo fa da base
            Assert.Equal(new[] { "20230200", "20230310" }, m.GetNewerVersions("20230110", "", DateTime.MinValue).Select(v => v.ReleaseNumber));
            Assert.Equal(3, m.GetNewerVersions("20230110", "", new DateTime(2023, 1, 5)).Count);
            Assert.Empty(m.GetNewerVersions("20230310", "0002", DateTime.MinValue));
            Assert.Empty(m.GetNewerVersions("20230310", "", new DateTime(2023, 3, 10)));
            // A hidden version is skipped. The flag is restored because later asserts need all
            // three versions.
            all[2].IsVisible = false;
            Assert.Equal(new[] { "20230200" }, m.GetNewerVersions("20230110", "", DateTime.MinValue).Select(v => v.ReleaseNumber));
            all[2].IsVisible = true;

            // dal modulo installato si riparte dall'ultima major: 20230200 (finisce in 00) o quella forzata
            InstalledModule old = new InstalledModule("CONTAB", "Contabilita", "20230010", 0);
            Assert.Equal(new[] { "20230200", "20230310" }, m.GetNewerVersions(old).Select(v => v.ReleaseNumber));
            all[2].MajorRule = MajorVersion.True;
            // MajorVersion.True makes 20230310 the starting point, so only it is offered;
            // DefaultRule puts the normal rule back.
            Assert.Equal(new[] { "20230310" }, m.GetNewerVersions(old).Select(v => v.ReleaseNumber));
            all[2].MajorRule = MajorVersion.DefaultRule;

            // rilascio non numerico: confronto sulla descrizione, poi sulla data; nessuna corrispondenza: tutte dall'ultima major
            Assert.Equal(new[] { "20230310" }, m.GetNewerVersions(new InstalledModule("CONTAB", "Contabilita vers. 2023.2", "", "", "10.02.2023", "", 0)).Select(v => v.ReleaseNumber));
            // An unknown description with an empty release gives 20230200 and 20230310.
            Assert.Equal(2, m.GetNewerVersions(new InstalledModule("CONTAB", "Sconosciuto", "", 0)).Count);
        }
        [Fact]
        public void RenamingsResolveThroughChainsAndWildcards()
        {
            UpdatesGateway ugw = Catalog();
            // HasAlias compares by value, so a new alias with the same four fields is found.
            ModuleAlias alias = new ModuleAlias("CONTABW", "Contabilita Windows", "CONTAB", "Contabilita");
            ugw.AddAlias(alias);
            Assert.True(ugw.HasAlias(new ModuleAlias("CONTABW", "Contabilita Windows", "CONTAB", "Contabilita")));
            ugw.DeleteAlias(alias);
            Assert.False(ugw.HasAlias(alias));

            // The aliases chain A to B and B to C, so looking up A ends at C, with C's progressive
            // 0003.
            ugw.AddVersionAlias(new VersionAlias("A", "Uno", "1", "", "B", "Due", "2", ""));
            ugw.AddVersionAlias(new VersionAlias("B", "Due", "2", "", "C", "Tre", "3", "0003"));
            ugw.AddVersionAlias(new VersionAlias("CONTAB", "Contabilita Linux", "*", "*", "CONTAB", "Contabilita", "*", "*"));
            VersionAlias chained = ugw.GetVersionAlias(new VersionAlias("A", "Uno", "1", ""));
            Assert.Equal("C|Tre|3|0003", string.Join("|", chained.NewApplication, chained.NewDescription, chained.NewReleaseNumber, chained.NewProgressive));
            // With wildcards on both sides, Contabilita Linux inside the description becomes
            // Contabilita, and the release and progressive are copied from the query.
            VersionAlias wildcard = ugw.GetVersionAlias(new VersionAlias("CONTAB", "Contabilita Linux vers. 2023.1", "20230110", "0001"));
            Assert.Equal("CONTAB|Contabilita vers. 2023.1|20230110|0001", string.Join("|", wildcard.NewApplication, wildcard.NewDescription, wildcard.NewReleaseNumber, wildcard.NewProgressive));
            // A query no alias matches returns null.
            Assert.Null(ugw.GetVersionAlias(new VersionAlias("X", "Y", "1", "")));
        }

        [Fact]
        public void LinuxModuleListsAreNormalizedConvertedAndAnswered()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lnx" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            // contab.ins gives the application and its current release. install.log uses a Linux
            // date text and the non-numeric release LNX5, which the alias added below maps to
            // 20230500.
            File.WriteAllText(dir + "contab.ins", "PRODOTTO=\"CONTAB\";\nRELCUR=\"20230110\";\n");
            File.WriteAllText(dir + "install.log", "APPL=SYSINTW|REL=LNX5|ERR=0|DATA=Tue Oct 03 10:15:30 CEST 2023\n");
            UpdatesGateway ugw = Catalog();
            ugw.AddVersionAlias(new VersionAlias("SYSINTW", "", "LNX5", "", "SYSINTW", "Interfaccia applicativi vers. 2023.5", "20230500", "0001"));
            // secondo modulo di CONTAB senza il rilascio installato: la sua riga tiene i valori della riga letta
            Module rm = new Module("Ritenute", 2) { Parent = ugw.GetApplication("CONTAB") };
            VersionData rv = Version("Ritenute vers. 2023.1", "0003", "20230120", "2023-01-20");
            rv.Parent = rm;
            rm.AddVersion(rv);
            ugw.GetApplication("CONTAB").AddModule(rm);

            InstalledModulesGateway imgw = new InstalledModulesGateway();
            imgw.ParseApplicationIns(dir + "contab.ins");
            imgw.ParseInstalledModules(dir + "install.log", true);
            imgw.ExportInstalledModules(dir + "linux.lst");
            ugw.NormalizeVersions(dir + "linux.lst", dir + "normalized.lst");
            ugw.ConvertToWindowsFormat(dir + "normalized.lst", dir + "windows.lst");
            // SYSINTW comes from the alias with no date, and Contabilita takes its description,
            // progressive and release date from the matching catalog version. Ritenute gets
            // release 00000000 and empty fields.
            Assert.Equal(new[] { "SYSINTW|Interfaccia applicativi vers. 2023.5|20230500|0001||", "CONTAB|Contabilita vers. 2023.1|20230110|0001|10.01.2023|",
                "CONTAB|Ritenute|00000000|||" },
                File.ReadAllLines(dir + "windows.lst"));

            imgw.ImportInstalledModules(dir + "windows.lst", true);
            // This overload writes the answer to a file. The releases are sorted because their
            // order is not checked. 00000000 lets the single Ritenute version through, beside the
            // two later Contabilita releases and 20230600.
            ugw.GetAvailableUpdates(imgw.GetInstalledModules(), dir + "updates.xml", "01234567890", DateTime.MinValue);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(dir + "updates.xml");
            Assert.Equal(new[] { "20230120", "20230200", "20230310", "20230600" },
                doc.SelectNodes("//version/@release").Cast<System.Xml.XmlNode>().Select(n => n.Value).OrderBy(r => r));
            Directory.Delete(dir, true);
        }
    }
}
