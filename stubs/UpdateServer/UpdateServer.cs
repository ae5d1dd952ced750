// Parte dello stand-in del server degli aggiornamenti (vedi Program.cs).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using PelteMex.LiveUpdate.DataAccess;

namespace PelteMex.Stubs.UpdateServer
{
    public class UpdateServer
    {
        #region Private Members
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> serials = new Dictionary<string, string>();
        private readonly string workPath;
        private readonly string filesPath;
        private readonly string catalogPath;
        private readonly Version updaterVersion;
        private string updaterUrl;
        private string updaterHash;
        #endregion

        public string BaseUrl { get; private set; }

        public UpdateServer(int port, string dataPath, Version updaterVersion)
        {
            BaseUrl = String.Format("http://127.0.0.1:{0}/", port);
            this.updaterVersion = updaterVersion;
            workPath = Path.Combine(Path.GetTempPath(), "nextupdate-server-" + port);
            filesPath = Path.Combine(workPath, "files");
            catalogPath = Path.Combine(workPath, "catalog.xml");
            Directory.CreateDirectory(filesPath);
            foreach (string file in Directory.GetFiles(Path.Combine(dataPath, "files")))
            {
                File.Copy(file, Path.Combine(filesPath, Path.GetFileName(file)), true);
            }

            // Il catalogo nomina i file; qui diventano indirizzi di questo server, con il loro SHA-1
            UpdatesGateway catalog = new UpdatesGateway();
            catalog.Load(Path.Combine(dataPath, "catalog.xml"));
            foreach (ApplicationData app in catalog.GetApplications())
            {
                foreach (Module m in app.GetModules())
                {
                    foreach (VersionData v in m.GetVersions())
                    {
                        string hash;
                        v.UpdateUrl = Publish(v.UpdateUrl, app.Name, v.Description, v.ReleaseNumber, out hash);
                        v.UpdateHash = hash;
                        v.DocumentUrl = Publish(v.DocumentUrl, app.Name, v.Description, v.ReleaseNumber, out hash);
                        v.DocumentHash = hash;
                    }
                }
            }
            catalog.SerializeToXml(catalogPath);
            if (updaterVersion != null)
            {
                updaterUrl = Publish("NextUpdateSetup.exe", "NEXTUPDATE", "NextUpdate vers. " + updaterVersion, updaterVersion.ToString(), out updaterHash);
            }

            foreach (string line in File.ReadAllLines(Path.Combine(dataPath, "serials.txt")))
            {
                string[] fields = line.Split('|');
                if (fields.Length == 2) serials[fields[0].Trim()] = fields[1].Trim();
            }
        }

        public void Start()
        {
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Thread t = new Thread(() =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                    }
                }
                catch (HttpListenerException)
                {
                    // Stop: il listener e' chiuso
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        #region Private Methods
        private string Publish(string fileName, string application, string description, string release, out string hash)
        {
            hash = String.Empty;
            if (String.IsNullOrEmpty(fileName)) return String.Empty;
            string path = Path.Combine(filesPath, fileName);
            if (!File.Exists(path) && fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallerStandIn.exe"), path, true);
                File.AppendAllText(path, String.Format("\nAPPL={0}|DESC={1}|REL={2}\n", application, description, release));
            }
            hash = VersionData.GenerateFileHash(path);
            return BaseUrl + "files/" + fileName;
        }

        private void Handle(HttpListenerContext ctx)
        {
            string page = ctx.Request.Url.AbsolutePath.ToLowerInvariant();
            string answer;
            try
            {
                if (page.StartsWith("/files/"))
                {
                    SendFile(ctx, Path.Combine(filesPath, Path.GetFileName(ctx.Request.Url.AbsolutePath)));
                    return;
                }
                NameValueCollection form = ctx.Request.HttpMethod == "POST" && !ctx.Request.ContentType.StartsWith("multipart/")
                    ? HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd())
                    : new NameValueCollection();
                string user = form["user"] ?? ctx.Request.QueryString["user"] ?? String.Empty;
                string vatCode;
                bool known = serials.TryGetValue(user, out vatCode);
                switch (page)
                {
                    case "/checkupdaterversion.aspx":
                        answer = updaterVersion != null && new Version(form["ver"]) < updaterVersion
                            ? String.Format("UPD|{0}|{1}", updaterUrl, updaterHash) : "OK";
                        break;
                    case "/checkcredentials.aspx":
                        answer = known ? "ALLOWED" : "REJECTED";
                        break;
                    case "/getlatestnews.aspx":
                        StringWriter news = new StringWriter();
                        if (known) new NewsGateway(Path.Combine(workPath, "news.xml")).SendLatestNews(vatCode, news);
                        answer = known ? news.ToString() : "ERROR";
                        break;
                    case "/getupdatesex.aspx":
                        answer = known ? GetUpdates(ctx.Request, vatCode) : "ERROR";
                        break;
                    case "/notifyupdate.aspx":
                        string line = String.Format("{0:yyyy-MM-dd HH:mm:ss}|{1}|{2}", DateTime.Now, user, form["uid"]);
                        File.AppendAllText(Path.Combine(workPath, "notifications.log"), line + Environment.NewLine);
                        answer = "OK";
                        break;
                    case "/":
                        answer = "<html><body><h1>Sito del rivenditore</h1></body></html>";
                        break;
                    default:
                        ctx.Response.StatusCode = 404;
                        answer = String.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                ctx.Response.StatusCode = 500;
                answer = String.Empty;
            }
            Console.WriteLine("{0} {1} {2} -> {3}", ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, ctx.Response.StatusCode, answer.Length > 60 ? answer.Substring(0, 60) + "..." : answer);
            byte[] data = Encoding.UTF8.GetBytes(answer);
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        private string GetUpdates(HttpListenerRequest request, string vatCode)
        {
            // Il file dei moduli installati arriva come upload multipart (WebClient.UploadFile)
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            string boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9).Trim('"');
            string text = Encoding.GetEncoding(28591).GetString(body);
            int start = text.IndexOf("\r\n\r\n", text.IndexOf(boundary)) + 4;
            int end = text.IndexOf("\r\n" + boundary, start);
            string installed = Path.Combine(workPath, Guid.NewGuid().ToString("N") + ".lst");
            using (FileStream fs = File.Create(installed))
            {
                fs.Write(body, start, end - start);
            }

            InstalledModulesGateway imgw = new InstalledModulesGateway();
            imgw.ImportInstalledModules(installed);
            File.Delete(installed);
            UpdatesGateway ugw = new UpdatesGateway(true, true);
            ugw.Load(catalogPath);
            StringWriter writer = new StringWriter();
            ugw.GetAvailableUpdates(imgw.GetInstalledModules(), writer, vatCode, DateTime.MinValue);
            return writer.ToString();
        }

        private static void SendFile(HttpListenerContext ctx, string path)
        {
            if (!File.Exists(path))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
            Console.WriteLine("GET {0} -> {1} byte", ctx.Request.Url.AbsolutePath, data.Length);
        }
        #endregion
    }
}
