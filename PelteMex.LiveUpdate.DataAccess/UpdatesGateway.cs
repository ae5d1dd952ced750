using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
    /// <summary>
    /// Describe aggiornamenti storici e modalità di accesso
    /// </summary>
    public class UpdatesGateway
    {
        /// <summary>
        /// Istanza Log4Net
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(UpdatesGateway));

        /// <summary>
        /// Indica se in fase di ricerca dell'ultima versione va presa in considerazione solo quella
        /// di versione piu' vecchia installata
        /// </summary>
        public static bool RetrieveOnlyNewerVersions = true;

        /// <summary>
        /// Lista delle Applicazioni e dei moduli descritte nel file
        /// </summary>
        private SortedDictionary<string, ApplicationData> applications;

        /// <summary>
        /// Lista dei rinomine di moduli
        /// </summary>
        private SortedDictionary<string, ModuleAlias> aliases;

        /// <summary>
        /// Lista dei rinomine di versioni
        /// </summary>
        private SortedDictionary<string, VersionAlias> versionAliases;


        /// <summary>
        /// Flag che indica se bisogna verificare la licenza del cliente per accedere ai suoi aggiornamenti
        /// </summary>
        private bool checkLicense;

        /// <summary>
        /// Flag che indica se bisogna mostrare tutti i moduli che possono essere installati
        /// </summary>
        private bool displayAllInstallableVersions;

        /// <summary>
        /// Costruttore di default
        /// </summary>
        public UpdatesGateway()
            : this(false, true)
        { }

        /// <summary>
        /// Costruttore per definire se si debba controllare la licenza del cliente per recuperare i suoi aggiornamenti
        /// </summary>
        /// <param name="checkLicense"></param>
        /// <param name="displayAllInstallableVersions">Flag che indica se bisogna mostrare tutti i moduli che possono essere installati</param>
        public UpdatesGateway(bool checkLicense, bool displayAllInstallableVersions)
        {
            // All three catalogs are SortedDictionary instances, so the Get*s methods and
            // SerializeToXml walk them in ascending key order, which keeps the saved XML stable
            // from one save to the next.
            this.applications = new SortedDictionary<string, ApplicationData>();
            this.aliases = new SortedDictionary<string, ModuleAlias>();
            this.versionAliases = new SortedDictionary<string, VersionAlias>();

            this.checkLicense = checkLicense;
            this.displayAllInstallableVersions = displayAllInstallableVersions;
        }

        /// <summary>
        /// Aggiunge un renaming di modulo alla lista
        /// </summary>
        /// <param name="alias"></param>
        public void AddAlias(ModuleAlias alias)
        {
            // A duplicate key is ignored silently, so an existing renaming is never overwritten;
            // delete it first if it needs to change.
            string key = alias.GetKey();
            if (!aliases.ContainsKey(key))
            {
                aliases.Add(key, alias);
            }
        }

        /// <summary>
        /// Elimina un renaming di modulo dalla lista
        /// </summary>
        /// <param name="alias"></param>
        public void DeleteAlias(ModuleAlias alias)
        {
            string key = alias.GetKey();
            if (aliases.ContainsKey(key))
            {
                aliases.Remove(key);
            }
        }

        /// <summary>
        /// Verifica se la lista contiene il renaming di modulo indicato
        /// </summary>
        /// <param name="alias"></param>
        /// <returns></returns>
        public bool HasAlias(ModuleAlias alias)
        {
            string key = alias.GetKey();
            return aliases.ContainsKey(key);
        }

        /// <summary>
        /// Restituisce tutti i renaming di modulo
        /// </summary>
        /// <returns></returns>
        public ICollection<ModuleAlias> GetAliases()
        {
            return aliases.Values;
        }

        /// <summary>
        /// Aggiunge un renaming di versione alla lista
        /// </summary>
        /// <param name="alias"></param>
        public void AddVersionAlias(VersionAlias alias)
        {
            string key = alias.GetKey();
            if (!versionAliases.ContainsKey(key))
            {
                versionAliases.Add(key, alias);
            }
        }

        /// <summary>
        /// Rimuove un renaming di versione dalla lista
        /// </summary>
        /// <param name="alias"></param>
        public void DeleteVersionAlias(VersionAlias alias)
        {
            string key = alias.GetKey();
            if (versionAliases.ContainsKey(key))
            {
                versionAliases.Remove(key);
            }
        }

        /// <summary>
        /// Verifica la presenza di un renaming nella lista
        /// </summary>
        /// <param name="alias"></param>
        /// <returns></returns>
        public bool HasVersionAlias(VersionAlias alias)
        {
            string key = alias.GetKey();
            return versionAliases.ContainsKey(key);
        }

        /// <summary>
        /// Cerca il renaming ricorsivamente, trovando l'ultima versione raggiungibile a partire dal renaming indicato
        /// </summary>
        /// <param name="alias"></param>
        /// <returns></returns>
        public VersionAlias GetVersionAlias(VersionAlias alias)
        {
            // When no renaming matches the starting alias, ret stays null and the method returns
            // null, which NormalizeVersions uses to copy the line unchanged.
            VersionAlias ret = null;
            VersionAlias vaRes = null;
            bool found = false;
            string key = string.Empty;

            // Each hop looks for an exact key first and only falls back to the wildcard key when
            // that fails; a renaming chain that loops back on itself never lets found become
            // false, so the loop would not end.
            vaRes = alias;
            do
            {
                key = vaRes.GetKey();
                found = versionAliases.ContainsKey(key);
                if (found)
                {
                    ret = versionAliases[key];
                }
                else
                {
                    key = vaRes.GetWildcardKey();
                    found = versionAliases.ContainsKey(key);
                    if (found)
                    {
                        VersionAlias wilcardAlias = versionAliases[key];
                        // The wildcard match keeps the release number and progressive of the
                        // requested version and rewrites only the matching part of the
                        // description.
                        string newDescription = vaRes.OldDescription.Replace(wilcardAlias.OldDescription, wilcardAlias.NewDescription);
                        ret = new VersionAlias(wilcardAlias.OldApplication, vaRes.OldDescription, vaRes.OldReleaseNumber, vaRes.OldProgressive,
                            wilcardAlias.NewApplication, newDescription, vaRes.OldReleaseNumber, vaRes.OldProgressive);
                    }
                }
                if (found)
                {
                    // The next lookup starts from the new side of the renaming just found, so A->B
                    // plus B->C resolves A straight to C.
                    vaRes = new VersionAlias(ret.NewApplication, ret.NewDescription, ret.NewReleaseNumber, ret.NewProgressive);
                }
            }
            while (found);

            // Only the last renaming reached is returned, so the caller sees the final target and
            // not the intermediate steps.
            return ret;
        }

        /// <summary>
        /// Restituisce la lista dei rename di versione
        /// </summary>
        /// <returns></returns>
        public ICollection<VersionAlias> GetVersionAliases()
        {
            return versionAliases.Values;
        }

        /// <summary>
        /// Aggiunge una Applicazione alla gestione
        /// </summary>
        /// <param name="app"></param>
        public void AddApplication(ApplicationData app)
        {
            // Application keys are lowercased here and in HasApplication, GetApplication and
            // DeleteApplication, so lookups ignore case; a second application whose name differs
            // only in case is dropped.
            string key = app.Name.ToLower();
            if (!applications.ContainsKey(key))
            {
                applications.Add(key, app);
            }
        }

        /// <summary>
        /// Verifica che nella gestione sia descritta la Applicazione richiesta
        /// </summary>
        /// <param name="appCode"></param>
        /// <returns></returns>
        public bool HasApplication(string appCode)
        {
            string key = appCode.ToLower();
            return applications.ContainsKey(key);
        }

        /// <summary>
        /// Restituisce la Applicazione della gestione data la chiave, cioe il codice dell'applicazione
        /// </summary>
        /// <param name="appCode"></param>
        /// <returns></returns>
        public ApplicationData GetApplication(string appCode)
        {
            string key = appCode.ToLower();
            // This throws KeyNotFoundException for an unknown code, so callers check
            // HasApplication first, as FindModule does.
            return applications[key];
        }

        /// <summary>
        /// Richiede la lista delle Applicazioni gestite
        /// </summary>
        /// <returns></returns>
        public ICollection<ApplicationData> GetApplications()
        {
            return applications.Values;
        }


        /// <summary>
        /// Elimina una Applicazione dalla gestione
        /// </summary>
        /// <param name="app"></param>
        public void DeleteApplication(ApplicationData app)
        {
            string key = app.Name.ToLower();
            if (applications.ContainsKey(key))
            {
                applications.Remove(key);
            }
        }

        /// <summary>
        /// Rimuove tutti i dati prensenti dalla gestione
        /// </summary>
        public void ClearApplications()
        {
            applications.Clear();
        }

        /// <summary>
        /// ESegue la query sulla stored 'sp_VerificareLicenzaCliente' per verifica se l'utente ha in possesso una licenza valida
        /// </summary>
        /// <param name="vatCode"></param>
        /// <param name="m"></param>
        /// <returns></returns>
        public bool HasLicense(string vatCode, Module m)
        {
            // With checkLicense false the database is never contacted and every module counts as
            // licensed.
            bool hasLicense = true;

            try
            {
                if (checkLicense)
                {
                    // A missing connection string, a failed connection or a failed procedure call
                    // all land in the catch, and the module is then treated as unlicensed instead
                    // of being reported as an error to the caller.
                    string connectionString = ConfigurationManager.ConnectionStrings["liveUpdateConnectionString"].ConnectionString;
                    using (SqlConnection jobConnection = new SqlConnection(connectionString))
                    {
                        using (SqlCommand jobCommand = new SqlCommand("sp_VerificareLicenzaCliente"))
                        {
                            jobCommand.CommandType = CommandType.StoredProcedure;
                            jobCommand.Parameters.Add("@PartitaIVA", SqlDbType.VarChar).Value = vatCode;
                            jobCommand.Parameters.Add("@NomeApplicazione", SqlDbType.VarChar).Value = m.Parent.Name;
                            jobCommand.Parameters.Add("@NomeModulo", SqlDbType.VarChar).Value = m.Name;
                            jobCommand.Parameters.Add("@HasLicenza", SqlDbType.Int).Direction = ParameterDirection.Output;
                            jobConnection.Open();
                            jobCommand.Connection = jobConnection;
                            jobCommand.ExecuteNonQuery();
                            // Any output value greater than zero counts as a license; zero or a
                            // negative value means none.
                            hasLicense = Convert.ToInt32(jobCommand.Parameters["@HasLicenza"].Value) > 0 ? true : false;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Error(exc);
                hasLicense = false;
            }

            if (checkLicense)
            {
                logger.DebugFormat("= HasLicense() {0} {1} = {2}", vatCode, m, hasLicense);
            }
            return hasLicense;
        }

        /// <summary>
        /// ESegue la query sulla stored 'sp_VerificareLicenzaCliente' per richiedere l'elenco dei moduli che il cliente 
        /// è abilitato ad installare. Ogni modulo che fa riferimento alla vecchia applicazione viene trasformato nel nuovo
        /// utilizzando i namespace d eivecchi e nuovi moduli
        /// </summary>
        public ICollection<ModuleAlias> GetInstallableModules(string vatCode)
        {
            // On any database error this returns an empty or partly filled list after logging, so
            // callers cannot tell a failure from a customer with no modules.
            List<ModuleAlias> ret = new List<ModuleAlias>();

            try
            {
                string connectionString = ConfigurationManager.ConnectionStrings["liveUpdateConnectionString"].ConnectionString;
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    //Per poter visualizzare sia le vere licenze, sia i moduli che non richiedono una licenza
                    //Per le vere licenze dobbiamo verificare che l'anno di attivazione della prima licenza sia
                    //minore o uguale dell'anno di nascita del modulo
                    string query =
    @"SELECT NomeApplicazione, NomeModulo FROM Clienti INNER JOIN
LicenzeClienti ON Clienti.IdCliente = LicenzeClienti.IdCliente INNER JOIN
LicenzeModuli ON LicenzeClienti.CodiceModulo = LicenzeModuli.CodiceModulo INNER JOIN
Moduli ON LicenzeModuli.IdModulo = Moduli.IdModulo
WHERE PartitaIVA = @PartitaIVA AND (YEAR(DataPrimaAttivazione) <= YEAR(MinDataLicenza) OR MinDataLicenza IS NULL)
UNION SELECT NomeApplicazione, NomeModulo
FROM Moduli
WHERE FlagLicenzaRichiesta = 0
ORDER BY NomeApplicazione, NomeModulo";
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@PartitaIVA", SqlDbType.VarChar).Value = vatCode;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Null columns become empty strings, so a ModuleAlias can be built
                                // with an empty application or module name.
                                string applicationName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                                string moduleName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);

                                ModuleAlias ma = new ModuleAlias(applicationName, moduleName);
                                ret.Add(ma);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Error(exc);
            }

            return ret;
        }

        /// <summary>
        /// Cerca il Modulo della nuova versione riferito al renaming data
        /// </summary>
        /// <param name="alias"></param>
        /// <returns></returns>
        public Module FindModule(ModuleAlias alias)
        {
            return this.FindModule(alias.LoweredNewApplicationName, alias.NewModuleName);
        }

        /// <summary>
        /// Cerca il Modulo collegata a una riferimento vecchio
        /// </summary>
        /// <param name="im"></param>
        public Module FindModule(InstalledModule im)
        {
            return this.FindModule(im.LoweredApplication, im.Name);
        }

        /// <summary>
        /// COnsente di cercare la definizione completa di un modulo data Applicazione e Modulo
        /// </summary>
        /// <param name="applicationName"></param>
        /// <param name="moduleName"></param>
        public Module FindModule(string applicationName, string moduleName)
        {
            Module ret = null;

            if (this.HasApplication(applicationName))
            {
                ApplicationData ad = this.GetApplication(applicationName);
                if (ad.HasModule(moduleName))
                {
                    ret = ad.GetModule(moduleName);
                }
            }

            return ret;
        }

        /// <summary>
        /// Richiede la lista degli Aggiornamenti disponibili, vale a dire tutti le versioni descritte
        /// </summary>
        /// <returns></returns>
        public List<VersionData> GetAvailableUpdates()
        {
            List<VersionData> ret = new List<VersionData>();
            foreach (var item in applications)
            {
                ApplicationData app = item.Value;
                ICollection<Module> modules = app.GetModules();
                foreach (Module m in modules)
                {
                    ICollection<VersionData> versions = m.GetVersions();
                    foreach (VersionData v in versions)
                    {
                        ret.Add(v);
                    }
                }
            }
            // Versions are ordered by application priority, then module priority, then names, then
            // date; see SorterByPriority.
            ret.Sort(new SorterByPriority());
            return ret;
        }

        /// <summary>
        /// Richiede la lista dei moduli aggiornabili presenti sulla macchina e degli futuri installabili e
        /// la salva nel file specificato
        /// </summary>
        /// <param name="installedModules"></param>
        /// <param name="fileName"></param>
        public void GetAvailableUpdates(ICollection<InstalledModule> installedModules, string fileName, string vatCode, DateTime minDate)
        {
            XmlDocument doc = this.GetAvailableUpdates(installedModules, vatCode, minDate);
            doc.Save(fileName);
        }

        /// <summary>
        /// Richiede la lista dei moduli aggiornabili presenti sulla macchina e degli futuri installabili e
        /// la salva nel flush stream specificato
        /// </summary>
        /// <param name="installedModules"></param>
        /// <param name="writer"></param>
        public void GetAvailableUpdates(ICollection<InstalledModule> installedModules, TextWriter writer, string vatCode, DateTime minDate)
        {
            XmlDocument doc = this.GetAvailableUpdates(installedModules, vatCode, minDate);
            writer.Write(doc.OuterXml);
        }

        /// <summary>
        /// Carica il file di configurazione contenete gli aggiornamenti
        /// </summary>
        /// <param name="fileName"></param>
        public void Load(string fileName)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // A null XmlResolver stops the document from resolving external entities or DTDs while
            // loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(fileName);

            // ImportXml clears all three catalogs before filling them again, so Load replaces the
            // current catalog rather than merging into it.
            this.ImportXml(xmlDoc);
        }

        /// <summary>
        /// Carica dal testo XML fornito la lista degli aggiornamenti, sostituendola a quella pregressa
        /// </summary>
        /// <param name="xmlString"></param>
        public void LoadXml(string xmlString)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlString);

            this.ImportXml(xmlDoc);
        }

        /// <summary>
        /// Serializza la lista degli aggiornamenti nel file di configurazione indicato
        /// </summary>
        /// <param name="fileName"></param>
        public void SerializeToXml(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            // The declaration is inserted before the root only after the root is appended, so it
            // ends up first in the saved file.
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            XmlElement applicationsNode = doc.CreateElement("applications");

            //Serializzo tutti gli alias dei nomi dei moduli
            XmlElement aliasesNode = doc.CreateElement("aliases");
            foreach (var item in aliases)
            {
                ModuleAlias ma = item.Value;
                XmlElement newModuleNode = ma.ToXml(doc);
                aliasesNode.AppendChild(newModuleNode);
            }
            applicationsNode.AppendChild(aliasesNode);

            //Serializzo tutti gli alias delle versioni
            XmlElement versionAliasesNode = doc.CreateElement("versionAliases");
            foreach (var item in versionAliases)
            {
                VersionAlias va = item.Value;
                XmlElement newVersionAliasNode = va.ToXml(doc);
                versionAliasesNode.AppendChild(newVersionAliasNode);
            }
            applicationsNode.AppendChild(versionAliasesNode);

            foreach (var item in applications)
            {
                ApplicationData app = item.Value;
                XmlElement newAppNode = app.ToXml(doc);
                applicationsNode.AppendChild(newAppNode);
            }
            doc.AppendChild(applicationsNode);
            doc.InsertBefore(xmldecl, applicationsNode);
            doc.Save(fileName);
        }

        /// <summary>
        /// Converte il file di configurazione presente nel formato Windows con il caricamento degli aggiornamenti
        /// </summary>
        public void ConvertToWindowsFormat(string sourcePath, string outputPath)
        {
            char[] sep = { '|' };
            string updatingModulesFileContent = string.Empty;
            using (StreamWriter sw = new StreamWriter(outputPath))
            {
                using (StreamReader sr = new StreamReader(sourcePath))
                {
                    // The whole source file is read once up front so later lines can check whether
                    // a module row already appears anywhere in it, including further down the
                    // file.
                    updatingModulesFileContent = sr.ReadToEnd();
                }
                using (StreamReader sr = new StreamReader(sourcePath))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        string[] tokens = line.Split(sep);

                        string appName = tokens.Length > 0 ? tokens[0].Trim() : string.Empty;
                        string modName = tokens.Length > 1 ? tokens[1].Trim() : string.Empty;
                        string version = tokens.Length > 2 ? tokens[2].Trim() : string.Empty;
                        string progressive = tokens.Length > 3 ? tokens[3].Trim() : string.Empty;
                        string pubDate = tokens.Length > 4 ? tokens[4].Trim() : string.Empty;
                        string fileName = tokens.Length > 5 ? tokens[5].Trim() : string.Empty;


                        //App name corrected for DPI 2010
                        if (!string.IsNullOrEmpty(appName))
                        {
                            // DELF24 is mapped to F24 before the lookup, so rows with either name
                            // are written under F24.
                            if (appName.ToUpper() == "DELF24")
                            {
                                appName = "F24";
                            }

                            // Rows whose application is not in the catalog, and rows with an empty
                            // application name, are dropped from the output.
                            if (HasApplication(appName))
                            {
                                ApplicationData app = GetApplication(appName);
                                // A row without a module name expands to one row per module of the
                                // application; a row with a module name is copied through
                                // unchanged.
                                if (string.IsNullOrEmpty(modName))
                                {
                                    //Recupero tutti i moduli di aggiornamento, se ce n'è più di uno emetto una tupla per modulo
                                    ICollection<Module> avaiableModules = app.GetModules();
                                    bool isMonoModuleApp = avaiableModules.Count == 1;
                                    foreach (var avMod in avaiableModules)
                                    {
                                        ICollection<VersionData> versions = avMod.GetVersions();
                                        string newDescription = string.Empty;
                                        // When no version of the module has a matching release
                                        // number, the row is written with release number 00000000,
                                        // the module name as description, and the input
                                        // progressive, date and file name.
                                        string newVersion = "00000000";
                                        string newProgressive = progressive;
                                        string newPubDate = pubDate;
                                        string newFileName = fileName;
                                        foreach (var item in versions)
                                        {
                                            if (item.ReleaseNumber == version)
                                            {
                                                newDescription = item.Description;
                                                newVersion = item.ReleaseNumber;
                                                newProgressive = item.ProgressiveNumber;
                                                if (string.IsNullOrEmpty(newPubDate))
                                                {
                                                    newPubDate = item.Date.ToString("dd.MM.yyyy");
                                                }
                                                // A file name given in the source row takes
                                                // priority; the catalog name is used only when the
                                                // row had none.
                                                if (!string.IsNullOrEmpty(newFileName))
                                                {
                                                    break;
                                                }
                                                newFileName = item.Name;
                                                break;
                                            }
                                        }

                                        if (string.IsNullOrEmpty(newDescription))
                                        {
                                            newDescription = avMod.Name;
                                        }

                                        //Devo verificare però che non sia già presente la versione con la notazione a tre token, quello che conta è 
                                        //che la riga non contenga Cse, Cdseng, CsBulky o Ccpf, Cdspa, CcpfBulky
                                        string moduleToken = string.Format("{0}|{1}", appName, avMod.Name);
                                        bool moduleHasBeenWritten = updatingModulesFileContent.Contains(moduleToken);
                                        // For an application with a single module the row is
                                        // always written, even when the file already names that
                                        // module.
                                        if (!moduleHasBeenWritten || isMonoModuleApp)
                                        {
                                            string newLine = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", appName, newDescription, newVersion, newProgressive, newPubDate, newFileName);
                                            sw.WriteLine(newLine);
                                        }

                                    }
                                }
                                else
                                {
                                    string newLine = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", appName, modName, version, progressive, pubDate, fileName);
                                    sw.WriteLine(newLine);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converte il file di configurazione agendo sulle versioni ridenominando a valori più significativi
        /// </summary>
        public void NormalizeVersions(string sourcePath, string outputPath)
        {
            char[] sep = { '|' };
            using (StreamWriter sw = new StreamWriter(outputPath))
            {
                using (StreamReader sr = new StreamReader(sourcePath))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        string[] tokens = line.Split(sep);

                        string appName = tokens.Length > 0 ? tokens[0].Trim() : string.Empty;
                        string modName = tokens.Length > 1 ? tokens[1].Trim() : string.Empty;
                        string version = tokens.Length > 2 ? tokens[2].Trim() : string.Empty;
                        string progressive = tokens.Length > 3 ? tokens[3].Trim() : string.Empty;
                        string pubDate = tokens.Length > 4 ? tokens[4].Trim() : string.Empty;
                        string fileName = tokens.Length > 5 ? tokens[5].Trim() : string.Empty;
                        
                        //Verifico che nella lista non esista già

                        VersionAlias va = new VersionAlias(appName, modName, version, progressive);
                        // When a renaming is found the whole row is rewritten from it; only the
                        // publication date and file name come from the source row.
                        VersionAlias vaRes = GetVersionAlias(va);
                        if (vaRes != null)
                        {
                            string newLine = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", vaRes.NewApplication, vaRes.NewDescription, vaRes.NewReleaseNumber,
                                vaRes.NewProgressive, pubDate, fileName);
                            sw.WriteLine(newLine);
                        }
                        else
                        {
                            string newLine2 = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", appName, modName, version, progressive, pubDate, fileName);
                            sw.WriteLine(newLine2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restituisce il documento xml delle versione installabili
        /// </summary>
        /// <param name="installedModules">il documento restituito</param>
        /// <param name="vatCode">il documento restituito</param>
        /// <returns></returns>
        private XmlDocument GetAvailableUpdates(ICollection<InstalledModule> installedModules, string vatCode, DateTime minDate)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement applicationsNode = doc.CreateElement("applications");
            const string versionsXPath = @"//versions/version";

            //------------------> inizio attività <-------------------------
            foreach (InstalledModule im in installedModules)
            {
                Module m = FindModule(im);

                // A module missing from the catalog, or one without a license, leaves the customer
                // with no node for it.
                if (m != null && this.HasLicense(vatCode, m))
                {
                    ApplicationData app = m.Parent;
                    // An application node is appended only when it holds at least one version
                    // element, so applications with nothing new are left out.
                    XmlElement newAppNode = app.ToXml(doc, im, minDate);
                    int count = newAppNode.SelectNodes(versionsXPath).Count;
                    if (count > 0)
                    {
                        applicationsNode.AppendChild(newAppNode);
                    }
                }
            }

            if (displayAllInstallableVersions)
            {
                // In this mode the modules come from the database query, not from the renaming
                // list; the license is not checked again, since the query itself already returns
                // only licensed or licence-free modules.
                ICollection<ModuleAlias> installableModules = GetInstallableModules(vatCode);
                foreach (ModuleAlias ma in installableModules)
                {
                    //Devo verificare se nella lista non sia già presente il nuovo modulo
                    bool hasNewMod = this.HasInstalledModule(installedModules, ma.NewApplicationName, ma.NewModuleName);
                    // Modules the machine already has are skipped because the first loop has
                    // already handled them.
                    if (!hasNewMod)
                    {
                        //Compongo la versione normalizzata del modulo installabile
                        Module m = FindModule(ma);
                        if (m != null)
                        {
                            ApplicationData app = m.Parent;
                            XmlElement newAppNode = app.ToXml(doc, m, minDate);
                            int count = newAppNode.SelectNodes(versionsXPath).Count;
                            if (count > 0)
                            {
                                applicationsNode.AppendChild(newAppNode);
                            }
                        }
                    }
                }
            }
            else
            {
                //Itero su tutti gli ModuleAlias e verifico se sono presenti nella lista dei moduli installati
                foreach (ModuleAlias ma in aliases.Values)
                {
                    //Condizioni
                    //Se il  vecchio si trova e non si trova il nuovo allora aggiungo la versione descrittare nel nuovo
                    //Se il  vecchio si trova e si trova il nuovo allora devo verificare che la situazione degli aggiornamenti sia completa
                    bool hasOldMod = this.HasInstalledModule(installedModules, ma.OldApplicationName, ma.OldModuleName);
                    bool hasNewMod = this.HasInstalledModule(installedModules, ma.NewApplicationName, ma.NewModuleName);
                    // A renamed module is offered only when the old name is installed and the new
                    // one is not.
                    if (hasOldMod && !hasNewMod)
                    {
                        //Compongo la versione normalizzata del modulo installabile
                        Module m = FindModule(ma);
                        if (m != null && this.HasLicense(vatCode, m))
                        {
                            ApplicationData app = m.Parent;
                            XmlElement newAppNode = app.ToXml(doc, m, minDate);
                            int count = newAppNode.SelectNodes(versionsXPath).Count;
                            if (count > 0)
                            {
                                applicationsNode.AppendChild(newAppNode);
                            }
                        }
                    }
                } 
            }

            doc.AppendChild(applicationsNode);
            doc.InsertBefore(xmldecl, applicationsNode);
            
            //------------------> fine attività <-------------------------

            return doc;
        }

        /// <summary>
        /// Importa i dati da un documento Xml precedentemente generato
        /// </summary>
        /// <param name="doc"></param>
        private void ImportXml(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;

            //Importo la lista degli alias dei nomi moduli
            XmlNodeList aliaseNodes = root.SelectNodes("/applications/aliases/alias");
            // Each catalog is cleared just before it is refilled; if parsing fails partway
            // through, the catalogs that were already cleared stay empty or partly filled.
            aliases.Clear();
            foreach (XmlNode node in aliaseNodes)
            {
                ModuleAlias ma = new ModuleAlias();
                ma.FromXml(node);
                string key = ma.GetKey();
                if (!aliases.ContainsKey(key))
                {
                    aliases.Add(key, ma);
                }
            }

            //Importo la lista degli alias delle versioni
            XmlNodeList versionAliaseNodes = root.SelectNodes("/applications/versionAliases/versionAlias");
            versionAliases.Clear();
            foreach (XmlNode node in versionAliaseNodes)
            {
                VersionAlias va = new VersionAlias();
                va.FromXml(node);
                string key = va.GetKey();
                if (!versionAliases.ContainsKey(key))
                {
                    versionAliases.Add(key, va);
                }
            }

            XmlNodeList appNodes = root.SelectNodes("/applications/application");
            applications.Clear();
            foreach (XmlNode node in appNodes)
            {
                ApplicationData app = new ApplicationData();
                app.FromXml(node);

                // Two application nodes with the same name (ignoring case) are merged: new modules
                // are added and, for a known module, only versions it lacks are added.
                if (this.HasApplication(app.Name))
                {
                    ApplicationData storedApp = this.GetApplication(app.Name);
                    ICollection<Module> modules = app.GetModules();
                    foreach (Module m in modules)
                    {
                        if (!storedApp.HasModule(m.Name))
                        {
                            storedApp.AddModule(m);
                        }
                        else
                        {
                            ICollection<VersionData> versions = m.GetVersions();
                            Module storedModule = storedApp.GetModule(m.Name);
                            foreach (VersionData v in versions)
                            {
                                if (!storedModule.HasVersion(v))
                                {
                                    storedModule.AddVersion(v);
                                }
                            }
                        }
                    }
                }
                else
                {
                    this.AddApplication(app);
                }
            }
        }

        /// <summary>
        /// Verifica se nella lista di moduli installati ce n'è uno che soddisfi applicazione e modulo data 
        /// cioè si corrisponda
        /// </summary>
        /// <param name="installedModules"></param>
        /// <param name="moduleName"></param>
        /// <returns></returns>
        private bool HasInstalledModule(ICollection<InstalledModule> installedModules, string applicationName, string moduleName)
        {
            bool ret = false;

            // Both sides are passed through Module.NormalizeName before comparing, so the match
            // follows that method's rules and not the raw strings.
            string applicationKey = Module.NormalizeName(applicationName);
            string moduleKey = Module.NormalizeName(moduleName);
            foreach (var item in installedModules)
            {
                string curAppName = Module.NormalizeName(item.Application);
                string curModName = Module.NormalizeName(item.Name);
                if (applicationKey == curAppName && moduleKey == curModName)
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }
    }
}
