/*
 * Builds the Windows Forms window that audits this workstation and installs the selected
 * components. A background call to ErgoPCEnvironmentAuditor.Auditar fills the audit list, sets the
 * driver and hosts checkboxes and prefills the form. The install button turns the form into
 * InstallerExecutionOptions through ColetarOpcoesTela and checks it for a shared COM port and for
 * a forced driver repair while the legacy program runs. It then either relaunches this executable
 * elevated with the options as command-line flags, or runs InstallerEngine.ExecutarInstalacao on a
 * worker thread. Both paths re-audit when they finish, and the newest report is kept in
 * _ultimoAudit for the next install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// One window holds all auditing and installing; controls are built in code, with no designer
    /// file.
    /// </summary>
    internal class InstallerMainForm : Form
    {
        /// <summary>
        /// Newest audit report. It is null until the first background audit finishes and is only
        /// written on the UI thread. ExecutarInstalacaoGui reads it to decide forced repairs and
        /// elevation.
        /// </summary>
        private ErgoPCAuditReport _ultimoAudit;

        /// <summary>
        /// Rows are rebuilt from scratch on every audit; the three columns match the three text
        /// arguments of AddAuditRow.
        /// </summary>
        private ListView _lvAudit;
        private TextBox _txtInstallDir;
        private TextBox _txtServidor;
        private TextBox _txtEstacao;
        private ComboBox _cmbEcgModo;
        /// <summary>
        /// The two COM combos are editable (not DropDownList), so a port that was not detected can
        /// be typed in; ColetarOpcoesTela runs the text through NormalizePortaCom.
        /// </summary>
        private ComboBox _cmbEcgCom;
        private ComboBox _cmbEsteira;
        private ComboBox _cmbEsteiraCom;
        /// <summary>
        /// The audit overwrites the checked state and text of _chkDriverUsb, _chkDriverC300 and
        /// _chkHosts; _chkAgente and _chkAtalho keep the user's choice across re-audits.
        /// </summary>
        private CheckBox _chkDriverUsb;
        private CheckBox _chkDriverC300;
        private CheckBox _chkAgente;
        private CheckBox _chkHosts;
        private CheckBox _chkAtalho;
        private Button _btnReauditar;
        private Button _btnInstalar;
        private Button _btnAbrirAgente;
        /// <summary>
        /// Read-only log; every write goes through AppendLog so worker threads can use it.
        /// </summary>
        private TextBox _txtLog;

        /// <summary>
        /// The first audit starts as soon as the controls exist, and the install button stays
        /// disabled until it returns.
        /// </summary>
        public InstallerMainForm()
        {
            InitializeUi();
            CarregarAuditoriaAsync();
        }

        private void InitializeUi()
        {
            this.Text = "Instalador & Auditor WelreTec ErgoPC13 (Sem Python) v1.0.134";
            this.Size = new Size(940, 770);
            this.MinimumSize = new Size(860, 680);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.FromArgb(241, 245, 249);
            this.Font = new Font("Segoe UI", 9.5f);

            Panel pHeader = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(30, 41, 59) };
            Label lblTitle = new Label
            {
                Text = "CLINICA MINEDOR • INSTALADOR INTELIGENTE ERGOPC13 -> WELRETEC",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                Location = new Point(16, 10),
                AutoSize = true
            };
            Label lblSub = new Label
            {
                Text = "ECG Serial/USB + Esteiras & Ciclomaca CGL-04 | Auto-leitura WinEPC.ini + Registro ErgoControl (Portas COM Separadas)",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(18, 36),
                AutoSize = true
            };
            pHeader.Controls.Add(lblTitle);
            pHeader.Controls.Add(lblSub);

            Label lblAudit = new Label
            {
                Text = "1. Diagnostico Automatico desta Estacao:",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 232, 240),
                Location = new Point(16, 74),
                AutoSize = true
            };

            _lvAudit = new ListView
            {
                Location = new Point(16, 98),
                Size = new Size(892, 178),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White
            };
            _lvAudit.Columns.Add("Componente", 230);
            _lvAudit.Columns.Add("Estado Detectado", 235);
            _lvAudit.Columns.Add("Detalhes / Acao", 415);

            Panel pConfig = new Panel
            {
                Location = new Point(16, 284),
                Size = new Size(892, 266),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(30, 41, 59)
            };

            AddLbl(pConfig, "Pasta do Agente WelreTec:", 14, 10);
            // This default folder is repeated as the fallback in ColetarOpcoesTela,
            // ExecutarInstalacaoGui and AbrirAgenteInstalado; change all of them together.
            _txtInstallDir = AddTxt(pConfig, ErgoPCConstants.DefaultInstallDir, 14, 30, 320);

            AddLbl(pConfig, "Servidor WelreTec:", 348, 10);
            // Starts from the estacao_config.json beside the installer; without it, the default
            // server URL, which is likewise repeated as a fallback in ColetarOpcoesTela and
            // ExecutarInstalacaoGui.
            _txtServidor = AddTxt(pConfig, EstacaoLocalConfig.LoadOrDefault(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "estacao_config.json")).ServidorUrl, 348, 30, 290);

            AddLbl(pConfig, "ID da Sala / Estacao:", 652, 10);
            _txtEstacao = AddTxt(pConfig, ErgoPCConstants.DefaultEstacaoId, 652, 30, 224);

            AddLbl(pConfig, "Modo ECG Digital:", 14, 66);
            _cmbEcgModo = new ComboBox { Location = new Point(14, 86), Size = new Size(185, 26), DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbEcgModo.Items.AddRange(ErgoPCConstants.ModosEcg);
            // The initial index is set before the change handler is attached, so the handler never
            // runs while _cmbEcgCom is still null.
            _cmbEcgModo.SelectedIndex = 0;
            _cmbEcgModo.BackColor = Color.FromArgb(15, 23, 42);
            _cmbEcgModo.ForeColor = Color.White;
            // Only serial ECG modes use a COM port, so the ECG port combo is disabled for any mode
            // whose normalized name does not start with SERIAL.
            _cmbEcgModo.SelectedIndexChanged += (s, e) => {
                string m = ErgoPCConstants.NormalizeEcgModo(Convert.ToString(_cmbEcgModo.SelectedItem ?? ErgoPCConstants.DefaultEcgModo));
                _cmbEcgCom.Enabled = m.StartsWith("SERIAL", StringComparison.OrdinalIgnoreCase);
            };
            pConfig.Controls.Add(_cmbEcgModo);

            AddLbl(pConfig, "COM do ECG (USB-Serial):", 212, 66);
            _cmbEcgCom = new ComboBox { Location = new Point(212, 86), Size = new Size(175, 26), BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.White };
            pConfig.Controls.Add(_cmbEcgCom);

            AddLbl(pConfig, "Ergometro (Esteira/Ciclomaca):", 410, 66);
            _cmbEsteira = new ComboBox { Location = new Point(410, 86), Size = new Size(255, 26), DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbEsteira.Items.AddRange(ErgoPCConstants.ModelosEsteira);
            _cmbEsteira.SelectedIndex = 0;
            _cmbEsteira.BackColor = Color.FromArgb(15, 23, 42);
            _cmbEsteira.ForeColor = Color.White;
            pConfig.Controls.Add(_cmbEsteira);

            AddLbl(pConfig, "COM Ergometro:", 678, 66);
            _cmbEsteiraCom = new ComboBox { Location = new Point(678, 86), Size = new Size(198, 26), BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.White };
            pConfig.Controls.Add(_cmbEsteiraCom);

            // Initial checked states only; the first audit replaces those of the USB driver,
            // second driver and hosts boxes.
            _chkAgente = AddChk(pConfig, "Instalar Agente Nativo WelreTec (Sem Python, Serial+USB) + Arquivos Hardware ErgoPC (SiUSBXp.dll, ConfigWin.exe, Drivers)", 14, 122, true);
            _chkDriverUsb = AddChk(pConfig, "Instalar Driver Kernel USB ECG Micromed (MMDECG.inf / SiUSBXp.sys)", 14, 149, true);
            _chkDriverC300 = AddChk(pConfig, "Instalar Driver Esteira Centurion 300 USB (MMDC300.inf / silabser.sys)", 14, 176, false);
            _chkHosts = AddChk(pConfig, "Configurar Rota LAN Gigabit (hosts -> 192.168.15.198 servidor-lan.example)", 14, 203, true);
            _chkAtalho = AddChk(pConfig, "Criar atalho 'WelreTec - Ponte Sala Ergometria' na Area de Trabalho", 14, 230, true);

            FlowLayoutPanel pBtns = new FlowLayoutPanel
            {
                Location = new Point(16, 558),
                Size = new Size(892, 44),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _btnReauditar = CriarBtn(pBtns, "Reauditar Estacao", Color.FromArgb(51, 65, 85), 160);
            _btnReauditar.Click += (s, e) => CarregarAuditoriaAsync();

            _btnInstalar = CriarBtn(pBtns, "Instalar / Atualizar Componentes Selecionados", Color.FromArgb(5, 150, 105), 340);
            _btnInstalar.Click += (s, e) => ExecutarInstalacaoGui();

            _btnAbrirAgente = CriarBtn(pBtns, "Abrir Ponte LAN WelreTec", Color.FromArgb(3, 105, 161), 200);
            // Enabled only after an audit reports the agent as installed.
            _btnAbrirAgente.Enabled = false;
            _btnAbrirAgente.Click += (s, e) => AbrirAgenteInstalado();

            _txtLog = new TextBox
            {
                Location = new Point(16, 608),
                Size = new Size(892, 114),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(2, 6, 23),
                ForeColor = Color.FromArgb(226, 232, 240),
                Font = new Font("Consolas", 8.8f)
            };

            this.Controls.Add(pHeader);
            this.Controls.Add(lblAudit);
            this.Controls.Add(_lvAudit);
            this.Controls.Add(pConfig);
            this.Controls.Add(pBtns);
            this.Controls.Add(_txtLog);
        }

        private static void AddLbl(Panel p, string t, int x, int y)
        {
            // Each helper creates a control with the shared dark colours, adds it to the given
            // container and, except for labels, returns it so the caller can keep a field.
            Label l = new Label { Text = t, Location = new Point(x, y), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(203, 213, 225) };
            p.Controls.Add(l);
        }

        private static TextBox AddTxt(Panel p, string val, int x, int y, int w)
        {
            TextBox t = new TextBox { Text = val, Location = new Point(x, y), Size = new Size(w, 26), BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.White };
            p.Controls.Add(t);
            return t;
        }

        private static CheckBox AddChk(Panel p, string txt, int x, int y, bool check)
        {
            CheckBox c = new CheckBox { Text = txt, Location = new Point(x, y), AutoSize = true, Checked = check, ForeColor = Color.FromArgb(226, 232, 240) };
            p.Controls.Add(c);
            return c;
        }

        private static Button CriarBtn(FlowLayoutPanel p, string txt, Color bg, int w)
        {
            Button b = new Button { Text = txt, Size = new Size(w, 36), FlatStyle = FlatStyle.Flat, BackColor = bg, ForeColor = Color.White, Font = new Font("Segoe UI", 9.2f, FontStyle.Bold), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0;
            p.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Callable from any thread: calls from a worker are re-posted to the UI thread with
        /// BeginInvoke, and a failure to post (for example when the window handle is gone) is
        /// swallowed so logging never throws.
        /// </summary>
        private void AppendLog(string msg)
        {
            // After the form is disposed, messages are dropped.
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action<string>(AppendLog), msg); } catch { }
                return;
            }
            _txtLog.AppendText(msg + Environment.NewLine);
        }

        /// <summary>
        /// Runs the audit on a thread-pool thread and applies the results on the UI thread.
        /// </summary>
        private void CarregarAuditoriaAsync()
        {
            // Text box values are read here on the UI thread, because the worker must not touch
            // controls.
            string dir = _txtInstallDir.Text.Trim();
            string srv = _txtServidor.Text.Trim();

            // Both buttons stay disabled until the callback re-enables them, so a second audit or
            // an install cannot start in the middle of one.
            _btnReauditar.Enabled = false;
            _btnInstalar.Enabled = false;
            _btnInstalar.Text = "Auditando Estacao...";

            ThreadPool.QueueUserWorkItem(state => {
                // Auditar runs entirely on the worker thread, so slow checks such as the server
                // probe do not freeze the window.
                ErgoPCAuditReport rep = ErgoPCEnvironmentAuditor.Auditar(dir, srv);

                // A handle destroyed meanwhile, or not yet created at startup, makes BeginInvoke
                // throw; the report then has nowhere to go, as after a close.
                if (this.IsDisposed) return;
                // Every control update below happens inside this UI-thread callback, and the new
                // report replaces _ultimoAudit in the same place.
                Action aplicar = () => {
                    _ultimoAudit = rep;
                    _lvAudit.Items.Clear();

                    // The seven rows share one pattern: a status in column two, a detail or advice
                    // in column three, and green text for a good state. For the first row the
                    // detail is the install path, or the registry display name when the path is
                    // empty.
                    AddAuditRow("1. ErgoPC Desktop Legado", rep.ErgoPCJaInstalado ? "JA INSTALADO (PRESERVADO)" : "Nao instalado", rep.ErgoPCJaInstalado ? (String.IsNullOrEmpty(rep.ErgoPCInstallPath) ? rep.ErgoPCRegistryDisplayName : rep.ErgoPCInstallPath) : "Instalacao limpa: somente drivers essenciais + agente serao instalados.", rep.ErgoPCJaInstalado ? Color.FromArgb(110, 231, 183) : Color.FromArgb(203, 213, 225));
                    // The WinEPC.ini result takes priority over the ErgoControl registry result in
                    // both text columns; the registry is shown only when the ini was not found,
                    // and a blank port is shown as "--".
                    AddAuditRow("2. WinEPC.ini & ErgoControl", (rep.WinEpcIni != null && rep.WinEpcIni.Encontrado) ? String.Format("WinEPC: ECG={0} | Est={1}", String.IsNullOrEmpty(rep.WinEpcIni.EcgPortaCom) ? rep.WinEpcIni.EcgModoSugerido : rep.WinEpcIni.EcgPortaCom, String.IsNullOrEmpty(rep.WinEpcIni.EsteiraPortaCom) ? "--" : rep.WinEpcIni.EsteiraPortaCom) : (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado) ? String.Format("ErgoControl: {0} ({1})", rep.ErgoControlRegistry.EsteiraModeloSugerido, String.IsNullOrEmpty(rep.ErgoControlRegistry.PortaCom) ? "--" : rep.ErgoControlRegistry.PortaCom) : "Nao encontrados", (rep.WinEpcIni != null && rep.WinEpcIni.Encontrado) ? String.Format("ECG={0} ({1}) | Esteira={2} ({3}) [Somente Leitura]", rep.WinEpcIni.EcgModoSugerido, String.IsNullOrEmpty(rep.WinEpcIni.EcgPortaCom) ? "--" : rep.WinEpcIni.EcgPortaCom, rep.WinEpcIni.EsteiraModeloSugerido, String.IsNullOrEmpty(rep.WinEpcIni.EsteiraPortaCom) ? "--" : rep.WinEpcIni.EsteiraPortaCom) : (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado) ? String.Format("HKCU\\CONF_CONT_ERG -> Erg={0} | Mod={1} | COM={2} | Modo={3}", String.IsNullOrEmpty(rep.ErgoControlRegistry.ErgometroRaw) ? "--" : rep.ErgoControlRegistry.ErgometroRaw, rep.ErgoControlRegistry.EsteiraModeloSugerido, String.IsNullOrEmpty(rep.ErgoControlRegistry.PortaCom) ? "--" : rep.ErgoControlRegistry.PortaCom, rep.ErgoControlRegistry.ModoCargaSugerido) : "Selecione manualmente Modo ECG, COM do ECG e COM da Esteira/Ciclomaca abaixo.", ((rep.WinEpcIni != null && rep.WinEpcIni.Encontrado) || (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado)) ? Color.FromArgb(56, 189, 248) : Color.FromArgb(203, 213, 225));
                    // When the driver is present but no OEM INF names were collected, the service
                    // name is shown in their place.
                    AddAuditRow("3. Driver USB ECG (PID 0004)", rep.DriverUsbEcgJaInstalado ? "JA INSTALADO (PRESERVADO)" : "Ausente (Opcional para Serial)", rep.DriverUsbEcgJaInstalado ? "OEM INF: " + (rep.DriverUsbEcgOemInfs.Count > 0 ? String.Join(",", rep.DriverUsbEcgOemInfs.ToArray()) : "Service SIUSBXP") : "Necessario apenas para ECG USB Direto. Se usa Serial + Conversor USB-Serial, ja funciona nativo.", rep.DriverUsbEcgJaInstalado ? Color.FromArgb(110, 231, 183) : Color.FromArgb(253, 224, 71));
                    AddAuditRow("4. Driver Centurion 300 (PID 0005)", rep.DriverCenturion300JaInstalado ? "JA INSTALADO (PRESERVADO)" : "Nao detectado (Opcional)", rep.DriverCenturion300JaInstalado ? "OEM INF: " + (rep.DriverCenturionOemInfs.Count > 0 ? String.Join(",", rep.DriverCenturionOemInfs.ToArray()) : "Service silabser") : "Marque caso use esteira Centurion 300 via cabo USB proprio.", rep.DriverCenturion300JaInstalado ? Color.FromArgb(110, 231, 183) : Color.FromArgb(148, 163, 184));
                    // Directly connected USB ECG devices are counted before COM ports, so a
                    // station with both shows only the USB count in column two; the
                    // running-program warnings are appended to the detail.
                    AddAuditRow("5. ECG USB & Portas COM", (rep.DispositivosUsbEcgConectados.Count > 0) ? String.Concat(rep.DispositivosUsbEcgConectados.Count, " USB Direto ativo(s)") : (rep.PortasComDisponiveis.Count > 0 ? String.Concat(rep.PortasComDisponiveis.Count, " Porta(s) COM detectada(s)") : "Nenhuma COM detectada"), "COMs: " + (rep.PortasComDisponiveis.Count > 0 ? String.Join(", ", rep.PortasComDisponiveis.ToArray()) : "Nenhuma") + (rep.ErgoPCEmExecucao ? " | AVISO: ErgoPC.exe aberto!" : "") + (rep.ErgoControlEmExecucao ? " | AVISO: ErgoControl.exe aberto!" : ""), (rep.DispositivosUsbEcgConectados.Count > 0 || rep.PortasComDisponiveis.Count > 0) ? Color.FromArgb(110, 231, 183) : Color.FromArgb(253, 224, 71));
                    AddAuditRow("6. Agente WelreTec LAN", rep.AgenteWelreTecJaInstalado ? "JA INSTALADO (ATUALIZAVEL)" : "NAO INSTALADO - SERA INSTALADO", rep.AgenteWelreTecExePath + (rep.ConfigEstacaoExiste ? " (com estacao_config.json)" : ""), rep.AgenteWelreTecJaInstalado ? Color.FromArgb(110, 231, 183) : Color.FromArgb(56, 189, 248));
                    // The RTT is formatted with InvariantCulture, so the decimal separator is
                    // always a point, e.g. 1.25 ms is shown as "1.3 ms".
                    AddAuditRow("7. Rede LAN & Servidor 198", (rep.ServidorWelreTecOnline ? "ONLINE " : "OFFLINE ") + "| hosts=" + (rep.HostsConfigurado ? "OK" : "Pendente"), rep.ServidorWelreTecOnline ? String.Format(System.Globalization.CultureInfo.InvariantCulture, "RTT LAN: {0:0.0} ms em {1}", rep.ServidorRttMs, rep.ConfigEstacaoAtual.ServidorUrl) : "Falha: " + rep.ServidorErro, rep.ServidorWelreTecOnline ? Color.FromArgb(110, 231, 183) : Color.FromArgb(248, 113, 113));

                    // A USB ECG is assumed when a device is connected now or when WinEPC.ini
                    // suggests USB_DIRETO.
                    bool hasUsbEcg = rep.DispositivosUsbEcgConectados.Count > 0 || (rep.WinEpcIni != null && rep.WinEpcIni.Encontrado && rep.WinEpcIni.EcgModoSugerido == "USB_DIRETO");
                    // An installed driver is left unchecked, so that checking it means a forced
                    // repair (see ColetarOpcoesTela); otherwise it is checked only when a USB ECG
                    // was inferred.
                    _chkDriverUsb.Checked = rep.DriverUsbEcgJaInstalado ? false : hasUsbEcg;
                    _chkDriverUsb.Text = rep.DriverUsbEcgJaInstalado ? "Driver USB ECG Micromed (MMDECG.inf) — JA INSTALADO (marque apenas para reparar)" : "Instalar Driver Kernel USB ECG Micromed (MMDECG.inf — necessario apenas se ECG USB direto sem conversor COM)";
                    // The second driver is always unchecked after an audit, whatever was detected.
                    _chkDriverC300.Checked = false;
                    _chkDriverC300.Text = rep.DriverCenturion300JaInstalado ? "Driver Esteira Centurion 300 (MMDC300.inf) — JA INSTALADO (marque apenas para reparar)" : "Instalar Driver Esteira Centurion 300 USB (MMDC300.inf — marque apenas se usar Centurion 300 USB)";
                    // The hosts route is pre-checked only while the audit reports it missing.
                    _chkHosts.Checked = !rep.HostsConfigurado;
                    _chkHosts.Text = rep.HostsConfigurado ? "Rota LAN hosts (servidor-lan.example -> 192.168.15.198) — JA CONFIGURADA" : "Configurar Rota LAN Gigabit (hosts -> 192.168.15.198 servidor-lan.example)";

                    // The leading empty entry lets the user choose no port. Ports named in
                    // WinEPC.ini or the registry are added even when not detected now, so a saved
                    // value can still be selected. Contains compares case-sensitively, so "COM3"
                    // and "com3" would both appear.
                    List<string> portasCombo = new List<string>();
                    portasCombo.Add("");
                    for (int i = 0; i < rep.PortasComDisponiveis.Count; i++) portasCombo.Add(rep.PortasComDisponiveis[i]);
                    if (rep.WinEpcIni != null && rep.WinEpcIni.Encontrado)
                    {
                        if (!String.IsNullOrEmpty(rep.WinEpcIni.EcgPortaCom) && !portasCombo.Contains(rep.WinEpcIni.EcgPortaCom)) portasCombo.Add(rep.WinEpcIni.EcgPortaCom);
                        if (!String.IsNullOrEmpty(rep.WinEpcIni.EsteiraPortaCom) && !portasCombo.Contains(rep.WinEpcIni.EsteiraPortaCom)) portasCombo.Add(rep.WinEpcIni.EsteiraPortaCom);
                    }
                    if (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado && !String.IsNullOrEmpty(rep.ErgoControlRegistry.PortaCom) && !portasCombo.Contains(rep.ErgoControlRegistry.PortaCom)) portasCombo.Add(rep.ErgoControlRegistry.PortaCom);

                    // Both COM combos get the same list; a duplicate choice is caught only at
                    // install time.
                    _cmbEcgCom.Items.Clear(); _cmbEsteiraCom.Items.Clear();
                    for (int i = 0; i < portasCombo.Count; i++)
                    {
                        _cmbEcgCom.Items.Add(portasCombo[i]);
                        _cmbEsteiraCom.Items.Add(portasCombo[i]);
                    }

                    // Saved station settings win over the control defaults. When a saved mode or
                    // model is not in the list after normalizing, IndexOf returns -1 and the
                    // current selection is kept.
                    if (rep.ConfigEstacaoAtual != null)
                    {
                        _txtServidor.Text = rep.ConfigEstacaoAtual.ServidorUrl;
                        _txtEstacao.Text = rep.ConfigEstacaoAtual.EstacaoId;
                        int idxEcg = _cmbEcgModo.Items.IndexOf(ErgoPCConstants.NormalizeEcgModo(rep.ConfigEstacaoAtual.EcgModo));
                        if (idxEcg >= 0) _cmbEcgModo.SelectedIndex = idxEcg;
                        // The editable combo takes a port that is not in its list, and a null
                        // saved port becomes empty.
                        _cmbEcgCom.Text = rep.ConfigEstacaoAtual.EcgPortaCom ?? "";
                        int idxEst = _cmbEsteira.Items.IndexOf(ErgoPCConstants.NormalizeEsteiraModelo(rep.ConfigEstacaoAtual.EsteiraModelo));
                        if (idxEst >= 0) _cmbEsteira.SelectedIndex = idxEst;
                        _cmbEsteiraCom.Text = rep.ConfigEstacaoAtual.EsteiraPortaCom ?? "";
                        // Set directly because assigning an unchanged SelectedIndex does not raise
                        // SelectedIndexChanged, so the handler would not refresh the enabled
                        // state.
                        _cmbEcgCom.Enabled = ErgoPCConstants.NormalizeEcgModo(rep.ConfigEstacaoAtual.EcgModo).StartsWith("SERIAL", StringComparison.OrdinalIgnoreCase);

                        // Only when the report says no station config file exists does it log
                        // which legacy source the form was prefilled from, with WinEPC.ini checked
                        // before the registry.
                        if (!rep.ConfigEstacaoExiste)
                        {
                            if (rep.WinEpcIni != null && rep.WinEpcIni.Encontrado)
                            {
                                AppendLog(String.Format("[AUTO-IMPORT WinEPC.ini] Pre-preenchido automaticamente: ECG={0} ({1}) | Esteira={2} ({3}).", rep.WinEpcIni.EcgModoSugerido, String.IsNullOrEmpty(rep.WinEpcIni.EcgPortaCom) ? "--" : rep.WinEpcIni.EcgPortaCom, rep.WinEpcIni.EsteiraModeloSugerido, String.IsNullOrEmpty(rep.WinEpcIni.EsteiraPortaCom) ? "--" : rep.WinEpcIni.EsteiraPortaCom));
                            }
                            else if (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado)
                            {
                                AppendLog(String.Format("[AUTO-IMPORT ErgoControl] Pre-preenchido via HKCU\\CONF_CONT_ERG: Ergometro={0} ({1}) | ECG={2}.", rep.ErgoControlRegistry.EsteiraModeloSugerido, String.IsNullOrEmpty(rep.ErgoControlRegistry.PortaCom) ? "--" : rep.ErgoControlRegistry.PortaCom, rep.ConfigEstacaoAtual.EcgModo));
                            }
                        }
                    }

                    // Re-enabled last, after all fields are filled, so an install cannot read a
                    // half-filled form.
                    _btnAbrirAgente.Enabled = rep.AgenteWelreTecJaInstalado;
                    _btnReauditar.Enabled = true;
                    _btnInstalar.Text = "Instalar / Atualizar Componentes Selecionados";
                    _btnInstalar.Enabled = true;
                };
                try { this.BeginInvoke(aplicar); } catch { }
            });
        }

        /// <summary>
        /// Column order and colour follow the headers added in InitializeUi.
        /// </summary>
        private void AddAuditRow(string col1, string col2, string col3, Color fg)
        {
            ListViewItem li = new ListViewItem(col1);
            li.SubItems.Add(col2);
            li.SubItems.Add(col3);
            li.ForeColor = fg;
            _lvAudit.Items.Add(li);
        }

        /// <summary>
        /// Blank text boxes fall back to the same defaults as the form. Force flags are true only
        /// when a box is checked and repAtual says that driver is already installed; that
        /// combination is what marks a repair rather than a first install. A null report gives no
        /// forced repair, and ForceDrivers is always false here.
        /// </summary>
        private InstallerExecutionOptions ColetarOpcoesTela(ErgoPCAuditReport repAtual)
        {
            return new InstallerExecutionOptions
            {
                InstallDir = String.IsNullOrEmpty(_txtInstallDir.Text.Trim()) ? ErgoPCConstants.DefaultInstallDir : _txtInstallDir.Text.Trim(),
                ServidorUrl = String.IsNullOrEmpty(_txtServidor.Text.Trim()) ? ErgoPCConstants.DefaultServidorUrl : _txtServidor.Text.Trim(),
                EstacaoId = String.IsNullOrEmpty(_txtEstacao.Text.Trim()) ? ErgoPCConstants.DefaultEstacaoId : _txtEstacao.Text.Trim(),
                EcgModo = ErgoPCConstants.NormalizeEcgModo(Convert.ToString(_cmbEcgModo.SelectedItem ?? ErgoPCConstants.DefaultEcgModo)),
                EcgCom = ErgoPCConstants.NormalizePortaCom(_cmbEcgCom.Text),
                EsteiraModelo = Convert.ToString(_cmbEsteira.SelectedItem ?? ErgoPCConstants.DefaultEsteiraModelo),
                EsteiraCom = ErgoPCConstants.NormalizePortaCom(_cmbEsteiraCom.Text),
                InstallAgenteWelreTec = _chkAgente.Checked,
                InstallDriverUsbEcg = _chkDriverUsb.Checked,
                InstallDriverCenturion300 = _chkDriverC300.Checked,
                ForceDriverUsbEcg = _chkDriverUsb.Checked && repAtual != null && repAtual.DriverUsbEcgJaInstalado,
                ForceDriverCenturion300 = _chkDriverC300.Checked && repAtual != null && repAtual.DriverCenturion300JaInstalado,
                ForceDrivers = false,
                ConfigurarHosts = _chkHosts.Checked,
                CriarAtalho = _chkAtalho.Checked
            };
        }

        /// <summary>
        /// Escapes a value for placement inside double quotes on a Windows command line.
        /// Backslashes are counted and held back: before a quote they become 2n+1 followed by the
        /// quote, before any other character they stay as they were, and at the end they are
        /// doubled so the closing quote added by the caller is not escaped. Example: a\"b gives
        /// a\\\"b, and C:\dir\ gives C:\dir\\. Null and empty both give "".
        /// </summary>
        private static string EscaparArg(string valor)
        {
            if (String.IsNullOrEmpty(valor)) return valor ?? "";
            StringBuilder sb = new StringBuilder();
            int barras = 0;
            foreach (char c in valor)
            {
                if (c == '\\') { barras++; continue; }
                if (c == '"') sb.Append('\\', barras * 2 + 1);
                else sb.Append('\\', barras);
                sb.Append(c);
                barras = 0;
            }
            sb.Append('\\', barras * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Checks run in a fixed order: port conflict, then the running legacy program, then
        /// elevation; each failed check returns before any install work starts.
        /// </summary>
        private void ExecutarInstalacaoGui()
        {
            string dir = String.IsNullOrEmpty(_txtInstallDir.Text.Trim()) ? ErgoPCConstants.DefaultInstallDir : _txtInstallDir.Text.Trim();
            string srv = String.IsNullOrEmpty(_txtServidor.Text.Trim()) ? ErgoPCConstants.DefaultServidorUrl : _txtServidor.Text.Trim();
            // Without a finished audit, one is run synchronously on the UI thread here so the
            // checks below always have a report.
            ErgoPCAuditReport repAtual = _ultimoAudit ?? ErgoPCEnvironmentAuditor.Auditar(dir, srv);
            InstallerExecutionOptions opt = ColetarOpcoesTela(repAtual);
            // Only serial ECG modes use the ECG port, so the same port for both devices is refused
            // only then. Both ports are normalized and compared case-insensitively, so com3 and
            // COM3 clash.
            if (opt.EcgModo.StartsWith("SERIAL", StringComparison.OrdinalIgnoreCase) && !String.IsNullOrEmpty(opt.EcgCom) && !String.IsNullOrEmpty(opt.EsteiraCom) && String.Equals(opt.EcgCom, opt.EsteiraCom, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(String.Format("A porta {0} foi informada tanto para o ECG Digital quanto para a Esteira.\n\nEscolha portas COM distintas (por exemplo: ECG = COM4 e Esteira = COM3).", opt.EcgCom), "WelreTec ErgoPC13 - Conflito de Portas COM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only forced driver repairs are blocked while the legacy program runs; a first driver
            // install or an agent-only install goes on.
            if (repAtual.ErgoPCEmExecucao && (opt.ForceDriverUsbEcg || opt.ForceDriverCenturion300))
            {
                MessageBox.Show("O software ErgoPC.exe esta aberto nesta estacao no momento.\n\nPara instalar o agente WelreTec com coexistencia segura agora mesmo sem interromper o ErgoPC, desmarque a reinstalacao dos drivers ou feche o ErgoPC.exe antes de forcar o reparo de drivers.", "WelreTec ErgoPC13 - Protecao ao ErgoPC em Uso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                AppendLog("[AVISO] Reinstalacao forcada de driver bloqueada porque ErgoPC.exe esta aberto. Desmarque o driver ja instalado para instalar apenas o Agente WelreTec.");
                return;
            }

            if (InstallerEngine.PrecisaElevacao(opt, repAtual))
            {
                // A unique temporary file lets the elevated copy hand back its log, because that
                // copy's output cannot be read directly.
                string resLog = Path.Combine(Path.GetTempPath(), "minedor_ergopc_install_" + Guid.NewGuid().ToString("N") + ".log");
                StringBuilder args = new StringBuilder();
                // Every option is turned into a flag; text values are quoted and escaped, empty
                // COM ports are left out and booleans become flags that are present only when
                // true.
                args.Append("--elevated-apply");
                args.AppendFormat(" --install-dir \"{0}\"", EscaparArg(opt.InstallDir));
                args.AppendFormat(" --servidor \"{0}\"", EscaparArg(opt.ServidorUrl));
                args.AppendFormat(" --estacao \"{0}\"", EscaparArg(opt.EstacaoId));
                args.AppendFormat(" --ecg-modo \"{0}\"", EscaparArg(opt.EcgModo));
                if (!String.IsNullOrEmpty(opt.EcgCom)) args.AppendFormat(" --ecg-com \"{0}\"", EscaparArg(opt.EcgCom));
                args.AppendFormat(" --esteira-modelo \"{0}\"", EscaparArg(opt.EsteiraModelo));
                if (!String.IsNullOrEmpty(opt.EsteiraCom)) args.AppendFormat(" --esteira-com \"{0}\"", EscaparArg(opt.EsteiraCom));
                if (opt.InstallAgenteWelreTec) args.Append(" --install-agente");
                if (opt.InstallDriverUsbEcg) args.Append(" --install-usb-ecg");
                if (opt.InstallDriverCenturion300) args.Append(" --install-c300");
                if (opt.ConfigurarHosts) args.Append(" --config-hosts");
                if (opt.CriarAtalho) args.Append(" --create-shortcut");
                if (opt.ForceDriverUsbEcg) args.Append(" --force-usb-ecg");
                if (opt.ForceDriverCenturion300) args.Append(" --force-c300");
                args.AppendFormat(" --result-log \"{0}\"", EscaparArg(resLog));

                AppendLog("[*] Solicitando permissao de Administrador (UAC) para registrar driver/hosts no Windows...");
                try
                {
                    // UseShellExecute must be true for the runas verb, which shows the UAC prompt.
                    // The file name is this same executable, so it must understand
                    // --elevated-apply and the flags above.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = Assembly.GetExecutingAssembly().Location,
                        Arguments = args.ToString(),
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    Process p = Process.Start(psi);
                    // As with the install below, both buttons stay off until the re-audit ends, and
                    // the wait runs on a worker so the window keeps drawing the log.
                    _btnReauditar.Enabled = false;
                    _btnInstalar.Enabled = false;
                    ThreadPool.QueueUserWorkItem(state => {
                        int rc = 1;
                        try
                        {
                            using (p)
                            {
                                // The worker waits for the elevated copy to exit before reading
                                // its log, which is then deleted; a failed delete is ignored.
                                p.WaitForExit();
                                if (File.Exists(resLog))
                                {
                                    AppendLog(File.ReadAllText(resLog, Encoding.UTF8));
                                    try { File.Delete(resLog); } catch { }
                                }
                                rc = p.ExitCode;
                            }
                        }
                        catch (Exception ex)
                        {
                            AppendLog("[AVISO] Elevacao UAC cancelada ou falhou: " + ex.Message);
                        }
                        if (this.IsDisposed) return;
                        // The station is re-audited whatever the exit code; success is only
                        // announced for exit code 0.
                        try
                        {
                            this.BeginInvoke(new Action(() => {
                                CarregarAuditoriaAsync();
                                if (rc == 0)
                                {
                                    MessageBox.Show("Instalacao concluida com sucesso!", "WelreTec ErgoPC13", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }));
                        }
                        catch { }
                    });
                }
                catch (Exception ex)
                {
                    // A cancelled UAC prompt makes Process.Start throw, which lands here and is
                    // only logged.
                    AppendLog("[AVISO] Elevacao UAC cancelada ou falhou: " + ex.Message);
                }
                return;
            }

            // Re-audit stays off too: its end would enable Instalar in the middle of this install.
            _btnReauditar.Enabled = false;
            _btnInstalar.Enabled = false;
            // Runs without elevation on a worker thread. rc starts at 1, so an exception counts as
            // failure and the success message never appears.
            ThreadPool.QueueUserWorkItem(state => {
                int rc = 1;
                try
                {
                    // AppendLog is passed as the progress callback; it posts to the UI thread by
                    // itself.
                    rc = InstallerEngine.ExecutarInstalacao(opt, AppendLog);
                }
                catch (Exception ex)
                {
                    AppendLog("[ERRO] " + ex.Message);
                }
                if (this.IsDisposed) return;
                // The button is re-enabled and a re-audit started on the UI thread, which
                // refreshes the rows and checkboxes after the install.
                try
                {
                    this.BeginInvoke(new Action(() => {
                        _btnInstalar.Enabled = true;
                        CarregarAuditoriaAsync();
                        if (rc == 0)
                        {
                            MessageBox.Show("Instalacao concluida com sucesso!\nPasta: " + opt.InstallDir, "WelreTec ErgoPC13", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Uses the folder currently typed in the form, not the audit path, and starts the bridge
        /// there with that folder as working directory; if the executable is missing it returns
        /// without a message.
        /// </summary>
        private void AbrirAgenteInstalado()
        {
            string dir = String.IsNullOrEmpty(_txtInstallDir.Text.Trim()) ? ErgoPCConstants.DefaultInstallDir : _txtInstallDir.Text.Trim();
            string exePath = Path.Combine(dir, "WelreTecErgoPCBridge.exe");
            if (!File.Exists(exePath)) return;
            Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = dir });
        }
    }
}
