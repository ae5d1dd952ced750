/*
 * Runs the built NextUpdate client as a separate process under mono. It checks that a serial
 * passed with /u reaches the UpdateServer helper with its letter case unchanged and is allowed.
 * The client binaries and the test data are copied into a fresh home folder, serials.txt gains a
 * line pairing the serial with a VAT number, and settings.dat points the client at the local
 * server. Console output is captured because the assertion looks for the credentials request in
 * what the server writes there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PelteMex.Stubs.UpdateServer;
using Xunit;

namespace PelteMex.Tests
{
    [Collection("database")]
    public class StartTests
    {
        [Fact]
        public void SerialFromTheCommandLineReachesTheServerAsTyped()
        {
            // NextUpdate copiato in una cartella sua, con settings.dat che punta lo stand-in del server;
            // HOME a parte tiene registro e dati utente fuori da quelli di chi esegue i test
            string home = Path.Combine(Path.GetTempPath(), "start" + Guid.NewGuid().ToString("N"));
            string app = Path.Combine(home, "app");
            string data = Path.Combine(home, "data");
            // Climbs from the test output to the client's Debug net48 folder, so that project must
            // be built before this test runs.
            string client = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "PelteMex.LiveUpdate.LiveUpdateClient", "bin", "Debug", "net48");
            Directory.CreateDirectory(app);
            Directory.CreateDirectory(Path.Combine(data, "files"));
            foreach (string file in Directory.GetFiles(client)) File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(data, file.Substring(source.Length + 1)));
            // The leading newline keeps the new line separate even if the file does not end with
            // one.
            File.AppendAllText(Path.Combine(data, "serials.txt"), "\nAb12345678|55555555555\n");

            UpdateServer server = new UpdateServer(18183, data, null);
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // The writer is synchronized because the server may write from other threads.
            Console.SetOut(TextWriter.Synchronized(output));
            server.Start();
            // TrimEnd removes the trailing slash of BaseUrl before it is stored as domain.
            PelteMex.Stubs.SettingsTool.Program.Write(Path.Combine(app, "settings.dat"), new Dictionary<string, string> { { "domain", server.BaseUrl.TrimEnd('/') } });
            Process nextUpdate = null;
            try
            {
                ProcessStartInfo start = new ProcessStartInfo("mono", "NextUpdate.exe /silent /u:Ab12345678") { WorkingDirectory = app, UseShellExecute = false };
                start.EnvironmentVariables["HOME"] = home;
                start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
                nextUpdate = Process.Start(start);
                // senza notizie ne' moduli installati la modalita' silenziosa si chiude da sola
                Assert.True(nextUpdate.WaitForExit(60000));
                Assert.Contains("/CheckCredentials.aspx 200 -> ALLOWED", output.ToString());
            }
            finally
            {
                // The client is killed only if it is still running after a failed wait, so that
                // the home folder can be deleted.
                if (nextUpdate != null && !nextUpdate.HasExited)
                {
                    nextUpdate.Kill();
                    nextUpdate.WaitForExit();
                }
                server.Stop();
                Console.SetOut(console);
                Directory.Delete(home, true);
            }
        }
    }
}
