using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Evvitor.Tests
{
    public class StartTests
    {
        // The README's start command: Evvitor.Web/start builds and serves the program on 127.0.0.1:8080.
        // The application's Init opens the system administration storage on the SQL Server of Web.config
        // (127.0.0.1, absent here) and stops the start with its own error, which the server shows for /.
        [Fact]
        public void Start_AnswersRootFromTheApplication()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Evvitor.Web", "start")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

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
                Assert.Equal(500, status);
                Assert.Contains("Error in initializing Evvitor Web", body);
            }
            finally
            {
                // SIGTERM lets the start script stop nginx and the FastCGI server with it.
                Process.Start("kill", "-TERM " + start.Id).WaitForExit();
                start.WaitForExit(30000);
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
