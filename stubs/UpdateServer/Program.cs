// Stand-in del server degli aggiornamenti del rivenditore (le pagine .aspx che NextUpdate chiama):
// un HttpListener su 127.0.0.1 che risponde con i dati accanto a se' (data/: catalog.xml, serials.txt,
// files/) e fa il lavoro con il codice lato server di PelteMex.LiveUpdate.DataAccess; news e licenze
// passano dallo stand-in di SQL Server. Gli installer del catalogo sono copie dello stand-in
// dell'installer con in coda il modulo che installano.
// Uso: mono UpdateServerStandIn.exe PORTA [CARTELLA_DATI] [VERSIONE_UPDATER_DISPONIBILE]
using System;
using System.Threading;

namespace PelteMex.Stubs.UpdateServer
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = Int32.Parse(args[0]);
            string dataPath = args.Length > 1 ? args[1] : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            Version updaterVersion = args.Length > 2 ? new Version(args[2]) : null;
            UpdateServer server = new UpdateServer(port, dataPath, updaterVersion);
            server.Start();
            Console.WriteLine("Stand-in del server degli aggiornamenti su {0}", server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
