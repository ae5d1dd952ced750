/*
 * Builds an in-memory table of installed modules from several sources: a base-modules file,
 * per-application files, installation logs, a pipe-delimited data file and a registry value. The
 * table is keyed by each module's GetKey value and kept in key order. Every source except
 * ImportInstalledModules goes through AddInstalledModule, which keeps one entry per key and lets
 * the entry with the later or equal InstallDate win. ImportInstalledModules instead clears the
 * table and resolves duplicates itself. The static Extract helpers turn "KEY=value" log tokens
 * into strings, error codes and dates, and ExportInstalledModules writes the table back in the
 * six-field layout Import reads, ordered by install date.
 */
namespace PelteMex.LiveUpdate.DataAccess
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Rappresenta una tabella di lookup dei moduli installabili
    /// </summary>
    public class InstalledModulesGateway
    {
        /// <summary>
        /// Shared by all instances and used to record registry and date-parsing failures, which are
        /// otherwise swallowed.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(InstalledModulesGateway));

        /// <summary>
        /// Collezione di moduli installati
        /// </summary>
        private SortedDictionary<string, InstalledModule> installedModules;

        /// <summary>
        /// Costruisce una nuova istanza di InstalledModulesGateway
        /// </summary>
        public InstalledModulesGateway()
        {
            // The table starts empty. Only ImportInstalledModules and ClearInstalledModules empty
            // it again, so calling several Parse or Detect methods in sequence merges their
            // results.
            installedModules = new SortedDictionary<string, InstalledModule>();
        }

        /// <summary>
        /// Analizza il contenuto di un file contenente i dati sui moduli base installati su un'installazione AcuCobol
        /// </summary>
        public void ParseBaseModules(string baseModulePath)
        {
            // Holds the value of the last recognised line; each module is built from its own line,
            // so nothing carries over between lines through this variable.
            string releaseNumber = string.Empty;
            // A missing file is ignored and leaves the table unchanged.
            if (File.Exists(baseModulePath))
            {
                // Every module found in this file gets the file's last-write time as its install
                // date, so that timestamp is what AddInstalledModule compares against entries from
                // other sources.
                DateTime creationDate = File.GetLastWriteTime(baseModulePath);
                using (StreamReader sr = new StreamReader(baseModulePath))
                {
                    string line = string.Empty;
                    // Lines are trimmed before matching, so leading indentation is tolerated, but
                    // the key prefixes are matched case-sensitively.
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (!string.IsNullOrEmpty(line))
                        {
                            // "SYSINTW=" is 8 characters, so Length > 8 ensures something follows
                            // it; a value made only of spaces still yields an empty release after
                            // Trim.
                            if (line.StartsWith("SYSINTW=") && line.Length > 8)
                            {
                                releaseNumber = line.Substring(8).Trim();
                                InstalledModule module = new InstalledModule("SYSINTW", "Interfaccia applicativi", releaseNumber, string.Empty, 0);
                                module.InstallDate = creationDate;
                                // Only modules whose ErrorCode is 0 are added; the constructor
                                // receives 0 here, but the property is what decides.
                                if (module.ErrorCode == 0)
                                {
                                    AddInstalledModule(module);
                                }
                            }
                            else if (line.StartsWith("RUNTIME=") && line.Length > 8)
                            {
                                // Hyphens are stripped from the runtime release, so
                                // "RUNTIME=9-1-2" gives release "912".
                                releaseNumber = line.Substring(8).Replace("-", string.Empty).Trim();
                                InstalledModule module = new InstalledModule("RUNTIME", "Runtime AcuCobol", releaseNumber, string.Empty, 0);
                                module.InstallDate = creationDate;
                                if (module.ErrorCode == 0)
                                {
                                    AddInstalledModule(module);
                                }
                            }
                            else if (line.StartsWith("SG_VER=") && line.Length > 7)
                            {
                                // "SG_VER=" is 7 characters and double quotes are stripped, so
                                // SG_VER="5.1" gives 5.1; the module is stored under the name
                                // SYSINTG rather than the key found in the file.
                                releaseNumber = line.Substring(7).Replace("\"", string.Empty).Trim();
                                InstalledModule module = new InstalledModule("SYSINTG", "Sysint Gateway", releaseNumber, string.Empty, 0);
                                module.InstallDate = creationDate;
                                if (module.ErrorCode == 0)
                                {
                                    AddInstalledModule(module);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one per-application file, naming the module after the file and taking the release
        /// from the last line that holds a release assignment; the resulting module is always
        /// flagged as Linux.
        /// </summary>
        public void ParseApplicationIns(string filePath)
        {
            if (File.Exists(filePath))
            {
                // Matches RELCUR, SG_VER, VERSYS or VERSION in any letter case, followed by "=",
                // and captures the value up to the next ';' or the end of the line; only the first
                // match within a line is used.
                Regex releaseRegex = new Regex(@"(RELCUR|SG_VER|VERSYS|VERSION)=([^;]+)", RegexOptions.IgnoreCase);
                // The application name is the file name without its extension, in upper case; for
                // example, a file named abc.ins yields ABC.
                string application = Path.GetFileNameWithoutExtension(filePath).ToUpper();
                string release = string.Empty;
                using (StreamReader sr = new StreamReader(filePath))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        Match match = releaseRegex.Match(line);
                        if (match.Success)
                        {
                            // Each matching line overwrites the previous value, so the last match
                            // in the file wins; quotes are removed, so VERSION="2.4"; gives 2.4.
                            release = match.Groups[2].Value.Replace("\"", string.Empty);
                        }
                    }
                    // A file with no matching line produces no module.
                    if (!string.IsNullOrEmpty(release))
                    {
                        InstalledModule module = new InstalledModule(application, string.Empty, release, string.Empty, 0);
                        module.IsLinux = true;
                        // As in ParseBaseModules, the file's last-write time serves as the install
                        // date for the later-wins rule in AddInstalledModule.
                        module.InstallDate = File.GetLastWriteTime(filePath);
                        if (module.ErrorCode == 0)
                        {
                            AddInstalledModule(module);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Analizza il contenuto di un file di log ed estra i dati di installazione dei moduli. Inzialmente i dati vengono messi
        /// in un dizionario: se per una certa chiave ci sono più installazioni, viene presa quella
        /// più recente in base alla data di implementazione
        /// </summary>
        public void ParseInstalledModules(string installLogPath)
        {
            // Non-Linux variant, in which a module needs a non-empty description to be added.
            ParseInstalledModules(installLogPath, false);
        }

        /// <summary>
        /// Scans an installation log in two layouts. A line starting with "APPL=" carries all
        /// module fields as pipe-separated tokens and is handled on its own. Otherwise a block
        /// opens with "&gt;&gt; modulo.inf:BEGIN" and may contain PROGRESSIVO, DATARIL and MODULO
        /// lines that set the progressive number, release date and module id. The block then closes
        /// with "&gt;&gt; modulo.inf:END", followed by the pipe-separated tokens. When isLinux is
        /// true, a module is accepted even without a description.
        /// </summary>
        public void ParseInstalledModules(string installLogPath, bool isLinux)
        {
            // True only between a BEGIN marker and its END marker; PROGRESSIVO, DATARIL and MODULO
            // lines outside a block are ignored.
            bool inModuleInfBlock = false;

            string temp = string.Empty;
            // These values collect data across the lines of a block until the END line builds the
            // module, so they live outside the read loop and are reset at each block boundary.
            string application = string.Empty;
            string description = string.Empty;
            string release = string.Empty;
            string progressive = string.Empty;
            string releaseDate = string.Empty;
            string moduleId = string.Empty;
            DateTime installDate = DateTime.MinValue;
            int errorCode = 0;

            // A missing log file is ignored and leaves the table unchanged.
            if (File.Exists(installLogPath))
            {
                using (StreamReader sr = new StreamReader(installLogPath))
                {
                    string line = string.Empty;

                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (!string.IsNullOrEmpty(line))
                        {
                            // The APPL= test comes first, so such a line is handled as a
                            // stand-alone record even inside a block, and it also clears any
                            // progressive number, release date and module id already collected in
                            // that block.
                            if (line.StartsWith("APPL="))
                            {
                                application = string.Empty;
                                description = string.Empty;
                                release = string.Empty;
                                progressive = string.Empty;
                                releaseDate = string.Empty;
                                moduleId = string.Empty;
                                installDate = DateTime.MinValue;
                                errorCode = 0;
                                // ExtractApplicationInfo does not set the progressive number,
                                // release date or module id, so an APPL= record always reaches the
                                // constructor with those three empty.
                                ExtractApplicationInfo(line, out application, out description, out release, out errorCode, out installDate);
                                // Requires an application name and, unless isLinux, a description;
                                // records missing either are dropped.
                                if (!string.IsNullOrEmpty(application) && (!string.IsNullOrEmpty(description) || isLinux))
                                {
                                    InstalledModule module = new InstalledModule(application, description, release, progressive, releaseDate, moduleId, errorCode);
                                    module.IsLinux = isLinux;
                                    module.InstallDate = installDate;
                                    // The error code parsed from the ERR token goes into the
                                    // module, and only a module whose ErrorCode is 0 is kept, so a
                                    // record with a non-zero code, or with an ERR token that has
                                    // no digits (code -1), is left out.
                                    if (module.ErrorCode == 0)
                                    {
                                        AddInstalledModule(module);
                                    }
                                }
                            }
                            else if (line.StartsWith(">> modulo.inf:BEGIN"))
                            {
                                // Opening a block discards anything left over from an earlier
                                // block that had no END line.
                                inModuleInfBlock = true;
                                application = string.Empty;
                                description = string.Empty;
                                release = string.Empty;
                                progressive = string.Empty;
                                releaseDate = string.Empty;
                                moduleId = string.Empty;
                                installDate = DateTime.MinValue;
                                errorCode = 0;
                            }
                            else if (inModuleInfBlock && line.StartsWith(">> modulo.inf:END"))
                            {
                                inModuleInfBlock = false;
                                // ">> modulo.inf:END" is 17 characters, so the rest of the line,
                                // the pipe-separated tokens, is what gets parsed; an END line with
                                // nothing after it yields no application and adds no module.
                                temp = line.Substring(17);
                                ExtractApplicationInfo(temp, out application, out description, out release, out errorCode, out installDate);
                                if (!string.IsNullOrEmpty(application))
                                {
                                    if (!string.IsNullOrEmpty(description) || isLinux)
                                    {
                                        InstalledModule module = new InstalledModule(application, description, release, progressive, releaseDate, moduleId, errorCode);
                                        module.IsLinux = isLinux;
                                        module.InstallDate = installDate;
                                        if (module.ErrorCode == 0)
                                        {
                                            AddInstalledModule(module);
                                        }
                                    }
                                }

                                // Clears the block's values so that the next block or APPL= line
                                // does not inherit them.
                                application = string.Empty;
                                description = string.Empty;
                                release = string.Empty;
                                progressive = string.Empty;
                                releaseDate = string.Empty;
                                moduleId = string.Empty;
                                installDate = DateTime.MinValue;
                                errorCode = 0;
                            }
                            else if (inModuleInfBlock && line.StartsWith("PROGRESSIVO"))
                            {
                                // "PROGRESSIVO" is 11 characters, but 14 are skipped, so the value
                                // starts 3 characters after the key; a line of 14 characters or
                                // fewer leaves the progressive number unchanged.
                                if (line.Length > 14)
                                {
                                    progressive = line.Substring(14).Trim();
                                    if (progressive.Length > 0)
                                    {
                                        // The last character of the trimmed value is dropped and
                                        // double quotes are removed, so a remainder written as
                                        // "12" plus one trailing character becomes 12, whatever
                                        // that character is.
                                        progressive = progressive.Remove(progressive.Length - 1);
                                        progressive = progressive.Replace("\"", "");
                                    }
                                }
                            }
                            else if (inModuleInfBlock && line.StartsWith("DATARIL"))
                            {
                                // "DATARIL" is 7 characters and 11 are skipped; the same
                                // drop-the-last-character and unquote rule applies, and the text
                                // is passed on as a string for the constructor to interpret.
                                if (line.Length > 11)
                                {
                                    releaseDate = line.Substring(11).Trim();
                                    if (releaseDate.Length > 0)
                                    {
                                        releaseDate = releaseDate.Remove(releaseDate.Length - 1);
                                        releaseDate = releaseDate.Replace("\"", "");
                                    }
                                }
                            }
                            else if (inModuleInfBlock && line.StartsWith("MODULO") && line.Length > 10)
                            {
                                // "MODULO" is 6 characters and 10 are skipped; a line only needs
                                // more than 10 characters to be read here, and its value is
                                // trimmed by the same rule as the progressive number.
                                moduleId = line.Substring(10).Trim();
                                if (moduleId.Length > 0)
                                {
                                    moduleId = moduleId.Remove(moduleId.Length - 1);
                                    moduleId = moduleId.Replace("\"", "");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Elimina tutti i moduli installati
        /// </summary>
        public void ClearInstalledModules()
        {
            // Also empties any collection already returned by GetInstalledModules, since that is a
            // live view of the same dictionary.
            installedModules.Clear();
        }

        /// <summary>
        /// Carica i dati su file in una collezione di moduli installabili
        /// </summary>
        /// <param name="filePath">Percorso del file dati</param>
        public void ImportInstalledModules(string filePath)
        {
            // Non-Linux variant, in which duplicate keys are resolved with CompareTo.
            ImportInstalledModules(filePath, false);
        }

        /// <summary>
        /// Replaces the whole table with the records of a pipe-delimited file in the layout
        /// ExportInstalledModules writes: application, description, release, progressive, release
        /// date and module id. Unlike the Parse methods, it does not check that the file exists, so
        /// a missing file surfaces as an exception from StreamReader.
        /// </summary>
        public void ImportInstalledModules(string filePath, bool isLinux)
        {
            char[] separators = { '|' };

            // Clearing first means that earlier Parse or Detect results are discarded, not merged.
            installedModules.Clear();

            using (StreamReader file = new StreamReader(filePath))
            {
                string record = string.Empty;
                while ((record = file.ReadLine()) != null)
                {
                    // Missing trailing fields become empty strings, so short or blank lines still
                    // build a module, and HasKey decides whether it is kept.
                    string[] fields = record.Split(separators);
                    string application = fields.Length > 0 ? fields[0].Trim() : string.Empty;
                    string description = fields.Length > 1 ? fields[1].Trim() : string.Empty;
                    string release = fields.Length > 2 ? fields[2].Trim() : string.Empty;
                    string progressive = fields.Length > 3 ? fields[3].Trim() : string.Empty;
                    string releaseDate = fields.Length > 4 ? fields[4].Trim() : string.Empty;
                    string moduleId = fields.Length > 5 ? fields[5].Trim() : string.Empty;

                    // Imported records always get error code 0 and no InstallDate here, so the
                    // date rule of AddInstalledModule is not used; duplicates are settled below
                    // instead.
                    InstalledModule module = new InstalledModule(application, description, release, progressive, releaseDate, moduleId, 0);
                    module.IsLinux = isLinux;

                    if (module.HasKey())
                    {
                        string key = module.GetKey();
                        if (!installedModules.ContainsKey(key))
                        {
                            installedModules.Add(key, module);
                        }
                        else
                        {
                            InstalledModule old = installedModules[key];
                            if (isLinux)
                            {
                                // On Linux, the later line in the file simply replaces the stored
                                // one.
                                installedModules[key] = module;
                            }
                            else
                            {
                                // Otherwise the new record replaces the stored one when CompareTo
                                // reports it equal or greater, so among equal records the later
                                // line also wins.
                                if (module.CompareTo(old) >= 0)
                                {
                                    installedModules[key] = module;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the VERSION string from a fixed key path under HKEY_LOCAL_MACHINE\Software and,
        /// when it is present and non-empty, adds a module built from it through
        /// AddInstalledModule.
        /// </summary>
        public void DetectTeamPortalVersion()
        {
            string version = string.Empty;

            try
            {
                // Each level of the key path is checked for null, so a missing key at any level
                // leaves the table unchanged without an exception; each opened key is disposed by
                // its using statement.
                using (RegistryKey software = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software"))
                if (software != null)
                {
                    using (RegistryKey solraDex = software.OpenSubKey("SolraDex"))
                    if (solraDex != null)
                    {
                        using (RegistryKey teamPortal = solraDex.OpenSubKey("TeamPortal"))
                        if (teamPortal != null)
                        {
                            // The cast throws if VERSION holds a non-string value; that exception,
                            // like any registry access error, is caught and logged below.
                            version = (string)teamPortal.GetValue("VERSION", string.Empty);
                            if (!string.IsNullOrEmpty(version))
                            {
                                InstalledModule module = new InstalledModule("TEAMPORTAL", "TeamPortal", version, 0);
                                // Only HasKey is checked here, not ErrorCode, and InstallDate is
                                // not assigned before the module goes to AddInstalledModule.
                                if (module.HasKey())
                                {
                                    AddInstalledModule(module);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, leaving the table as it was.
                InstalledModulesGateway.logger.Error(ex);
            }
        }

        /// <summary>
        /// Esporta i dati dei moduli installabili su file
        /// </summary>
        /// <param name="filePath">Percorso del file dati</param>
        public void ExportInstalledModules(string filePath)
        {
            // Overwrites the target file, and writes the modules ordered by install date rather
            // than by key.
            using (StreamWriter file = new StreamWriter(filePath))
            {
                SortedDictionary<string, InstalledModule> order = new SortedDictionary<string, InstalledModule>();

                // Tiene conto dell'ordine di installazione dei moduli
                foreach (KeyValuePair<string, InstalledModule> kv in installedModules)
                {
                    InstalledModule module = kv.Value;
                    // The sort key is the install date as yyyyMMddHHmmss followed by the
                    // dictionary key. Modules from the same second therefore fall back to key
                    // order, and the composite key stays unique because dictionary keys are
                    // unique. Modules with no date (DateTime.MinValue) get the prefix
                    // 00010101000000 and come first.
                    string key = string.Format("{0:yyyyMMddHHmmss}_{1}", module.InstallDate, kv.Key);
                    order.Add(key, module);
                }

                foreach (KeyValuePair<string, InstalledModule> kv in order)
                {
                    InstalledModule module = kv.Value;
                    // Writes the six pipe-separated fields that ImportInstalledModules reads back.
                    // A release date equal to DateTime.MinValue becomes an empty field, and any
                    // other date is written as dd.MM.yyyy. InstallDate and IsLinux are not
                    // written.
                    file.WriteLine("{0}|{1}|{2}|{3}|{4}|{5}", module.Application, module.Description, module.ReleaseNumber, module.ProgressiveNumber, module.ReleaseDate > DateTime.MinValue ? module.ReleaseDate.ToString("dd.MM.yyyy") : string.Empty, module.ModuleId);
                }
            }
        }

        /// <summary>
        /// Ritorna la lista dei moduli installabili
        /// </summary>
        /// <returns>Lista dei moduli installabili</returns>
        public ICollection<InstalledModule> GetInstalledModules()
        {
            // Returns the dictionary's live value collection in key order, not a copy, so later
            // Parse, Import or Clear calls change what the caller sees.
            return installedModules.Values;
        }

        /// <summary>
        /// Scans every module and compares it with version through InstalledModule.Equals, stopping
        /// at the first match; an empty table gives false.
        /// </summary>
        public bool HasInstalledModule(VersionData version)
        {
            bool found = false;

            if (installedModules != null)
            {
                foreach (KeyValuePair<string, InstalledModule> kv in installedModules)
                {
                    InstalledModule module = kv.Value;
                    if (module.Equals(version))
                    {
                        found = true;
                        break;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Merge rule shared by the Parse and Detect methods: one entry per GetKey value. A new
        /// module replaces the stored one when its InstallDate is later or equal, so with equal
        /// dates the last call wins.
        /// </summary>
        private void AddInstalledModule(InstalledModule im)
        {
            string key = im.GetKey();

            if (!installedModules.ContainsKey(key))
            {
                installedModules.Add(key, im);
                return;
            }

            InstalledModule old = installedModules[key];
            if (im.InstallDate >= old.InstallDate)
            {
                installedModules[key] = im;
            }
        }

        /// <summary>
        /// Returns the text after the first '=', with surrounding whitespace removed, or an empty
        /// string when there is no '='; "REL = 3.2 " gives "3.2", and "A=b=c" gives "b=c".
        /// </summary>
        public static string ExtractValue(string token)
        {
            int pos = 0;
            string result = string.Empty;

            pos = token.IndexOf("=");
            if (pos != -1)
            {
                result = token.Substring(pos + 1);
            }

            return result.Trim();
        }

        /// <summary>
        /// Returns the first run of digits in the token's value as an int, ignoring any sign, so
        /// "ERR=E042x" gives 42 and "ERR=-5" gives 5. The result is -1 when the value is empty, has
        /// no digits, or its digits overflow an int.
        /// </summary>
        public static int ExtractErrorCode(string token)
        {
            int result = -1;

            string value = string.Empty;
            string digits = string.Empty;

            value = ExtractValue(token);
            if (!string.IsNullOrEmpty(value))
            {
                Match match = Regex.Match(value, @"([^0-9]*)(?<digits>[0-9]+)([^0-9]*)");
                if (match.Success)
                {
                    digits = match.Groups["digits"].Value;
                    if (!int.TryParse(digits, out result))
                    {
                        result = -1;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Turns a date token from an installation log into a DateTime, returning DateTime.MinValue
        /// when none of three accepted layouts matches. The text is normalised first: commas become
        /// spaces, dots become colons, the zone names GMT, CET and CEST are removed, runs of
        /// whitespace collapse to one space, the first four characters are dropped, and Italian
        /// month abbreviations are turned into English ones.
        /// </summary>
        public static DateTime ExtractInstallDate(string token)
        {
            DateTime installDate = DateTime.MinValue;
            string dateValue = ExtractValue(token);
            dateValue = dateValue.Replace(",", " ");
            // Dots become colons so that a time written as 10.30.00 reads 10:30:00; every other
            // dot in the value is converted too.
            dateValue = dateValue.Replace(".", ":");
            dateValue = dateValue.Replace("GMT", "");
            dateValue = dateValue.Replace("CET", "");
            dateValue = dateValue.Replace("CEST", "");
            dateValue = Regex.Replace(dateValue, @"\s+", " ");
            // Drops the first four characters, for example a three-letter word and its space in
            // front of the month; at this point the value must have at least four characters.
            dateValue = dateValue.Substring(4);
            // The replacements match lower-case text anywhere in the value, so English
            // abbreviations that start with a capital letter are left alone, and the invariant
            // culture can then read the month names.
            dateValue = dateValue.Replace("gen", "Jan");
            dateValue = dateValue.Replace("feb", "Feb");
            dateValue = dateValue.Replace("mar", "Mar");
            dateValue = dateValue.Replace("apr", "Apr");
            dateValue = dateValue.Replace("mag", "May");
            dateValue = dateValue.Replace("giu", "Jun");
            dateValue = dateValue.Replace("lug", "Jul");
            dateValue = dateValue.Replace("ago", "Aug");
            dateValue = dateValue.Replace("set", "Sep");
            dateValue = dateValue.Replace("ott", "Oct");
            dateValue = dateValue.Replace("nov", "Nov");
            dateValue = dateValue.Replace("dic", "Dec");

            try
            {
                // Elimina un'eventuale sigla in maiuscolo (es. fuso orario) posta tra l'ora e l'anno
                Match match = Regex.Match(dateValue, @"\d+ ([A-Z]+\s)\d+$");
                if (match.Success)
                {
                    string timeZone = match.Groups[1].Value;
                    // Replace removes every occurrence of the captured word and its trailing
                    // space, not only the matched one.
                    dateValue = dateValue.Replace(timeZone, "");
                }

                dateValue = dateValue.Trim();
                // First layout: month name, two-digit day, 24-hour time and four-digit year, as in
                // "Jan 05 10:30:00" followed by the year.
                installDate = DateTime.ParseExact(dateValue, "MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // HACK: Tentativo col formato MMM d HH:mm:ss yyyy
                try
                {
                    // Second layout: as the first but with a one-digit day, as in "Jan 5 10:30:00"
                    // followed by the year, which the "dd" pattern rejects.
                    installDate = DateTime.ParseExact(dateValue, "MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // HACK: Ultimo tentativo col formato d MMM yyyy HH:mm:ss
                    try
                    {
                        // Third layout: day first, then month name, year and time, as in "5 Jan",
                        // the year, then "10:30:00".
                        installDate = DateTime.ParseExact(dateValue, "d MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        // The normalised text is logged with the error, and installDate remains
                        // DateTime.MinValue.
                        InstalledModulesGateway.logger.ErrorFormat("{0} {1}", dateValue, ex.Message);
                    }
                }
            }

            return installDate;
        }

        /// <summary>
        /// Parsa le informazioni di implementazione di un modulo installato a partire da un
        /// campo di tipo APPL=
        /// </summary>
        public static void ExtractApplicationInfo(string appInfo, out string application, out string description, out string release, out int errorCode, out DateTime installDate)
        {
            char[] separators = { '|' };
            // Splits on '|' and drops empty pieces, so a leading or doubled separator is harmless,
            // as with the text left after the END marker in ParseInstalledModules.
            string[] line = appInfo.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            string token = string.Empty;

            // Every output starts empty or zero, so a missing token keeps its default: error code
            // 0 when there is no ERR token, and DateTime.MinValue when there is no date token.
            application = string.Empty;
            description = string.Empty;
            release = string.Empty;
            errorCode = 0;
            installDate = DateTime.MinValue;

            foreach (string t in line)
            {
                token = t.Trim();
                // Prefixes are tested in this order and case-insensitively, and only the first
                // that matches applies. Any token starting with these letters counts, so
                // RELEASE=... sets the release, and both DATA... and DATE... tokens set the
                // install date, the last such token winning. Tokens with other prefixes are
                // ignored.
                if (token.StartsWith("APPL", StringComparison.InvariantCultureIgnoreCase))
                {
                    application = ExtractValue(token);
                }
                else if (token.StartsWith("DESC", StringComparison.InvariantCultureIgnoreCase))
                {
                    description = ExtractValue(token);
                }
                else if (token.StartsWith("REL", StringComparison.InvariantCultureIgnoreCase))
                {
                    release = ExtractValue(token);
                }
                else if (token.StartsWith("ERR", StringComparison.InvariantCultureIgnoreCase))
                {
                    // An ERR token whose value has no digits gives -1, which is non-zero, so the
                    // caller's ErrorCode check keeps that module out.
                    errorCode = ExtractErrorCode(token);
                }
                else if (token.StartsWith("DATA", StringComparison.InvariantCultureIgnoreCase))
                {
                    installDate = ExtractInstallDate(token);
                }
                else if (token.StartsWith("DATE", StringComparison.InvariantCultureIgnoreCase))
                {
                    installDate = ExtractInstallDate(token);
                }
            }
        }
    }
}
