// Stand-in di SQL Server per PelteMex.LiveUpdate.DataAccess: ascolta su 127.0.0.1 (porta dalla riga
// di comando), parla quanto TDS 7.4 serve al System.Data.SqlClient di Mono (PRELOGIN senza cifratura,
// LOGIN7, SQLBatch, RPC di sp_executesql e di procedure per nome) e passa ogni istruzione a MariaDB,
// che fa il lavoro SQL. Cambia solo cio' che MariaDB scrive diversamente (i nomi tra [parentesi]).
// Uso: mono SqlServerStandIn.exe PORTA "stringa di connessione MariaDB"
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PelteMex.Stubs.SqlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = Int32.Parse(args[0]);
            string mariaDb = args[1];
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Stand-in SQL Server in ascolto su 127.0.0.1:{0}", port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread t = new Thread(() => new TdsSession(client, mariaDb).Run());
                t.IsBackground = true;
                t.Start();
            }
        }
    }
}
