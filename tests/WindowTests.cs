/*
 * Drives MainForm in process: it shows the form, sets its private controls by reflection through
 * Get, and presses buttons with Click, which closes and counts any modal boxes. The checks read
 * back labels, combo items and the log text box. They also read the saved config. For signing,
 * they read the record that the stub API serves at the logged verification URL and the manifest
 * written beside the PDF.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace TormeRio.Tests {
    public class WindowTests : TestBase {
        [Fact]
        public void StartedWithPdfShowsItsHash() {
            string pdf = WritePdf("entrada.pdf");
            // The expected hash is lowercase hex, two digits per byte.
            string hash = string.Concat(SHA256.Create().ComputeHash(File.ReadAllBytes(pdf)).Select(b => b.ToString("x2")));

            var form = ShowForm(pdf);

            Assert.Equal("SHA-256: " + hash, Get<Label>(form, "lblSha").Text);
            Assert.Contains("PDF carregado: " + pdf, LogText(form));
        }

        [Fact]
        public void ReadTokensListsStoreCertificateAfterPlaceholder() {
            var form = ShowForm("");
            // The certificate is added after the form is shown, so it can only appear if the
            // button reads the store again.
            var cert = AddToStore();

            Click(form, "🔄 Ler Tokens");

            var items = Get<ComboBox>(form, "cmbCerts").Items.Cast<CertItem>().ToList();
            // Item 0 is the placeholder with no certificate; the store certificate must come after
            // it, with its private key.
            Assert.Null(items[0].Cert);
            Assert.Contains(items.Skip(1), i => i.Cert.Thumbprint == cert.Thumbprint && i.Cert.HasPrivateKey);
        }

        [Fact]
        public void LoadPfxRefusesWrongPasswordThenLoads() {
            var form = ShowForm("");
            Get<TextBox>(form, "txtPfxPath").Text = Pfx;
            Get<TextBox>(form, "txtPfxPass").Text = "errada";

            // A wrong password must raise exactly one modal box and leave customPfxCert null; the
            // right one raises none.
            Assert.Equal(1, Click(form, "Carregar"));
            Assert.Null(Get<X509Certificate2>(form, "customPfxCert"));

            Get<TextBox>(form, "txtPfxPass").Text = PfxPass;
            Assert.Equal(0, Click(form, "Carregar"));
            Assert.Contains("Certificado .pfx carregado: " + Cn, LogText(form));
        }

        [Fact]
        public void SaveConfigKeepsPortalUrl() {
            // The portal URL is saved before the form exists and is never typed into it, so only
            // an untouched value passes.
            Program.SaveConfig(new AppConfig { portal_url = "http://portal.test" });
            var form = ShowForm("");
            // The surrounding spaces test that the token is trimmed before saving.
            Get<TextBox>(form, "txtToken").Text = " TOKEN-1 ";
            // Nothing listens on port 9 here; the URL is only saved, never called.
            Get<TextBox>(form, "txtApi").Text = "http://127.0.0.1:9/api.php";

            Click(form, "💾 Salvar Config");

            var cfg = Program.LoadConfig();
            Assert.Equal("TOKEN-1", cfg.org_token);
            Assert.Equal("http://127.0.0.1:9/api.php", cfg.api_url);
            Assert.Equal("http://portal.test", cfg.portal_url);
        }

        [Fact]
        public void SignWithoutCertificateRegistersTypedSigner() {
            string api = StartApi("TOKEN-OK");
            Program.SaveConfig(new AppConfig { portal_url = "http://portal.test" });
            string pdf = WritePdf("contrato.pdf");
            var form = ShowForm(pdf);
            Get<TextBox>(form, "txtToken").Text = "TOKEN-OK";
            Get<TextBox>(form, "txtApi").Text = api;
            // Index 0 is the no-certificate placeholder, so the typed name and tax number become
            // the signer.
            Get<ComboBox>(form, "cmbCerts").SelectedIndex = 0;
            Get<TextBox>(form, "txtFallbackName").Text = "Maria Souza";
            Get<TextBox>(form, "txtFallbackTax").Text = "123.456.789-09";

            // Exactly one modal box must open while signing.
            Assert.Equal(1, Click(form, "✍️ Assinar PDF"));

            string log = LogText(form);
            // The code and URL are the last space-separated word of their log lines.
            string code = log.Split('\n').Single(l => l.Contains("ASSINADO COM SUCESSO! Código: ")).Split(' ').Last().Trim();
            string url = log.Split('\n').Single(l => l.Contains("URL Verificação: ")).Split(' ').Last().Trim();
            var record = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(new WebClient().DownloadString(url));
            Assert.Equal(code, record["verify_code"]);
            Assert.Equal("Maria Souza", record["subject_name"]);
            Assert.Equal("123.456.789-09", record["subject_tax_id"]);
            string manifest = File.ReadAllText(Path.Combine(Dir, "contrato_manifesto_icp.pdf"));
            Assert.Contains("Codigo Verificador: " + code, manifest);
            Assert.Contains("Titular do Certificado: Maria Souza", manifest);
            Assert.Contains("CPF/CNPJ: 123.456.789-09", manifest);
            // Signing must leave portal_url in the config unchanged.
            Assert.Equal("http://portal.test", Program.LoadConfig().portal_url);
        }
    }
}
