/*
 * Builds an update catalog in memory with two applications, a module rename and two version
 * renames, saves it to XML and loads it into a second gateway. The later stages share the output
 * folder and the reloaded gateway. A Linux module list is turned into a normalized list, then a
 * Windows-format list, and finally an updates file. The same file is then downloaded once for each
 * of two hashes, each download waited on in turn. Last, a news item is added to an XML file. Each
 * stage prints its results to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PelteMex.LiveUpdate.DataAccess.Example
{
    /// <summary>
    /// Esempio delle chiamate che fa chi cura il catalogo e il server degli aggiornamenti:
    /// catalogo e rinomine, moduli da installazioni Linux, download sincroni, news su file XML.
    /// Uso: mono DataAccessExample.exe [cartella di uscita] [indirizzo dei file]
    /// </summary>
    class Program
    {
        #region Private Constants
        private const string NOTES_HASH = "9e9d15c3321198d9014b21cc655c10faac4ebb0a";
        #endregion

        static void Main(string[] args)
        {
            string input = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "input");
            // The trailing separator lets later code build paths by plain concatenation, such as
            // output + "catalog.xml".
            string output = Path.GetFullPath(args.Length > 0 ? args[0] : "out") + Path.DirectorySeparatorChar;
            // The file name is appended directly to this address, so it has to end with a slash.
            string filesUrl = args.Length > 1 ? args[1] : "http://127.0.0.1:18080/files/";
            // Created before any stage runs because every stage writes into this folder.
            Directory.CreateDirectory(output);

            #region Catalogo
            UpdatesGateway catalog = new UpdatesGateway(false, false);
            ApplicationData contab = new ApplicationData("CONTAB", 1);
            Module contabilita = new Module("Contabilita", 1) { Parent = contab };
            // Each version gets the name CONTAB and the module as its parent before it is added.
            foreach (VersionData v in new[] {
                new VersionData("Contabilita vers. 2023.1", "0001", "20230110", new DateTime(2023, 1, 10)),
                new VersionData("Contabilita vers. 2023.3", "0003", "20230310", new DateTime(2023, 3, 10), "http://127.0.0.1/contab-2023.3.exe", string.Empty) })
            {
                v.Name = "CONTAB";
                v.Parent = contabilita;
                contabilita.AddVersion(v);
            }
            contab.AddModule(contabilita);
            catalog.AddApplication(contab);
            ApplicationData paghe = new ApplicationData("PAGHE", 2);
            Module pagheModule = new Module("Paghe", 1) { Parent = paghe };
            pagheModule.AddVersion(new VersionData("Paghe vers. 2023.4", "0001", "20230400", new DateTime(2023, 4, 3)) { Name = "PAGHE", Parent = pagheModule });
            paghe.AddModule(pagheModule);
            catalog.AddApplication(paghe);

            // Both renames share the same old and new codes and differ only in description; the
            // second is added and then deleted, so the printed check shows the state after that
            // deletion.
            ModuleAlias renamed = new ModuleAlias("CONTABW", "Contabilita Windows", "CONTAB", "Contabilita");
            ModuleAlias wrong = new ModuleAlias("CONTABW", "Errata", "CONTAB", "Contabilita");
            catalog.AddAlias(renamed);
            catalog.AddAlias(wrong);
            catalog.DeleteAlias(wrong);
            Console.WriteLine("Rinomina {0}: {1}; {2}: {3}", renamed, catalog.HasAlias(renamed), wrong, catalog.HasAlias(wrong));

            // PAGHE Linux LNX2023 -> 2023.4; Contabilita Linux -> Contabilita, qualunque rilascio
            catalog.AddVersionAlias(new VersionAlias("PAGHE", "", "LNX2023", "", "PAGHE", "Paghe vers. 2023.4", "20230400", "0001"));
            catalog.AddVersionAlias(new VersionAlias("CONTAB", "Contabilita Linux", "*", "*", "CONTAB", "Contabilita", "*", "*"));
            foreach (VersionAlias va in new[] { new VersionAlias("PAGHE", "", "LNX2023", ""), new VersionAlias("CONTAB", "Contabilita Linux vers. 2023.1", "20230110", "0001") })
            {
                // A null result means no rename matched, and the line prints "nessuna rinomina"
                // instead.
                VersionAlias found = catalog.GetVersionAlias(va);
                Console.WriteLine("Versione {0} {1} {2} -> {3}", va.OldApplication, va.OldDescription, va.OldReleaseNumber,
                    found == null ? "nessuna rinomina" : String.Format("{0} {1} {2} {3}", found.NewApplication, found.NewDescription, found.NewReleaseNumber, found.NewProgressive));
            }

            catalog.SerializeToXml(output + "catalog.xml");
            // A fresh gateway reads the saved file, so the printed counts reflect what survived
            // the XML round trip, not the in-memory catalog.
            UpdatesGateway reloaded = new UpdatesGateway(false, false);
            reloaded.Load(output + "catalog.xml");
            Console.WriteLine("Catalogo salvato e ricaricato: {0} applicazioni, {1} rinomine di moduli, {2} di versioni",
                reloaded.GetApplications().Count, reloaded.GetAliases().Count, reloaded.GetVersionAliases().Count);
            #endregion

            #region Moduli da un'installazione Linux
            InstalledModulesGateway imgw = new InstalledModulesGateway();
            imgw.ParseApplicationIns(Path.Combine(input, "contab.ins"));
            imgw.ParseInstalledModules(Path.Combine(input, "install.log"), true);
            imgw.ExportInstalledModules(output + "linux.lst");
            // Each step reads the file the previous one wrote, so the order linux.lst,
            // normalized.lst, windows.lst cannot change.
            reloaded.NormalizeVersions(output + "linux.lst", output + "normalized.lst");
            reloaded.ConvertToWindowsFormat(output + "normalized.lst", output + "windows.lst");
            imgw.ImportInstalledModules(output + "windows.lst", true);
            // Works from the modules re-imported from windows.lst, so it sees only what came
            // through the whole conversion chain.
            reloaded.GetAvailableUpdates(imgw.GetInstalledModules(), output + "updates.xml", "01234567890", DateTime.MinValue);
            foreach (string file in new[] { "linux.lst", "normalized.lst", "windows.lst", "updates.xml" })
            {
                Console.WriteLine("--- {0}", file);
                Console.WriteLine(File.ReadAllText(output + file).Trim());
            }
            #endregion

            #region Download sincroni
            DownloadManager dm = new DownloadManager(true);
            dm.TempFolder = output;
            AutoResetEvent completed = new AutoResetEvent(false);
            // The handler is attached before any download starts, so the first completion cannot
            // be missed; an auto-reset event rearms after each WaitOne, so the second pass waits
            // again.
            dm.AllDownloadsCompleted += (s, e) => completed.Set();
            foreach (string hash in new[] { NOTES_HASH, "0000000000000000000000000000000000000000" })
            {
                // Each hash gets its own folder, so the printed file check for one pass is not
                // affected by the other.
                string folder = output + (hash == NOTES_HASH ? "download" : "download-hash-errato") + Path.DirectorySeparatorChar;
                dm.DownloadSingleFile(filesUrl + "note-sysintw-2023.6.pdf", hash, "Note", PostDownloadAction.Show, null, folder);
                completed.WaitOne();
                Console.WriteLine("Download con hash {0}: scaricati {1}, rifiutati {2}, {3} {4}", hash, dm.FilesDownloadedCount, dm.FailedDownloadsCount,
                    folder + "note-sysintw-2023.6.pdf", File.Exists(folder + "note-sysintw-2023.6.pdf") ? "presente" : "assente");
            }
            #endregion

            #region News
            NewsGateway newsGateway = new NewsGateway(output + "news.xml", "rivenditore");
            newsGateway.Load();
            News news = new News { Title = "Esempio", Description = "News aggiunta dall'esempio", Publish = true };
            newsGateway.AddNews(news);
            // The second Load rereads the file after AddNews, and Save then writes it before it is
            // printed.
            newsGateway.Load();
            newsGateway.Save();
            Console.WriteLine("--- news.xml");
            Console.WriteLine(File.ReadAllText(output + "news.xml"));
            #endregion
        }
    }
}
