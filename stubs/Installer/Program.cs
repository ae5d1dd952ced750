// Stand-in dell'installer di un modulo: NextUpdate lo scarica e lo avvia come farebbe con l'installer
// vero. Il modulo che installa e' scritto in coda al suo stesso file, in una riga "APPL=...|DESC=...|REL=..."
// (lo stand-in del server degli aggiornamenti la aggiunge); l'installazione si registra come fa un
// installer vero: una riga APPL= con esito e data nel log di installazione il cui percorso NextUpdate
// tiene in HKCU\Software\pelteMex\NextUpdate\General\InstallLogPath.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace PelteMex.Stubs.Installer
{
    class Program
    {
        static int Main()
        {
            byte[] self = File.ReadAllBytes(Assembly.GetExecutingAssembly().Location);
            int start = Encoding.GetEncoding(28591).GetString(self).LastIndexOf("\nAPPL=", StringComparison.Ordinal);
            if (start < 0)
            {
                Console.Error.WriteLine("Nessun modulo da installare");
                return 1;
            }
            string module = Encoding.UTF8.GetString(self, start + 1, self.Length - start - 1).Trim();

            string installLog = Convert.ToString(Registry.GetValue(@"HKEY_CURRENT_USER\Software\pelteMex\NextUpdate\General", "InstallLogPath", null));
            if (String.IsNullOrEmpty(installLog))
            {
                Console.Error.WriteLine("InstallLogPath non impostato");
                return 2;
            }
            // Data come la scrivono gli installer: "lun 14 dic 2026, 09.30.00 CET"
            CultureInfo it = CultureInfo.GetCultureInfo("it-IT");
            DateTime now = DateTime.Now;
            string date = String.Format("{0} {1} {2}, {3:HH.mm.ss} CET", now.ToString("ddd", it).Substring(0, 3).ToLower(), now.Day,
                now.ToString("MMM", it).Substring(0, 3).ToLower() + now.ToString(" yyyy"), now);
            File.AppendAllText(installLog, String.Format("{0}|ERR=0|DATA={1}\r\n", module, date));
            Console.WriteLine("Installato: {0}", module);
            return 0;
        }
    }
}
