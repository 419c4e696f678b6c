// Stand-in for the update and error-report web server the program calls (WebSettings.UpdateServer / ReportServer).
//   mono UpdateServer.exe [port] [folder]      (port default 8780, folder default <temp>/uranium-web; stops when standard input closes)
// Listens on http://127.0.0.1:<port>/ only:
//   GET  /api/v<version>/check_version  "<size>|<md5>" of the package, AES128-encrypted with the AESWCF_Verfication key
//                                       (md5 as the update window checks it: HashHelper.EncryptMD5standardAlberto of the package read as text)
//   GET  /api/v<version>                the package <folder>/update/v<version>.exe, or "NO UPDATE" when there is none
//   POST /saveBug.php                   an error report (UraniumDetails, Error, Tracelog, Authorization): kept in <folder>/reports/
//                                       when Authorization holds the MD5s of the three fields (AES128, USER key); answers SUCCESS or FAILURE
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using CommonLogic.Components;

namespace UpdateServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? Convert.ToInt32(args[0]) : 8780;
            string folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "uranium-web");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(Serve, new object[] { listener, folder });
            Console.WriteLine("listening 127.0.0.1:" + port);
            Console.In.ReadLine();
            listener.Close();
        }

        private static void Serve(IAsyncResult result)
        {
            object[] state = (object[])result.AsyncState;
            HttpListener listener = (HttpListener)state[0];
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
            }
            catch (Exception)
            {
                return;
            }
            listener.BeginGetContext(Serve, state);
            byte[] answer;
            try
            {
                answer = Answer(context.Request, (string)state[1]);
                if (answer == null)
                {
                    context.Response.StatusCode = 404;
                    answer = new byte[0];
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                answer = Encoding.UTF8.GetBytes(e.Message);
            }
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        private static byte[] Answer(HttpListenerRequest request, string folder)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/saveBug.php")
            {
                string body;
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                return Encoding.UTF8.GetBytes(SaveReport(HttpUtility.ParseQueryString(body), folder));
            }
            if (request.HttpMethod != "GET" || !path.StartsWith("/api/v"))
                return null;
            bool check = path.EndsWith("/check_version");
            string version = path.Substring("/api/v".Length, path.Length - "/api/v".Length - (check ? "/check_version".Length : 0));
            string file = Path.Combine(folder, "update", "v" + version + ".exe");
            byte[] package = version.IndexOfAny(new[] { '/', '\\' }) < 0 && File.Exists(file) ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("NO UPDATE");
            if (!check)
                return package;
            string text;
            using (StreamReader reader = new StreamReader(new MemoryStream(package)))
                text = reader.ReadToEnd();
            string info = package.Length + "|" + HashHelper.EncryptMD5standardAlberto(text);
            return Encoding.ASCII.GetBytes(PelvavioCryptoUtils.AES128_Encrypt(info, KeyCollector.RequestKey(KeyCollector.KeyType.AESWCF_Verfication)));
        }

        private static string SaveReport(NameValueCollection form, string folder)
        {
            string details = form["UraniumDetails"] ?? string.Empty, error = form["Error"] ?? string.Empty, trace = form["Tracelog"] ?? string.Empty;
            string expected = HashHelper.EncryptMD5standardAlberto(details) + ";" + HashHelper.EncryptMD5standardAlberto(error) + ";" + HashHelper.EncryptMD5standardAlberto(trace);
            string authorization;
            try
            {
                authorization = PelvavioCryptoUtils.AES128_Decrypt(form["Authorization"] ?? string.Empty, KeyCollector.RequestKey(KeyCollector.KeyType.USER));
            }
            catch (Exception)
            {
                return "FAILURE";
            }
            if (!string.Equals(authorization, expected, StringComparison.OrdinalIgnoreCase))
                return "FAILURE";
            string reports = Path.Combine(folder, "reports");
            Directory.CreateDirectory(reports);
            File.WriteAllLines(Path.Combine(reports, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt"), new[] { details, error, trace });
            return "SUCCESS";
        }
    }
}
