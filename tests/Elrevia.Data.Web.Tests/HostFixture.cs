/*
 * Runs the example site from a temporary copy of example/ with the freshly built library placed in
 * its bin folder. The constructor finds the repository root, starts start.sh on two free loopback
 * ports and waits until the site answers. Every class marked [Collection("host")] shares one
 * instance, which other tests reach through BaseUrl, AppDir and NewSession. Dispose signals the
 * script's process group and deletes the temporary tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Elrevia.Data.Web.Tests
{
    /// <summary>
    /// This definition gives every test class marked [Collection("host")] the same HostFixture, so
    /// the host starts once for all of them.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }

    // Starts example/start.sh (nginx + fastcgi-mono-server4) on free loopback ports; stops it on Dispose.
    public class HostFixture : IDisposable
    {
        public string RepoRoot { get; }
        public string AppDir { get; }
        public string BaseUrl { get; }
        readonly Process process;
        readonly StringBuilder log = new StringBuilder();

        public HostFixture()
        {
            string binDir = Path.GetDirectoryName(new Uri(typeof(HostFixture).Assembly.CodeBase).LocalPath);
            string dir = binDir;
            // Walks up from the test binaries; GetDirectoryName returns null above the root, which
            // ends the loop and leads to the throw.
            while (dir != null && !File.Exists(Path.Combine(dir, "example", "start.sh")))
                dir = Path.GetDirectoryName(dir);
            RepoRoot = dir ?? throw new InvalidOperationException("example/start.sh not found above " + binDir);

            // The host serves a copy of example/, so the tests' applied changes never touch the repo.
            AppDir = Path.Combine(Path.GetTempPath(), "elrevia-test-" + Guid.NewGuid().ToString("N"), "example");
            CopyDir(Path.Combine(RepoRoot, "example"), AppDir);
            string dll = Path.Combine(binDir, "Elrevia.Data.Web.dll");
            string exampleBin = Path.Combine(AppDir, "bin");
            Directory.CreateDirectory(exampleBin);
            // Overwrite is on, so the built library replaces any copy that example/bin already
            // holds.
            File.Copy(dll, Path.Combine(exampleBin, "Elrevia.Data.Web.dll"), true);

            // FreePort releases its port before returning, so two calls can give the same number;
            // the loop draws again until the two ports differ.
            int port = FreePort(), fcgiPort = FreePort();
            while (fcgiPort == port) fcgiPort = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";

            // setsid: the script, nginx and mono form one process group that Dispose can signal at once.
            var psi = new ProcessStartInfo("setsid", "bash \"" + Path.Combine(AppDir, "start.sh") + "\"")
            {
                WorkingDirectory = RepoRoot, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            psi.EnvironmentVariables["PORT"] = port.ToString();
            psi.EnvironmentVariables["FCGI_PORT"] = fcgiPort.ToString();
            psi.EnvironmentVariables["SKIP_BUILD"] = "1";
            process = Process.Start(psi);
            // The handlers can run on other threads, so they lock the builder; the log is only
            // read for the startup failure message.
            process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Polls every 500 ms for up to 120 s; an exited script ends the wait early. One poll
            // can itself take up to 120 s, so the wait may run past the deadline.
            var deadline = DateTime.UtcNow.AddSeconds(120);
            while (!Answers())
            {
                if (process.HasExited || DateTime.UtcNow > deadline)
                {
                    // The constructor throws next and the caller never gets an object, so the
                    // processes and the temporary folder are released here.
                    Dispose();
                    throw new InvalidOperationException("Host did not answer at " + BaseUrl + ":\n" + log);
                }
                Thread.Sleep(500);
            }
        }

        public WebClientSession NewSession() => new WebClientSession(BaseUrl);

        // True once ASP.NET (not nginx's 502 for a missing backend) answers "/".
        bool Answers()
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(BaseUrl);
                req.Timeout = 120000;
                using (req.GetResponse()) return true;
            }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                int code = (int)r.StatusCode;
                r.Dispose();
                // Gateway codes mean nginx has no working backend yet; any other code, such as
                // 500, comes from ASP.NET and counts as up.
                return code != 502 && code != 503 && code != 504;
            }
            catch (WebException) { return false; }
        }

        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                if (Path.GetFileName(d) != ".run") CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        static int FreePort()
        {
            // Port 0 makes the OS pick a free port, which is read back before the listener closes.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        static void Signal(string sig, int pgid)
        {
            // The minus before the id addresses the whole process group, and "--" keeps it from
            // being read as an option.
            var psi = new ProcessStartInfo("kill", "-" + sig + " -- -" + pgid) { UseShellExecute = false, RedirectStandardError = true };
            // Stderr is read to its end before waiting, so a full pipe cannot block kill; its text
            // is dropped.
            using (var k = Process.Start(psi)) { k.StandardError.ReadToEnd(); k.WaitForExit(); }
        }

        public void Dispose()
        {
            if (process == null) return;
            Signal("TERM", process.Id);   // the whole group: script, nginx, mono
            process.WaitForExit(15000);
            Signal("KILL", process.Id);   // whatever is left (no-op when all are gone)
            // Deletes the GUID-named parent of AppDir, so the whole temporary tree goes; an
            // IOException is swallowed so that Dispose itself does not throw.
            try { Directory.Delete(Path.GetDirectoryName(AppDir), true); } catch (IOException) { }
        }
    }
}
