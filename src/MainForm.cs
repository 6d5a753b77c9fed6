/*
 * A Windows Forms window lays out its controls in code at fixed coordinates, filling the token and
 * API boxes from the loaded config and the PDF box from the path passed to the constructor. The
 * user picks a PDF, whose SHA-256 is shown, and a signing certificate: either one from the combo
 * box or a .pfx file loaded with its password. Signing first saves the edited token and API into
 * the config, then hands the PDF path, the chosen certificate, the fallback signer fields and the
 * config to Program.SignAndRegisterPdf, logging the entries it returns. A loaded .pfx is kept in a
 * field and overrides the combo selection. Other buttons open the web portal, install or
 * uninstall, and save the config.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace TormeRio {
    public class MainForm : Form {
        private TextBox txtToken, txtApi, txtPdfPath, txtPfxPath, txtPfxPass, txtFallbackName, txtFallbackTax;
        private TextBox txtLog;
        private ComboBox cmbCerts;
        private Label lblSha, lblSysStatus;
        /// <summary>
        /// Stays null until LoadPfxCert succeeds. Once set, DoSignPdf prefers it over the combo
        /// box. Nothing here sets it back to null, so it remains in use even if the path box is
        /// later cleared or another load fails.
        /// </summary>
        private X509Certificate2 customPfxCert = null;

        public MainForm(string initialPdf)
        {
            Text = "IxriRa PDF & Sign — Desktop & Assinador Digital ICP-Brasil";
            Size = new Size(760, 620);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(11, 15, 25);
            ForeColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9.5f);

            // A failure to read the icon is swallowed, so the form still opens with the default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location); } catch { }

            var config = Program.LoadConfig();

            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(15, 23, 42), Padding = new Padding(16, 10, 16, 10) };
            pnlHeader.Controls.Add(new Label { Text = "IxriRa PDF & Sign — Estação Windows Corporativa", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(0, 229, 255), AutoSize = true, Location = new Point(16, 10) });
            pnlHeader.Controls.Add(new Label { Text = "Assinador Digital ICP-Brasil (A1/Token A3), Registro QR Code & Integração Windows Explorer", ForeColor = Color.FromArgb(148, 163, 184), AutoSize = true, Location = new Point(16, 36) });
            Controls.Add(pnlHeader);

            // The y value is a running vertical cursor that grows by each row's height. Text boxes
            // sit 3 px and buttons 4–5 px above their row's label so they line up with it.
            int y = 78;
            AddLabel("Token da Organização:", 16, y);
            txtToken = AddTextBox(config.org_token, 175, y - 3, 210);
            AddLabel("API:", 398, y);
            txtApi = AddTextBox(config.api_url, 430, y - 3, 295);

            y += 38;
            AddLabel("Arquivo PDF Local:", 16, y);
            // A null argument becomes an empty box rather than an exception.
            txtPdfPath = AddTextBox(initialPdf ?? "", 175, y - 3, 435);
            var btnPick = MakeButton("📂 Selecionar PDF", 618, y - 5, 108, 28, Color.FromArgb(37, 99, 235));
            btnPick.Click += (s, e) => PickPdf();

            y += 30;
            lblSha = new Label { Text = "SHA-256: Selecione um PDF para calcular...", ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(175, y), AutoSize = true };
            Controls.Add(lblSha);

            y += 32;
            AddLabel("Certificado Windows (A1/A3):", 16, y);
            cmbCerts = new ComboBox { Location = new Point(175, y - 3), Width = 435, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(17, 28, 45), ForeColor = Color.White };
            Controls.Add(cmbCerts);
            var btnRefreshCerts = MakeButton("🔄 Ler Tokens", 618, y - 4, 108, 28, Color.FromArgb(30, 41, 59));
            btnRefreshCerts.Click += (s, e) => RefreshCerts();

            y += 36;
            AddLabel("Ou arquivo .pfx (A1):", 16, y);
            txtPfxPath = AddTextBox("", 175, y - 3, 230);
            AddLabel("Senha:", 412, y);
            txtPfxPass = AddTextBox("", 460, y - 3, 110); txtPfxPass.UseSystemPasswordChar = true;
            var btnPickPfx = MakeButton("📂 .PFX", 578, y - 5, 70, 28, Color.FromArgb(30, 41, 59));
            btnPickPfx.Click += (s, e) => PickPfx();
            var btnLoadPfx = MakeButton("Carregar", 654, y - 5, 72, 28, Color.FromArgb(30, 41, 59));
            btnLoadPfx.Click += (s, e) => LoadPfxCert();

            y += 36;
            AddLabel("Signatário (se s/ cert.):", 16, y);
            txtFallbackName = AddTextBox(Environment.UserName, 175, y - 3, 260);
            AddLabel("CPF/CNPJ:", 445, y);
            txtFallbackTax = AddTextBox("", 518, y - 3, 208);

            y += 42;
            var btnSign = MakeButton("✍️ Assinar PDF (ICP-Brasil + Registrar QR Code)", 16, y, 360, 38, Color.FromArgb(16, 185, 129));
            btnSign.Click += (s, e) => DoSignPdf();

            var btnWeb = MakeButton("🎨 Abrir Estúdio IxriRa PDF (Web Completo)", 388, y, 338, 38, Color.FromArgb(37, 99, 235));
            btnWeb.Click += (s, e) => OpenWebStudio();

            y += 50;
            bool isInstalled = File.Exists(Program.InstallExe);
            // The status is decided once, here, from whether Program.InstallExe exists. The
            // install button only overwrites it after Install returns without throwing, and
            // uninstalling leaves the text unchanged.
            lblSysStatus = new Label { Text = isInstalled ? "Status do Sistema: Instalado em C:\\Program Files\\IxriRa\\PDF (Menu Botão Direito Ativo)" : "Status do Sistema: Executando em modo portátil (não instalado)", ForeColor = isInstalled ? Color.FromArgb(52, 211, 153) : Color.FromArgb(251, 191, 36), Location = new Point(16, y), AutoSize = true };
            Controls.Add(lblSysStatus);

            y += 24;
            var btnInst = MakeButton("⚙️ Instalar no Windows (Explorer + Painel Controle)", 16, y, 360, 32, Color.FromArgb(30, 41, 59));
            btnInst.Click += (s, e) => { try { Program.Install(txtToken.Text, txtApi.Text, false); lblSysStatus.Text = "Status do Sistema: Instalado!"; } catch (Exception ex) { MessageBox.Show(ex.Message); } };
            
            var btnUninst = MakeButton("🗑️ Desinstalar do Windows", 388, y, 190, 32, Color.FromArgb(153, 27, 27));
            btnUninst.Click += (s, e) => { try { Program.Uninstall(false); } catch (Exception ex) { MessageBox.Show(ex.Message); } };

            var btnSaveCfg = MakeButton("💾 Salvar Config", 588, y, 138, 32, Color.FromArgb(30, 41, 59));
            // The config is reloaded first and only two fields are replaced, so the other saved
            // values survive. Both inputs are trimmed before saving.
            btnSaveCfg.Click += (s, e) => { var cfg = Program.LoadConfig(); cfg.org_token = txtToken.Text.Trim(); cfg.api_url = txtApi.Text.Trim(); Program.SaveConfig(cfg); Log("Configuração salva em C:\\ProgramData\\TormeRio\\config.json"); };

            y += 44;
            txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(16, y), Size = new Size(710, 145), BackColor = Color.FromArgb(2, 6, 23), ForeColor = Color.FromArgb(147, 197, 253), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9f) };
            Controls.Add(txtLog);

            // These calls must come after txtLog is created, because UpdatePdfSha writes to the
            // log.
            RefreshCerts();
            // Only an existing file is hashed. Any other path stays in the box while the label
            // keeps its prompt.
            if (!string.IsNullOrEmpty(initialPdf) && File.Exists(initialPdf)) UpdatePdfSha(initialPdf);

            Log("IxriRa PDF Desktop pronto. Selecione um PDF e um certificado para assinar, ou abra o Estúdio Web.");
        }

        private void AddLabel(string text, int x, int y) { Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Color.FromArgb(203, 213, 225) }); }
        private TextBox AddTextBox(string val, int x, int y, int w) { var t = new TextBox { Text = val, Location = new Point(x, y), Width = w, BackColor = Color.FromArgb(17, 28, 45), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle }; Controls.Add(t); return t; }
        private Button MakeButton(string text, int x, int y, int w, int h, Color bg) {
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h), BackColor = bg, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Each entry is prefixed with the local 24-hour time, for example "[09:05:03] PDF
        /// carregado: …", and ends with a newline so entries stack.
        /// </summary>
        private void Log(string msg) { txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}"); }

        private void PickPdf() {
            using (var d = new OpenFileDialog { Filter = "Arquivos PDF (*.pdf)|*.pdf" })
                if (d.ShowDialog() == DialogResult.OK) { txtPdfPath.Text = d.FileName; UpdatePdfSha(d.FileName); }
        }
        /// <summary>
        /// The log line comes after the hash inside the try, so a file that cannot be read only
        /// changes the label to the error text and writes nothing to the log.
        /// </summary>
        private void UpdatePdfSha(string path) {
            try { lblSha.Text = "SHA-256: " + Program.ComputeSha256(path); Log("PDF carregado: " + path); } catch (Exception ex) { lblSha.Text = "Erro: " + ex.Message; }
        }
        private void PickPfx() {
            using (var d = new OpenFileDialog { Filter = "Certificados A1 (*.pfx;*.p12)|*.pfx;*.p12" })
                if (d.ShowDialog() == DialogResult.OK) txtPfxPath.Text = d.FileName;
        }
        /// <summary>
        /// The path is trimmed but the password is used exactly as typed. The Exportable flag lets
        /// the private key be exported later. On failure a message box appears and any previously
        /// loaded certificate stays in customPfxCert.
        /// </summary>
        private void LoadPfxCert() {
            try { customPfxCert = new X509Certificate2(txtPfxPath.Text.Trim(), txtPfxPass.Text, X509KeyStorageFlags.Exportable); Log("Certificado .pfx carregado: " + Program.ExtractCn(customPfxCert.Subject)); }
            catch (Exception ex) { MessageBox.Show("Erro ao abrir .pfx: " + ex.Message); }
        }
        private void RefreshCerts() {
            // The first entry is always a placeholder whose Cert is null. The selection then moves
            // to the first store certificate if there is one; for example, two certificates give
            // three items and index 1 is chosen. With none, the placeholder stays selected.
            cmbCerts.Items.Clear();
            cmbCerts.Items.Add(new CertItem { Cert = null, Display = "(Sem Token físico — usar Assinatura Corporativa Local + Registro QR Code)" });
            foreach (var c in Program.LoadWindowsCertificates()) cmbCerts.Items.Add(c);
            cmbCerts.SelectedIndex = cmbCerts.Items.Count > 1 ? 1 : 0;
        }

        private void OpenWebStudio() {
            var cfg = Program.LoadConfig();
            // A blank or whitespace box falls back to the saved token; otherwise the typed token
            // is trimmed. Trailing slashes are cut from portal_url before "/?org_token=" is added,
            // and the token is percent-encoded, so "a b" becomes "a%20b".
            string token = string.IsNullOrWhiteSpace(txtToken.Text) ? cfg.org_token : txtToken.Text.Trim();
            string url = cfg.portal_url.TrimEnd('/') + "/?org_token=" + Uri.EscapeDataString(token);
            // UseShellExecute = true makes the OS open the URL with its default handler instead of
            // treating it as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void DoSignPdf() {
            try {
                // Like the Save button, this edits the loaded config, so portal_url and the other
                // saved fields are kept.
                var cfg = Program.LoadConfig(); cfg.org_token = txtToken.Text.Trim(); cfg.api_url = txtApi.Text.Trim();
                Program.SaveConfig(cfg);
                // The order of precedence is the loaded .pfx first, then the combo selection. If
                // the placeholder is selected, null is passed as the certificate, together with
                // the fallback name and tax fields.
                X509Certificate2 targetCert = customPfxCert;
                if (targetCert == null && cmbCerts.SelectedItem is CertItem item) targetCert = item.Cert;
                // Only the PDF path is trimmed. The fallback name and CPF/CNPJ text are passed as
                // typed.
                var res = Program.SignAndRegisterPdf(txtPdfPath.Text.Trim(), targetCert, txtFallbackName.Text, txtFallbackTax.Text, cfg);
                // The config was saved before signing, so a failed signing still keeps the new
                // token and API. Any exception in this block, including one from saving, is both
                // logged and shown in an error box.
                Log("ASSINADO COM SUCESSO! Código: " + res["verify_code"]);
                Log("PDF Assinado: " + res["signed_pdf"]);
                Log("Manifesto PDF: " + res["manifest_pdf"]);
                Log("Pacote PKCS#7 (.p7s): " + res["p7s_file"]);
                Log("URL Verificação: " + res["verify_url"]);
                // Answering Yes opens the returned verification URL in the same way OpenWebStudio
                // opens the portal.
                if (MessageBox.Show("Documento assinado!\nCódigo: " + res["verify_code"] + "\n\nDeseja abrir o comprovante online de verificação?", Program.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo(res["verify_url"]) { UseShellExecute = true });
            } catch (Exception ex) { Log("ERRO: " + ex.Message); MessageBox.Show("Erro ao assinar: " + ex.Message, Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
