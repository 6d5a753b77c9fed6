using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the working directory, the registry and the certificate store.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TormeRio.Tests {
    // Each test runs in a new temporary working directory, where the program's Windows paths
    // (C:\ProgramData\TormeRio\config.json, ...) land as plain file names under Mono.
    public abstract class TestBase : IDisposable {
        // tests/a1.pfx: an ICP-Brasil style A1 certificate, the CPF after the name in the CN.
        protected const string Cn = "FULANO DE TAL:12345678901";
        protected const string PfxPass = "senha";
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "tormerio-" + Guid.NewGuid().ToString("N"));
        readonly string oldDir = Environment.CurrentDirectory;
        readonly List<X509Certificate2> stored = new List<X509Certificate2>();
        Process api;

        protected TestBase() {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
        }

        public void Dispose() {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Dispose();
            if (api != null && !api.HasExited) api.Kill();
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
                store.Open(OpenFlags.ReadWrite);
                foreach (var c in stored) store.Remove(c);
            }
            Environment.CurrentDirectory = oldDir;
            try { Directory.Delete(Dir, true); } catch { }
        }

        protected static string Exe => typeof(Program).Assembly.Location;

        protected string WritePdf(string name) {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, "%PDF-1.4\n% " + Guid.NewGuid() + "\n%%EOF\n");
            return path;
        }

        // tests/a1.pfx was made once with openssl and kept: Mono fails to import an RSA key
        // whose private exponent is a byte shorter than the modulus, as about one fresh key
        // in ten is.
        protected static string Pfx => Path.Combine(Repo, "tests", "a1.pfx");

        static string Repo {
            get {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "signing_api.py"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        // Puts the certificate with its key into the current user's store (Mono's); it is
        // removed again when the test ends.
        protected X509Certificate2 AddToStore() {
            Assert.Equal(0, Run("certmgr", "-add -c -p " + PfxPass + " My \"" + Pfx + "\"").code);
            var cert = new X509Certificate2(Pfx, PfxPass);
            stored.Add(cert);
            return cert;
        }

        // Starts stubs/signing_api.py on a free port and answers its API URL.
        protected string StartApi(string token) {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            api = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "signing_api.py") + "\" " + port + " " + token) { UseShellExecute = false });
            for (int i = 0; i < 100; i++) {
                try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(100); }
            }
            return "http://127.0.0.1:" + port + "/api.php";
        }

        protected static (int code, string stdout, string stderr) Run(string file, string args) {
            var psi = new ProcessStartInfo(file, args) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Environment.CurrentDirectory
            };
            // Mono writes the console in the locale's charset, and a bare environment has none.
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var p = Process.Start(psi)) {
                var stderr = p.StandardError.ReadToEndAsync();
                string stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, stdout, stderr.Result);
            }
        }

        protected static (int code, string stdout, string stderr) RunExe(string args) => Run("mono", "\"" + Exe + "\" " + args);

        protected static T Get<T>(Form form, string field) => (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        protected static string LogText(Form form) => Get<TextBox>(form, "txtLog").Text;

        protected static MainForm ShowForm(string initialPdf) {
            var form = new MainForm(initialPdf);
            form.Show();
            return form;
        }

        // Clicks the button whose text starts with the given one. A WinForms timer closes every
        // modal box that the job opens meanwhile (not answering Yes); the number closed is
        // returned.
        protected static int Click(Form form, string text) {
            int closed = 0;
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 }) {
                timer.Tick += (s, e) => {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) { box.Close(); closed++; }
                };
                timer.Start();
                form.Controls.OfType<Button>().Single(b => b.Text.StartsWith(text)).PerformClick();
            }
            return closed;
        }
    }
}
