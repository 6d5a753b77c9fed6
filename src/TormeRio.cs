/*
 * Installs, uninstalls and runs a Windows desktop tool that signs PDF files with a certificate and
 * records each signature with a web API. Main reads command-line switches. It either runs one
 * console action (uninstall, install or sign) or opens the main window on an optional PDF path.
 * Install and Uninstall relaunch the program elevated when needed, then write or remove the
 * program copy, the saved JSON settings, the right-click entry for .pdf files and the uninstall
 * registration. SignAndRegisterPdf copies the PDF, writes a detached signature beside it, posts
 * the hash and signer details to the API, and builds a one-page manifest PDF from the answer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace TormeRio
{
    /// <summary>
    /// Settings saved as JSON by SaveConfig and read back by LoadConfig. The field names are the
    /// JSON keys, so renaming one changes the file format. The initial values act as defaults
    /// whenever the saved file lacks a non-blank value.
    /// </summary>
    public class AppConfig {
        public string org_token = "ORG_TOKEN_PLACEHOLDER";
        public string api_url = "https://signing.example/api.php";
        public string portal_url = "https://signing.example";
    }

    /// <summary>
    /// Pairs a certificate with the text shown for it. ToString returns Display, so list controls
    /// that call ToString show that text.
    /// </summary>
    public class CertItem {
        public X509Certificate2 Cert;
        public string Display;
        public override string ToString() { return Display; }
    }

    public static class Program
    {
        public const string ProductName = "IxriRa PDF & Sign";
        public const string InstallDir = @"C:\Program Files\IxriRa\PDF";
        public const string InstallExe = @"C:\Program Files\IxriRa\PDF\TormeRio.exe";
        public const string DataDir = @"C:\ProgramData\TormeRio";
        public const string ConfigFile = @"C:\ProgramData\TormeRio\config.json";
        /// <summary>
        /// Key under the local machine hive that lists the program among installed programs;
        /// Install fills it and Uninstall deletes it.
        /// </summary>
        public const string UninstallRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TormeRio";
        public const string ContextShellSubKey = @"SystemFileAssociations\.pdf\shell\TormeRio";

        /// <summary>
        /// Lets this windowed process write to the console of the process that started it; Main
        /// passes -1, which means the parent process.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Windows Forms and MessageBox need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args) {
            // Assigns rather than adds, so the HttpWebRequest in SignAndRegisterPdf uses TLS 1.2
            // only.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // isCliAction is set only by --install, --uninstall and --sign-file; the other
            // switches only feed those actions.
            bool isCliAction = false;
            string file = "";
            string signFile = "";
            string pfxPath = "";
            string pfxPass = "";
            string subject = "";
            string tokenArg = "";
            string apiArg = "";
            bool useWindowsCert = false;
            string windowsCertThumb = "";
            bool doInstall = false;
            bool doUninstall = false;
            bool quiet = false;

            // Each argument is trimmed and matched case-insensitively. Prefix switches take the
            // text after '=' with surrounding quotes stripped, so --pfx="C:\a b.pfx" gives C:\a
            // b.pfx. Unknown switches are ignored, and a repeated switch keeps its last value. A
            // plain argument becomes the window's file only if it exists and ends in .pdf; this is
            // how the right-click command's "%1" reaches the window.
            foreach (string raw in args) {
                string arg = (raw ?? "").Trim();
                if (arg.Equals("--install", StringComparison.OrdinalIgnoreCase)) { doInstall = true; isCliAction = true; }
                else if (arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)) { doUninstall = true; isCliAction = true; }
                else if (arg.Equals("--quiet", StringComparison.OrdinalIgnoreCase)) { quiet = true; }
                else if (arg.Equals("--use-windows-cert", StringComparison.OrdinalIgnoreCase)) { useWindowsCert = true; }
                else if (arg.StartsWith("--cert-thumb=", StringComparison.OrdinalIgnoreCase)) { windowsCertThumb = arg.Substring(13).Trim('"'); useWindowsCert = true; }
                else if (arg.StartsWith("--sign-file=", StringComparison.OrdinalIgnoreCase)) { signFile = arg.Substring(12).Trim('"'); isCliAction = true; }
                else if (arg.StartsWith("--pfx=", StringComparison.OrdinalIgnoreCase)) { pfxPath = arg.Substring(6).Trim('"'); }
                else if (arg.StartsWith("--pfx-pass=", StringComparison.OrdinalIgnoreCase)) { pfxPass = arg.Substring(11).Trim('"'); }
                else if (arg.StartsWith("--subject=", StringComparison.OrdinalIgnoreCase)) { subject = arg.Substring(10).Trim('"'); }
                else if (arg.StartsWith("--token=", StringComparison.OrdinalIgnoreCase)) { tokenArg = arg.Substring(8).Trim('"'); }
                else if (arg.StartsWith("--api=", StringComparison.OrdinalIgnoreCase)) { apiArg = arg.Substring(6).Trim('"'); }
                else if (!arg.StartsWith("-") && File.Exists(arg) && arg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) { file = arg; }
            }

            // An empty --sign-file= still sets isCliAction but leaves signFile empty, so no branch
            // returns and control falls through to the window.
            if (isCliAction) {
                AttachConsole(-1);
                try {
                    // Precedence is uninstall, then install, then sign; only the first requested
                    // action runs.
                    if (doUninstall) { Uninstall(quiet); return 0; }
                    if (doInstall) { Install(tokenArg, apiArg, quiet); return 0; }
                    if (!string.IsNullOrEmpty(signFile)) {
                        // A token or API address from the command line overrides the saved
                        // settings for this run only; nothing is saved here.
                        AppConfig cfg = LoadConfig();
                        if (!string.IsNullOrEmpty(tokenArg)) cfg.org_token = tokenArg;
                        if (!string.IsNullOrEmpty(apiArg)) cfg.api_url = apiArg;

                        X509Certificate2 selectedCert = null;
                        // A PFX file wins over the Windows store. With --use-windows-cert and no
                        // thumbprint, the first store certificate with a private key is taken. If
                        // nothing matches, selectedCert stays null and the document is registered
                        // with placeholder identity values and no signature file.
                        if (!string.IsNullOrEmpty(pfxPath)) {
                            selectedCert = new X509Certificate2(pfxPath, pfxPass, X509KeyStorageFlags.Exportable);
                        } else if (useWindowsCert) {
                            List<CertItem> certs = LoadWindowsCertificates();
                            foreach (CertItem it in certs) {
                                if (string.IsNullOrEmpty(windowsCertThumb) || string.Equals(it.Cert.Thumbprint, windowsCertThumb, StringComparison.OrdinalIgnoreCase)) {
                                    selectedCert = it.Cert;
                                    break;
                                }
                            }
                        }
                        Dictionary<string, string> result = SignAndRegisterPdf(signFile, selectedCert, subject, "", cfg);
                        // Pipe-separated success line for scripts: OK, verify code, verify URL,
                        // signed PDF path.
                        Console.WriteLine("OK|" + result["verify_code"] + "|" + result["verify_url"] + "|" + result["signed_pdf"]);
                        return 0;
                    }
                } catch (Exception ex) {
                    // Any failure returns exit code 1 with the message on standard error. The
                    // dialog appears only without --quiet and when output isn't redirected, so
                    // scripted runs don't block on it.
                    Console.Error.WriteLine("ERRO: " + ex.Message);
                    if (!quiet && !Console.IsOutputRedirected) {
                        MessageBox.Show(ex.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return 1;
                }
            }

            // Reached when no console action returned; file is either empty or an existing .pdf
            // path.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(file));
            return 0;
        }

        /// <summary>
        /// Starts from the AppConfig defaults and copies over only non-blank, trimmed values. A
        /// missing file, an unreadable file or bad JSON all leave the defaults, because the catch
        /// swallows every exception.
        /// </summary>
        public static AppConfig LoadConfig() {
            AppConfig cfg = new AppConfig();
            try {
                if (File.Exists(ConfigFile)) {
                    string json = File.ReadAllText(ConfigFile, Encoding.UTF8);
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    AppConfig loaded = js.Deserialize<AppConfig>(json);
                    if (loaded != null) {
                        if (!string.IsNullOrWhiteSpace(loaded.org_token)) cfg.org_token = loaded.org_token.Trim();
                        if (!string.IsNullOrWhiteSpace(loaded.api_url)) cfg.api_url = loaded.api_url.Trim();
                        if (!string.IsNullOrWhiteSpace(loaded.portal_url)) cfg.portal_url = loaded.portal_url.Trim();
                    }
                }
            } catch { }
            return cfg;
        }

        /// <summary>
        /// Creates the data folder if needed and overwrites the whole file with every field of cfg.
        /// </summary>
        public static void SaveConfig(AppConfig cfg) {
            Directory.CreateDirectory(DataDir);
            JavaScriptSerializer js = new JavaScriptSerializer();
            File.WriteAllText(ConfigFile, js.Serialize(cfg), Encoding.UTF8);
        }

        /// <summary>
        /// Returns false rather than throwing when the identity can't be read, so callers treat
        /// that as non-admin and relaunch.
        /// </summary>
        public static bool IsAdministrator() {
            try {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            } catch { return false; }
        }

        /// <summary>
        /// Starts this same executable with the runas verb, which asks Windows to elevate it, and
        /// blocks until the elevated copy exits. True means the process started, not that its work
        /// succeeded. Any exception gives false, including a refused elevation prompt.
        /// </summary>
        public static bool RelaunchAsAdmin(string arguments) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = Assembly.GetExecutingAssembly().Location,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process p = Process.Start(psi);
                if (p != null) p.WaitForExit();
                return true;
            } catch { return false; }
        }

        public static void Install(string token, string api, bool quiet) {
            if (!IsAdministrator()) {
                // The switches are rebuilt with quoted values for the elevated copy. This process
                // then returns without doing any install work itself.
                string args = "--install" + (string.IsNullOrEmpty(token) ? "" : " --token=\"" + token + "\"") + (string.IsNullOrEmpty(api) ? "" : " --api=\"" + api + "\"") + (quiet ? " --quiet" : "");
                if (!RelaunchAsAdmin(args)) throw new Exception("Permissão de Administrador recusada.");
                return;
            }

            AppConfig cfg = LoadConfig();
            if (!string.IsNullOrWhiteSpace(token)) cfg.org_token = token.Trim();
            if (!string.IsNullOrWhiteSpace(api)) {
                cfg.api_url = api.Trim();
                // Keeps only the scheme and authority of the API address, dropping path and query,
                // as the portal address. An unparsable address leaves the previous portal_url.
                try { Uri u = new Uri(cfg.api_url); cfg.portal_url = u.Scheme + "://" + u.Authority; } catch { }
            }
            // Settings are saved before files are copied, so a later failure still leaves the new
            // settings in place.
            SaveConfig(cfg);

            Directory.CreateDirectory(InstallDir);
            string currentExe = Assembly.GetExecutingAssembly().Location;

            // The copy is skipped when already running from the installed path, because copying a
            // file onto itself would fail. Overwrite is on, so an older installed copy is
            // replaced.
            if (!currentExe.Equals(InstallExe, StringComparison.OrdinalIgnoreCase)) {
                File.Copy(currentExe, InstallExe, true);
            }

            // The same verb is written under both the machine-wide and the current-user class
            // keys.
            RegisterContextMenu(Registry.LocalMachine, @"SOFTWARE\Classes\SystemFileAssociations\.pdf\shell\TormeRio");
            RegisterContextMenu(Registry.CurrentUser, @"Software\Classes\SystemFileAssociations\.pdf\shell\TormeRio");

            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(UninstallRegKey)) {
                k.SetValue("DisplayName", ProductName);
                k.SetValue("Publisher", "IxriRa");
                k.SetValue("DisplayVersion", "1.0.0");
                k.SetValue("DisplayIcon", InstallExe + ",0");
                k.SetValue("InstallLocation", InstallDir);
                // Both uninstall commands rerun the installed copy with --uninstall. NoModify and
                // NoRepair set to 1 tell Windows to offer only removal.
                k.SetValue("UninstallString", "\"" + InstallExe + "\" --uninstall");
                k.SetValue("QuietUninstallString", "\"" + InstallExe + "\" --uninstall --quiet");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            Console.WriteLine("IxriRa PDF instalado em " + InstallDir);
            if (!quiet) {
                MessageBox.Show("IxriRa PDF & Sign instalado com sucesso!\nMenu de botão direito (.pdf) e desinstalador no Painel de Controle configurados.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Creates or opens the verb key and sets its default value as the menu label, plus the
        /// icon. Under command it stores the line Windows runs, with "%1" replaced by the clicked
        /// file's path.
        /// </summary>
        static void RegisterContextMenu(RegistryKey root, string path) {
            using (RegistryKey key = root.CreateSubKey(path)) {
                key.SetValue("", "Abrir / Assinar com IxriRa PDF");
                key.SetValue("Icon", InstallExe + ",0");
                using (RegistryKey cmd = key.CreateSubKey("command")) {
                    cmd.SetValue("", "\"" + InstallExe + "\" \"%1\"");
                }
            }
        }

        public static void Uninstall(bool quiet) {
            // Same elevation pattern as Install: relaunch elevated and let the elevated copy do
            // the work.
            if (!IsAdministrator()) {
                if (!RelaunchAsAdmin("--uninstall" + (quiet ? " --quiet" : ""))) throw new Exception("Permissão de Administrador necessária para desinstalar.");
                return;
            }
            // Each deletion has its own try and passes false for throwOnMissingSubKey, so a
            // missing key or one failed deletion doesn't stop the rest.
            try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\SystemFileAssociations\.pdf\shell\TormeRio", false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SystemFileAssociations\.pdf\shell\TormeRio", false); } catch { }
            try { Registry.LocalMachine.DeleteSubKeyTree(UninstallRegKey, false); } catch { }
            try {
                string currentExe = Assembly.GetExecutingAssembly().Location;
                if (Directory.Exists(InstallDir)) {
                    if (currentExe.StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase)) {
                        // The running executable sits inside InstallDir and cannot be deleted
                        // while it runs, so a hidden PowerShell waits for this process to exit,
                        // then 2 more seconds, and then removes the folder.
                        Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -NonInteractive -Command \"Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; Start-Sleep -Seconds 2; Remove-Item -LiteralPath '" + InstallDir + "' -Recurse -Force\"", WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true });
                    } else {
                        // Not running from the install folder, so the folder can be deleted at
                        // once, recursively.
                        Directory.Delete(InstallDir, true);
                    }
                }
            } catch { }
            // Removal errors above are swallowed, so this message is printed in every case.
            Console.WriteLine("IxriRa PDF removido com sucesso.");
            if (!quiet) MessageBox.Show("IxriRa PDF & Sign foi removido com sucesso do Windows.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reads the current user's personal store and keeps only certificates with a private key.
        /// Display joins the subject CN, the issuer CN and the expiry date as dd/MM/yyyy. An
        /// exception, such as a missing store under OpenExistingOnly, yields an empty or partial
        /// list, and the finally always closes the store.
        /// </summary>
        public static List<CertItem> LoadWindowsCertificates() {
            List<CertItem> certs = new List<CertItem>();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 cert in store.Certificates) {
                    if (cert.HasPrivateKey) {
                        string subject = ExtractCn(cert.Subject);
                        string issuer = ExtractCn(cert.Issuer);
                        certs.Add(new CertItem {
                            Cert = cert,
                            Display = string.Format("{0} | AC: {1} | Validade: {2:dd/MM/yyyy}", subject, issuer, cert.NotAfter)
                        });
                    }
                }
            } catch { } finally {
                store.Close();
            }
            return certs;
        }

        /// <summary>
        /// Returns the text after the first CN= up to the next comma, trimmed and unquoted, so
        /// "CN=Example Name, O=Org" gives "Example Name". A DN with no CN comes back whole, and
        /// null or empty gives "-".
        /// </summary>
        public static string ExtractCn(string dn) {
            if (string.IsNullOrEmpty(dn)) return "-";
            Match m = Regex.Match(dn, @"CN=([^,]+)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim().Trim('"') : dn;
        }

        /// <summary>
        /// Returns the first standalone run of 14 or 11 digits, or the dotted forms
        /// 00.000.000/0000-00 and 000.000.000-00, matching the manifest's CPF/CNPJ label. It
        /// returns "" if none is found. Because \b needs a non-word character on each side,
        /// "NAME:12345678901" yields the 11 digits, while a 12-digit run matches nothing.
        /// </summary>
        public static string ExtractTaxId(string text) {
            if (string.IsNullOrEmpty(text)) return "";
            Match m = Regex.Match(text, @"\b(\d{14}|\d{11}|\d{2}\.\d{3}\.\d{3}/\d{4}-\d{2}|\d{3}\.\d{3}\.\d{3}-\d{2})\b");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Streams the file through the hash and returns 64 lowercase hex characters, two per byte
        /// of the 32-byte digest.
        /// </summary>
        public static string ComputeSha256(string filePath) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(filePath)) {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Throws before writing anything if the PDF is missing. The copy and signature files are
        /// written before the API call, so they remain if registration fails. The manifest is
        /// written only after a successful API answer.
        /// </summary>
        public static Dictionary<string, string> SignAndRegisterPdf(string pdfPath, X509Certificate2 cert, string fallbackSubject, string fallbackTaxId, AppConfig cfg) {
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) throw new FileNotFoundException("Arquivo PDF não encontrado.", pdfPath);

            // The whole PDF is held in memory because SignedCms and RSA.SignData both take a byte
            // array.
            byte[] pdfBytes = File.ReadAllBytes(pdfPath);
            string docSha256 = ComputeSha256(pdfPath);

            // Placeholder identity used when no certificate is given: the --subject text, or "user
            // (machine)".
            string subjectName = !string.IsNullOrWhiteSpace(fallbackSubject) ? fallbackSubject.Trim() : Environment.UserName + " (" + Environment.MachineName + ")";
            string subjectTaxId = !string.IsNullOrWhiteSpace(fallbackTaxId) ? fallbackTaxId.Trim() : "";
            string issuer = "IxriRa PDF Desktop (Assinatura Local Corporativa)";
            // The serial is the first 16 hex characters of a new GUID, uppercased, so it differs
            // on every call.
            string serial = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper();
            // The first 40 hex characters of the document hash, uppercased, the same length as a
            // certificate's Thumbprint string.
            string thumbprint = docSha256.Substring(0, 40).ToUpper();

            string directory = Path.GetDirectoryName(pdfPath);
            string nameNoExt = Path.GetFileNameWithoutExtension(pdfPath);
            // All three outputs sit in the input's folder, named from its base name plus fixed
            // suffixes; existing files with those names are overwritten.
            string outSigned = Path.Combine(directory, nameNoExt + "_assinado_ixrira.pdf");
            string outP7s = Path.Combine(directory, nameNoExt + "_assinatura_icp.p7s");
            string outManifest = Path.Combine(directory, nameNoExt + "_manifesto_icp.pdf");

            // A byte-for-byte copy of the input. It is skipped when the input already has the
            // output name, since copying a file onto itself fails.
            if (!pdfPath.Equals(outSigned, StringComparison.OrdinalIgnoreCase)) {
                File.Copy(pdfPath, outSigned, true);
            }

            // With a certificate, its CN, issuer CN, serial and thumbprint replace the
            // placeholders, even a subject given with --subject; the tax id is taken from the
            // subject only when none was passed.
            if (cert != null) {
                subjectName = ExtractCn(cert.Subject);
                if (string.IsNullOrEmpty(subjectTaxId)) subjectTaxId = ExtractTaxId(cert.Subject);
                issuer = ExtractCn(cert.Issuer);
                serial = cert.SerialNumber ?? serial;
                thumbprint = cert.Thumbprint ?? thumbprint;

                try {
                    ContentInfo content = new ContentInfo(pdfBytes);
                    // Detached mode keeps the PDF bytes out of the encoded signature. EndCertOnly
                    // puts only the signer's certificate in it, without the chain. Passing false
                    // for silent allows Windows to show a key prompt, such as a PIN entry.
                    SignedCms signedCms = new SignedCms(content, true);
                    CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert);
                    signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
                    signer.IncludeOption = X509IncludeOption.EndCertOnly;
                    signedCms.ComputeSignature(signer, false);
                    byte[] p7sBytes = signedCms.Encode();
                    File.WriteAllBytes(outP7s, p7sBytes);
                } catch (CryptographicException) {
                    // Fallback when CMS signing fails: a raw RSA PKCS#1 v1.5 SHA-256 signature
                    // over the whole PDF, written as base64 beside the .p7s path. If the key isn't
                    // RSA, the bare throw rethrows the original CMS error.
                    using (RSA rsa = cert.GetRSAPrivateKey()) {
                        if (rsa == null) throw;
                        byte[] sig = rsa.SignData(pdfBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        File.WriteAllText(outP7s + ".sig.b64", Convert.ToBase64String(sig), Encoding.ASCII);
                    }
                }
            }

            // Comunica com a API PHP para registro e código de validação
            Dictionary<string, object> payload = new Dictionary<string, object>() {
                { "org_token", cfg.org_token },
                { "file_name", Path.GetFileName(pdfPath) },
                { "doc_sha256", docSha256 },
                { "subject_name", subjectName },
                { "subject_tax_id", subjectTaxId },
                { "issuer_name", issuer },
                { "serial_number", serial },
                { "thumbprint", thumbprint },
                { "hostname", Environment.MachineName }
            };

            JavaScriptSerializer js = new JavaScriptSerializer();
            string jsonReq = js.Serialize(payload);
            // Chooses the separator so an address like ".../api.php/" becomes
            // ".../api.php?action=register_local_signature", while one that already has a query
            // gets "&action=..." appended.
            string apiReqUrl = cfg.api_url.TrimEnd('/') + (cfg.api_url.Contains("?") ? "&" : "?") + "action=register_local_signature";

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(apiReqUrl);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            // 15000 ms, that is 15 seconds. A timeout or a non-success HTTP status makes
            // GetResponse throw WebException, which Main reports as an error.
            req.Timeout = 15000;

            byte[] reqBytes = Encoding.UTF8.GetBytes(jsonReq);
            using (Stream stream = req.GetRequestStream()) {
                stream.Write(reqBytes, 0, reqBytes.Length);
            }

            string respText;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    respText = reader.ReadToEnd();
                }
            }

            // The answer must be a JSON object whose ok value Convert.ToBoolean reads as true,
            // such as JSON true, "true" or a non-zero number. Otherwise the API's error text, or a
            // generic message, is thrown.
            Dictionary<string, object> apiResp = js.Deserialize<Dictionary<string, object>>(respText);
            if (apiResp == null || !apiResp.ContainsKey("ok") || !Convert.ToBoolean(apiResp["ok"])) {
                string errMsg = apiResp != null && apiResp.ContainsKey("error") ? Convert.ToString(apiResp["error"]) : "Falha na API";
                throw new Exception(errMsg);
            }

            // These three keys must be present; a missing one throws KeyNotFoundException.
            string verifyCode = Convert.ToString(apiResp["verify_code"]);
            string verifyUrl = Convert.ToString(apiResp["verify_url"]);
            string signedAt = Convert.ToString(apiResp["signed_at"]);

            WriteSimplePdfManifest(outManifest, Path.GetFileName(pdfPath), docSha256, subjectName, subjectTaxId, issuer, serial, thumbprint, verifyCode, verifyUrl, signedAt);

            // p7s_file is "-" when no .p7s exists at that path, for example with no certificate or
            // when only the base64 fallback was written.
            return new Dictionary<string, string> {
                { "verify_code", verifyCode },
                { "verify_url", verifyUrl },
                { "sha256", docSha256 },
                { "signed_pdf", outSigned },
                { "p7s_file", File.Exists(outP7s) ? outP7s : "-" },
                { "manifest_pdf", outManifest }
            };
        }

        /// <summary>
        /// Prepares text for a PDF literal string in parentheses. Backslash and both parentheses
        /// get a backslash, and any character outside printable ASCII 32–126 becomes '?'; so "Sé
        /// (1)" gives "S? \(1\)". Keeping the content pure ASCII keeps its byte count equal to the
        /// stream's /Length.
        /// </summary>
        static string PdfEsc(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s) {
                if (ch == '\\' || ch == '(' || ch == ')') sb.Append('\\').Append(ch);
                else if (ch >= 32 && ch <= 126) sb.Append(ch);
                else sb.Append('?');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a minimal PDF 1.4 by hand: one 595×842-point page, a content stream of text
        /// lines, two standard Type1 fonts, and an xref table of byte offsets.
        /// </summary>
        static void WriteSimplePdfManifest(string outPath, string fileName, string sha256, string subject, string taxId, string issuer, string serial, string thumb, string verifyCode, string verifyUrl, string signedAt) {
            StringBuilder content = new StringBuilder();
            // Each line is a BT…ET block: Tf picks the font and size, Td sets the position in
            // points from the bottom-left, and Tj draws the string. The y value falls line by line
            // to move down the page.
            content.Append("BT /F1 15 Tf 45 785 Td (IXRIRA PDF & SIGN - MANIFESTO ICP-BRASIL) Tj ET\n");
            content.Append("BT /F2 10 Tf 45 755 Td (Codigo Verificador: " + PdfEsc(verifyCode) + ") Tj ET\n");
            content.Append("BT /F2 10 Tf 45 735 Td (Arquivo: " + PdfEsc(fileName) + ") Tj ET\n");
            content.Append("BT /F2 9 Tf 45 715 Td (SHA-256: " + PdfEsc(sha256) + ") Tj ET\n");
            content.Append("BT /F2 10 Tf 45 685 Td (Titular do Certificado: " + PdfEsc(subject) + ") Tj ET\n");
            content.Append("BT /F2 10 Tf 45 665 Td (CPF/CNPJ: " + PdfEsc(string.IsNullOrEmpty(taxId) ? "-" : taxId) + ") Tj ET\n");
            content.Append("BT /F2 10 Tf 45 645 Td (Autoridade Certificadora: " + PdfEsc(issuer) + ") Tj ET\n");
            content.Append("BT /F2 9 Tf 45 625 Td (Serial: " + PdfEsc(serial) + " | Thumbprint: " + PdfEsc(thumb) + ") Tj ET\n");
            content.Append("BT /F2 10 Tf 45 600 Td (Data/Hora UTC: " + PdfEsc(signedAt) + " | Maquina: " + PdfEsc(Environment.MachineName) + ") Tj ET\n");
            content.Append("BT /F2 10 Tf 45 570 Td (Verificacao Publica: " + PdfEsc(verifyUrl) + ") Tj ET\n");

            string pageContent = content.ToString();
            // List order must match the object numbers 1–6, because xref entry i holds the offset
            // of list item i. Object 4's Length is the ASCII byte count of the content alone,
            // without the stream and endstream keywords.
            List<string> objs = new List<string> {
                "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n",
                "2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n",
                "3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R /F2 6 0 R >> >> >>\nendobj\n",
                "4 0 obj\n<< /Length " + Encoding.ASCII.GetByteCount(pageContent) + " >>\nstream\n" + pageContent + "endstream\nendobj\n",
                "5 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>\nendobj\n",
                "6 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>\nendobj\n"
            };

            using (MemoryStream ms = new MemoryStream()) {
                byte[] header = Encoding.ASCII.GetBytes("%PDF-1.4\n");
                ms.Write(header, 0, header.Length);
                // offsets[0] stands for object 0, the head of the free list, so offsets.Count is
                // 7, which also becomes /Size.
                List<long> offsets = new List<long> { 0 };
                foreach (string obj in objs) {
                    offsets.Add(ms.Position);
                    byte[] b = Encoding.ASCII.GetBytes(obj);
                    ms.Write(b, 0, b.Length);
                }

                long xrefPos = ms.Position;
                StringBuilder xref = new StringBuilder();
                xref.Append("xref\n0 " + offsets.Count + "\n");
                // Every xref line is exactly 20 bytes: a 10-digit offset, a space, a 5-digit
                // generation, a space, n or f, a space and a newline. Object 0 is free with
                // generation 65535.
                xref.Append("0000000000 65535 f \n");
                for (int i = 1; i < offsets.Count; i++) xref.Append(offsets[i].ToString("0000000000") + " 00000 n \n");
                // startxref points at the byte where the "xref" keyword begins, recorded before
                // the table was written.
                xref.Append("trailer\n<< /Size " + offsets.Count + " /Root 1 0 R >>\nstartxref\n" + xrefPos + "\n%%EOF\n");

                byte[] xrefBytes = Encoding.ASCII.GetBytes(xref.ToString());
                ms.Write(xrefBytes, 0, xrefBytes.Length);
                // Built fully in memory and written in one call, replacing any existing manifest.
                File.WriteAllBytes(outPath, ms.ToArray());
            }
        }
    }
}
