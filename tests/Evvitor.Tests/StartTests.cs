using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Evvitor.Tests
{
    public class StartTests
    {
        // The README's start command: Evvitor.Web/start builds and serves the program on 127.0.0.1:8080.
        // The first request runs Application_Start and then HttpApplication.Init, which opens the system administration
        // storage on the SQL Server of Web.config (127.0.0.1, absent here). The SQL Server provider answers an absent
        // server with its own error handling: CreateStorage logs "Cannot create database ..." and returns null, so
        // TryCreateSysAdmin returns false and Init returns without the storage ("Error in initializing Evvitor Web" is
        // only for a TryCreateSysAdmin that throws). The request then goes on: every route of the program starts with
        // {storagecollection}/{tenant}, so / is the server's 404 (a failing Application_Start would be a 500).
        [Fact]
        public void Start_AnswersRootFromTheApplication()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Evvitor.Web", "start")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            // Another server on the start's ports (nginx 8080, FastCGI 9000) would answer in the program's place.
            foreach (var port in new[] { 8080, 9000 })
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
            }

            var logFile = Path.Combine(root, "Evvitor.Web", "log", "Evvitor.Web.log");
            var logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            var output = new StringBuilder();
            var start = new Process
            {
                StartInfo = new ProcessStartInfo("bash", "Evvitor.Web/start")
                {
                    WorkingDirectory = root,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                },
            };
            start.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            start.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            start.Start();
            start.BeginOutputReadLine();
            start.BeginErrorReadLine();
            try
            {
                var (status, body) = GetRoot(start, TimeSpan.FromMinutes(4));
                Assert.True(status != 0, "no answer on http://127.0.0.1:8080/; start printed:\n" + output);
                Assert.True(status == 404, "HTTP " + status + " for /:\n" + body);
                Assert.Contains("Cannot create database with the settings defined below.", ReadFrom(logFile, logStart));

                // A tenant's address goes to its home page (viewer, in the request's culture); the Resources routes
                // serve the read-me page without a storage.
                var (home, location, _) = Get("/default/default/");
                Assert.Equal(302, home);
                Assert.Contains("/default/default/viewer/", location);
                var (readme, _, text) = Get("/default/default/Resources/Readme");
                Assert.Equal(200, readme);
                Assert.Contains("Evvitor.Base.Framework", text);
            }
            finally
            {
                // SIGTERM lets the start script stop nginx and the FastCGI server with it.
                Process.Start("kill", "-TERM " + start.Id).WaitForExit();
                start.WaitForExit(30000);
            }
        }

        private static string ReadFrom(string file, long offset)
        {
            // Serilog keeps the file open for writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(Math.Min(offset, stream.Length), SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        private static (int Status, string Location, string Body) Get(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8080" + path);
            request.AllowAutoRedirect = false;
            request.Timeout = 120000;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return ((int)response.StatusCode, response.Headers["Location"], reader.ReadToEnd());
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                return ((int)response.StatusCode, response.Headers["Location"], null);
            }
        }

        private static (int Status, string Body) GetRoot(Process start, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until && !start.HasExited)
            {
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8080/");
                request.Timeout = 120000;
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        return ((int)response.StatusCode, reader.ReadToEnd());
                    }
                }
                catch (WebException e) when (e.Response is HttpWebResponse response && (int)response.StatusCode != 502)
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        return ((int)response.StatusCode, reader.ReadToEnd());
                    }
                }
                catch (WebException)
                {
                    // Not listening yet, or nginx is up before the FastCGI server (502).
                    Thread.Sleep(1000);
                }
            }

            return (0, null);
        }
    }
}
