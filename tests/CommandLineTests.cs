/*
 * Runs the built program as a separate Mono process through its command-line switches and checks
 * what it leaves behind. For install and uninstall, that is the config, the installed executable
 * and the registry keys. For signing, it is the exit code, the pipe-separated standard output, a
 * detached CMS signature and a manifest beside the PDF. The signing tests start the stub API with
 * one token and pass either the same token or another, so the stub decides acceptance. Each test
 * finds its output files in its own working directory from TestBase.
 */
using System.IO;
using System.Security.Cryptography.Pkcs;
using Microsoft.Win32;
using Xunit;

namespace TormeRio.Tests {
    public class CommandLineTests : TestBase {
        /// <summary>
        /// The same subpath sits under both HKLM SOFTWARE and HKCU Software, and install must write
        /// the same command into each hive.
        /// </summary>
        const string MenuKey = @"Classes\SystemFileAssociations\.pdf\shell\TormeRio\command";

        // Each key is closed after reading, so that Mono reads it anew from disk the next time.
        static object Value(RegistryKey root, string path, string name) {
            using (var key = root.OpenSubKey(path)) return key?.GetValue(name);
        }

        [Fact]
        public void InstallThenUninstall() {
            var install = RunExe("--install --quiet --token=T --api=http://127.0.0.1:8080/api.php");

            Assert.Equal(0, install.code);
            var cfg = Program.LoadConfig();
            Assert.Equal(("T", "http://127.0.0.1:8080/api.php", "http://127.0.0.1:8080"), (cfg.org_token, cfg.api_url, cfg.portal_url));
            Assert.True(File.Exists(Program.InstallExe));
            // Both the executable path and the %1 placeholder are quoted, so paths with spaces
            // reach the program as one argument each.
            string command = "\"" + Program.InstallExe + "\" \"%1\"";
            Assert.Equal(command, Value(Registry.LocalMachine, @"SOFTWARE\" + MenuKey, ""));
            Assert.Equal(command, Value(Registry.CurrentUser, @"Software\" + MenuKey, ""));
            Assert.Equal(Program.ProductName, Value(Registry.LocalMachine, Program.UninstallRegKey, "DisplayName"));

            // After uninstall, Value answers null both for a missing key (through ?.) and for a
            // missing value, so each null check covers both cases.
            Assert.Equal(0, RunExe("--uninstall --quiet").code);
            Assert.Null(Value(Registry.LocalMachine, @"SOFTWARE\" + MenuKey, ""));
            Assert.Null(Value(Registry.CurrentUser, @"Software\" + MenuKey, ""));
            Assert.Null(Value(Registry.LocalMachine, Program.UninstallRegKey, "DisplayName"));
            Assert.False(Directory.Exists(Program.InstallDir));
        }

        [Fact]
        public void SignFileWithPfx() {
            string api = StartApi("TOKEN-OK");
            string pdf = WritePdf("nota.pdf");

            var run = RunExe("--sign-file=" + pdf + " --pfx=" + Pfx + " --pfx-pass=" + PfxPass + " --token=TOKEN-OK --api=" + api);

            Assert.Equal(0, run.code);
            // Output is expected as OK|code|url|path; parts[1] is the verification code repeated
            // in the manifest, and parts[3] is a file whose bytes equal the input PDF.
            string[] parts = run.stdout.Trim().Split('|');
            Assert.Equal(4, parts.Length);
            Assert.Equal("OK", parts[0]);
            Assert.StartsWith("http://127.0.0.1:", parts[2]);
            byte[] original = File.ReadAllBytes(pdf);
            Assert.Equal(original, File.ReadAllBytes(parts[3]));
            // The signature is detached (true), so the original bytes are supplied as content;
            // CheckSignature(true) checks the signature only, not the certificate chain.
            var cms = new SignedCms(new ContentInfo(original), true);
            // Output names derive from the input name: nota.pdf gives nota_assinatura_icp.p7s and
            // nota_manifesto_icp.pdf in the test directory.
            cms.Decode(File.ReadAllBytes(Path.Combine(Dir, "nota_assinatura_icp.p7s")));
            cms.CheckSignature(true);
            string manifest = File.ReadAllText(Path.Combine(Dir, "nota_manifesto_icp.pdf"));
            Assert.Contains("Codigo Verificador: " + parts[1], manifest);
            Assert.Contains("Titular do Certificado: " + Cn, manifest);
            // The expected CPF is the digits after the colon in Cn.
            Assert.Contains("CPF/CNPJ: 12345678901", manifest);
        }

        [Fact]
        public void SignFileWithStoreCertificateByThumbprint() {
            string api = StartApi("TOKEN-OK");
            string pdf = WritePdf("nota.pdf");
            var cert = AddToStore();

            var run = RunExe("--sign-file=" + pdf + " --use-windows-cert --cert-thumb=" + cert.Thumbprint + " --token=TOKEN-OK --api=" + api);

            Assert.Equal(0, run.code);
            var cms = new SignedCms(new ContentInfo(File.ReadAllBytes(pdf)), true);
            cms.Decode(File.ReadAllBytes(Path.Combine(Dir, "nota_assinatura_icp.p7s")));
            cms.CheckSignature(true);
            // The signer certificate is compared so that a signature made with some other key
            // would fail the test.
            Assert.Equal(cert.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
        }

        [Fact]
        public void SignFileErrors() {
            string api = StartApi("TOKEN-OK");
            string pdf = WritePdf("nota.pdf");

            // OUTRO differs from the stub's TOKEN-OK, so the run must fail with exit code 1 and
            // the message on stderr.
            var refused = RunExe("--sign-file=" + pdf + " --token=OUTRO --api=" + api);
            Assert.Equal(1, refused.code);
            Assert.Equal("ERRO: Token da organização inválido", refused.stderr.Trim());

            // The token is valid here, so only the missing file can cause the failure.
            var missing = RunExe("--sign-file=" + Path.Combine(Dir, "nao-existe.pdf") + " --token=TOKEN-OK --api=" + api);
            Assert.Equal(1, missing.code);
            Assert.Equal("ERRO: Arquivo PDF não encontrado.", missing.stderr.Trim());
        }
    }
}
