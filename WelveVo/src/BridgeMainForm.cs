/*
 * Hosts the station's single window. It builds the controls, loads and saves the station settings
 * file, and runs at most one background job at a time: the local ECG test, the LAN bridge or the
 * timed loopback. Every worker and thread-pool callback reaches the UI only through BeginInvoke,
 * by way of AppendLog, AtualizarBotoesRodando or posted delegates. The shared flag _rodando,
 * written only on the UI thread, blocks a second run or an update while one is active. The
 * constructor clears leftover update files, builds the layout, loads settings and starts an audit;
 * the audit's result fills the status cards, refreshes the COM lists, may prefill defaults, and
 * drives the one-time startup update check and the optional bridge autostart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Minedor.WelreTec.ErgoPC13
{
    internal class BridgeMainForm : Form
    {
        /// <summary>
        /// Folder the running executable lives in; the settings file and the first ConfigWin.exe
        /// lookup are resolved against it.
        /// </summary>
        private readonly string _baseDir;
        private readonly string _configPath;

        /// <summary>
        /// One stop signal shared by every kind of run. Each run resets it before its worker
        /// starts; the bridge toggle sets it to stop a running bridge, and FormClosing sets it on
        /// shutdown.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Thread of the current run, kept so FormClosing can wait for it to finish.
        /// </summary>
        private Thread _workerThread;
        /// <summary>
        /// True while a run is active. Only AtualizarBotoesRodando writes it, on the UI thread, but
        /// thread-pool callbacks also read it, hence volatile.
        /// </summary>
        private volatile bool _rodando;
        /// <summary>
        /// Last treadmill status text published by the engine. It is read on the UI thread when the
        /// stats line is built, and shows -- until the engine reports something.
        /// </summary>
        private volatile string _ultimoEstadoEsteira = "--";

        // Cards de Status
        private Label _lblCardDriver;
        /// <summary>
        /// Value labels returned by CriarStatusCard; ExecutarAuditoriaAsync rewrites their text and
        /// colour after every audit.
        /// </summary>
        private Label _lblCardUsb;
        private Label _lblCardErgoPC;
        private Label _lblCardServidor;

        // Configs
        private TextBox _txtServidor;
        private TextBox _txtEstacao;
        private ComboBox _cmbEcgModo;
        private ComboBox _cmbEcgCom;
        private ComboBox _cmbEsteira;
        private ComboBox _cmbEsteiraCom;
        private CheckBox _chkCalibrar;
        private CheckBox _chkAutoUpdate;
        /// <summary>
        /// True once a settings file existed at load time or has since been saved. While it is
        /// false, the audit may prefill ECG mode, treadmill model and ports from what it detected.
        /// </summary>
        private bool _hasConfigSalva;
        /// <summary>
        /// Launcher flags: whether to start the bridge without a click, the version this build
        /// replaced (empty when not just updated), and whether to skip the startup update check.
        /// </summary>
        private readonly bool _autostartBridge;
        private readonly string _updatedFromVersion;
        private readonly bool _skipStartupAutoUpdate;
        /// <summary>
        /// One-shot guards. The startup update check and the bridge autostart each run at most once
        /// per window, even though the audit runs again after every run.
        /// </summary>
        private bool _startupAutoUpdateChecked;
        private bool _autostartExecutado;

        // Stats e Logs
        private Label _lblStats;
        private Button _btnAuditar;
        private Button _btnTestarEcg;
        private Button _btnPonte;
        private Button _btnSimular;
        private Button _btnEmergenciaEsteira;
        private Button _btnAutoUpdate;
        private Button _btnConfigWin;
        private Button _btnCopiarLog;
        private TextBox _txtLog;
        /// <summary>
        /// Treadmill controller of the current bridge run, published by an engine callback from the
        /// worker thread. Readers copy it into a local first because the worker may replace it at
        /// any moment.
        /// </summary>
        private volatile EsteiraLocalController _esteiraAtiva;

        /// <summary>
        /// Plain start: no autostart, no just-updated message, and the startup update check is
        /// allowed.
        /// </summary>
        public BridgeMainForm()
            : this(false, "", false)
        {
        }

        /// <summary>
        /// The order of steps matters. The controls must exist before CarregarConfiguracoes fills
        /// them, and the audit comes last so its prefill sees _hasConfigSalva and the loaded
        /// values.
        /// </summary>
        public BridgeMainForm(bool autostartBridge, string updatedFromVersion, bool skipStartupAutoUpdate)
        {
            _baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _configPath = Path.Combine(_baseDir, "estacao_config.json");
            _autostartBridge = autostartBridge;
            _updatedFromVersion = updatedFromVersion ?? "";
            _skipStartupAutoUpdate = skipStartupAutoUpdate;
            // Removes files a previous self-update left beside the executable before anything else
            // runs.
            BridgeAutoUpdater.CleanupLeftoverUpdateFiles(_baseDir);

            InitializeLayout();
            CarregarConfiguracoes();
            if (!string.IsNullOrEmpty(_updatedFromVersion))
            {
                // Logged only when the launcher passed the version this build replaced, paired
                // with this build's own version string.
                AppendLog("[AUTO-UPDATE CONCLUIDO] Agente atualizado automaticamente de v" + _updatedFromVersion + " para v" + ErgoPCConstants.VersaoPacote + "!");
            }
            ExecutarAuditoriaAsync();
        }

        /// <summary>
        /// Builds every control at fixed pixel positions. Cards, settings panel, buttons and stats
        /// line stretch sideways through their anchors; only the log box also grows vertically with
        /// the window.
        /// </summary>
        private void InitializeLayout()
        {
            this.Text = "WelreTec ErgoPC13 — Agente Ponte LAN (Serial 300Hz + USB 600Hz) v1.0.134";
            this.Size = new Size(940, 725);
            this.MinimumSize = new Size(850, 620);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.FromArgb(241, 245, 249);
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Topo Header
            Panel pnlHeader = new Panel();
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 62;
            pnlHeader.BackColor = Color.FromArgb(30, 41, 59);
            pnlHeader.Padding = new Padding(16, 10, 16, 10);

            Label lblTitulo = new Label();
            lblTitulo.Text = "CLINICA MINEDOR • AGENTE DE ERGOMETRIA SERIAL & USB (ZERO PYTHON)";
            lblTitulo.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lblTitulo.ForeColor = Color.FromArgb(56, 189, 248);
            lblTitulo.AutoSize = true;
            lblTitulo.Location = new Point(16, 10);

            Label lblSub = new Label();
            lblSub.Text = "Suporta ECG Serial RS-232/USB-Serial (57.600 bps, 300 Hz) e USBXpress (600 Hz) -> WelreTec LAN | Portas COM separadas (ECG + Esteira)";
            lblSub.Font = new Font("Segoe UI", 8.5f);
            lblSub.ForeColor = Color.FromArgb(148, 163, 184);
            lblSub.AutoSize = true;
            lblSub.Location = new Point(18, 35);

            pnlHeader.Controls.Add(lblTitulo);
            pnlHeader.Controls.Add(lblSub);

            // Cards de Status
            TableLayoutPanel tlpCards = new TableLayoutPanel();
            tlpCards.Location = new Point(16, 74);
            tlpCards.Size = new Size(892, 74);
            tlpCards.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tlpCards.ColumnCount = 4;
            tlpCards.RowCount = 1;
            // Four equal 25% columns, one per status card.
            for (int i = 0; i < 4; i++)
            {
                tlpCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            }

            // Each card's title stays fixed; only the returned value label is kept and later
            // rewritten by the audit.
            _lblCardDriver = CriarStatusCard(tlpCards, 0, "DRIVER & CONFIG LEGADO", "Verificando...");
            _lblCardUsb = CriarStatusCard(tlpCards, 1, "ECG / ERGOMETRO ATIVO", "Verificando...");
            _lblCardErgoPC = CriarStatusCard(tlpCards, 2, "ErgoPC / ErgoControl", "Verificando...");
            _lblCardServidor = CriarStatusCard(tlpCards, 3, "SERVIDOR WELRETEC", "Verificando...");

            // Configurações
            Panel pnlConfig = new Panel();
            pnlConfig.Location = new Point(16, 158);
            pnlConfig.Size = new Size(892, 134);
            pnlConfig.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            pnlConfig.BackColor = Color.FromArgb(30, 41, 59);

            AddFieldLabel(pnlConfig, "Servidor WelreTec:", 14, 10);
            _txtServidor = new TextBox(); _txtServidor.Location = new Point(14, 30); _txtServidor.Size = new Size(255, 26); _txtServidor.BackColor = Color.FromArgb(15, 23, 42); _txtServidor.ForeColor = Color.White;
            pnlConfig.Controls.Add(_txtServidor);

            AddFieldLabel(pnlConfig, "Sala / Estacao:", 282, 10);
            _txtEstacao = new TextBox(); _txtEstacao.Location = new Point(282, 30); _txtEstacao.Size = new Size(165, 26); _txtEstacao.BackColor = Color.FromArgb(15, 23, 42); _txtEstacao.ForeColor = Color.White;
            pnlConfig.Controls.Add(_txtEstacao);

            AddFieldLabel(pnlConfig, "Modo ECG Digital:", 460, 10);
            // The mode list comes from ErgoPCConstants, and index 0 stays selected until saved
            // settings or the audit change it.
            _cmbEcgModo = new ComboBox(); _cmbEcgModo.Location = new Point(460, 30); _cmbEcgModo.Size = new Size(145, 26); _cmbEcgModo.DropDownStyle = ComboBoxStyle.DropDownList; _cmbEcgModo.Items.AddRange(ErgoPCConstants.ModosEcg); _cmbEcgModo.SelectedIndex = 0; _cmbEcgModo.BackColor = Color.FromArgb(15, 23, 42); _cmbEcgModo.ForeColor = Color.White;
            // Changing the mode re-evaluates whether the ECG COM box may be edited.
            _cmbEcgModo.SelectedIndexChanged += delegate { AtualizarEstadoCampoComEcg(); };
            pnlConfig.Controls.Add(_cmbEcgModo);

            AddFieldLabel(pnlConfig, "Porta COM do ECG:", 618, 10);
            // DropDown rather than DropDownList, so a port can be typed even when the audit did
            // not list it.
            _cmbEcgCom = new ComboBox(); _cmbEcgCom.Location = new Point(618, 30); _cmbEcgCom.Size = new Size(155, 26); _cmbEcgCom.DropDownStyle = ComboBoxStyle.DropDown; _cmbEcgCom.BackColor = Color.FromArgb(15, 23, 42); _cmbEcgCom.ForeColor = Color.White;
            pnlConfig.Controls.Add(_cmbEcgCom);

            Button btnSalvarConfig = new Button();
            btnSalvarConfig.Text = "Salvar Config";
            btnSalvarConfig.Location = new Point(786, 29);
            btnSalvarConfig.Size = new Size(92, 28);
            btnSalvarConfig.FlatStyle = FlatStyle.Flat;
            btnSalvarConfig.BackColor = Color.FromArgb(51, 65, 85);
            btnSalvarConfig.ForeColor = Color.White;
            // Saves every field at once, then echoes the chosen modes and ports to the log.
            btnSalvarConfig.Click += delegate { SalvarConfiguracoes(); AppendLog("[OK] Configuracao salva em estacao_config.json (ECG=" + _cmbEcgModo.Text + " / " + _cmbEcgCom.Text + " | Esteira=" + _cmbEsteira.Text + " / " + _cmbEsteiraCom.Text + ")."); };
            pnlConfig.Controls.Add(btnSalvarConfig);

            AddFieldLabel(pnlConfig, "Modelo do Ergometro (Esteira/Ciclomaca):", 14, 68);
            _cmbEsteira = new ComboBox(); _cmbEsteira.Location = new Point(14, 88); _cmbEsteira.Size = new Size(205, 26); _cmbEsteira.DropDownStyle = ComboBoxStyle.DropDownList; _cmbEsteira.Items.AddRange(ErgoPCConstants.ModelosEsteira); _cmbEsteira.SelectedIndex = 0; _cmbEsteira.BackColor = Color.FromArgb(15, 23, 42); _cmbEsteira.ForeColor = Color.White;
            pnlConfig.Controls.Add(_cmbEsteira);

            AddFieldLabel(pnlConfig, "COM Ergometro:", 232, 68);
            _cmbEsteiraCom = new ComboBox(); _cmbEsteiraCom.Location = new Point(232, 88); _cmbEsteiraCom.Size = new Size(135, 26); _cmbEsteiraCom.DropDownStyle = ComboBoxStyle.DropDown; _cmbEsteiraCom.BackColor = Color.FromArgb(15, 23, 42); _cmbEsteiraCom.ForeColor = Color.White;
            pnlConfig.Controls.Add(_cmbEsteiraCom);

            _chkCalibrar = new CheckBox();
            _chkCalibrar.Text = "Auto-Calibrar 1 mV (WinEPC.ini se novo)";
            _chkCalibrar.Location = new Point(380, 91);
            _chkCalibrar.AutoSize = true;
            _chkCalibrar.Checked = true;
            _chkCalibrar.ForeColor = Color.FromArgb(203, 213, 225);
            pnlConfig.Controls.Add(_chkCalibrar);

            _chkAutoUpdate = new CheckBox();
            _chkAutoUpdate.Text = "Auto-Update LAN (Servidor 198)";
            _chkAutoUpdate.Location = new Point(662, 91);
            _chkAutoUpdate.AutoSize = true;
            _chkAutoUpdate.Checked = true;
            _chkAutoUpdate.ForeColor = Color.FromArgb(125, 211, 252);
            pnlConfig.Controls.Add(_chkAutoUpdate);

            // Botões
            FlowLayoutPanel pnlBtn = new FlowLayoutPanel();
            pnlBtn.Location = new Point(16, 302);
            pnlBtn.Size = new Size(892, 46);
            pnlBtn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            // Each button hands off to a method that works on a pool or worker thread;
            // AtualizarBotoesRodando later enables or disables them as runs start and end.
            _btnAuditar = CriarBotao(pnlBtn, "Auditar", Color.FromArgb(51, 65, 85), 82); _btnAuditar.Click += delegate { ExecutarAuditoriaAsync(); };
            _btnTestarEcg = CriarBotao(pnlBtn, "Testar ECG", Color.FromArgb(3, 105, 161), 96); _btnTestarEcg.Click += delegate { IniciarLiveLocalAsync(); };
            _btnPonte = CriarBotao(pnlBtn, "Iniciar Ponte LAN -> WelreTec", Color.FromArgb(5, 150, 105), 174); _btnPonte.Click += delegate { AlternarPonteLan(); };
            _btnSimular = CriarBotao(pnlBtn, "Loopback (5s)", Color.FromArgb(124, 58, 237), 102); _btnSimular.Click += delegate { IniciarSimulacaoLanAsync(); };
            // Disabled at start; AtualizarBotoesRodando enables it only while a bridge run is
            // active.
            _btnEmergenciaEsteira = CriarBotao(pnlBtn, "PARADA EMERGENCIA", Color.FromArgb(185, 28, 28), 136); _btnEmergenciaEsteira.Enabled = false; _btnEmergenciaEsteira.Click += delegate
            {
                // Reads the volatile field once so the null check and the calls use the same
                // controller even if the worker replaces it meanwhile.
                EsteiraLocalController estCtrl = _esteiraAtiva;
                if (estCtrl != null)
                {
                    estCtrl.AcionarEmergencia("Botao de emergencia acionado na estacao local");
                    AppendLog("[EMERGENCIA LOCAL] Parada imediata enviada para a esteira (TX=" + estCtrl.UltimoTxHex + ")");
                }
            };
            _btnAutoUpdate = CriarBotao(pnlBtn, "Atualizar LAN", Color.FromArgb(14, 116, 144), 102); _btnAutoUpdate.Click += delegate { VerificarOuAplicarAutoUpdateManualAsync(); };
            _btnConfigWin = CriarBotao(pnlBtn, "ConfigWin", Color.FromArgb(71, 85, 105), 76); _btnConfigWin.Click += delegate { AbrirConfigWin(); };
            // Clipboard errors are swallowed, so a clipboard held by another program leaves the
            // button with no effect.
            _btnCopiarLog = CriarBotao(pnlBtn, "Copiar", Color.FromArgb(71, 85, 105), 58); _btnCopiarLog.Click += delegate { try { Clipboard.SetText(_txtLog.Text); } catch { } };

            _lblStats = new Label();
            _lblStats.Location = new Point(16, 352);
            _lblStats.Size = new Size(892, 28);
            _lblStats.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lblStats.BackColor = Color.FromArgb(30, 41, 59);
            _lblStats.ForeColor = Color.FromArgb(167, 243, 208);
            _lblStats.TextAlign = ContentAlignment.MiddleLeft;
            _lblStats.Padding = new Padding(10, 0, 10, 0);
            _lblStats.Font = new Font("Consolas", 9.5f, FontStyle.Bold);
            _lblStats.Text = "Telemetria LAN: Aguardando inicio | Lotes=0 | Quadros=0 | FC=-- bpm | SQI=--%";

            _txtLog = new TextBox();
            _txtLog.Location = new Point(16, 388);
            _txtLog.Size = new Size(892, 284);
            _txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _txtLog.Multiline = true;
            _txtLog.ReadOnly = true;
            _txtLog.ScrollBars = ScrollBars.Vertical;
            _txtLog.BackColor = Color.FromArgb(2, 6, 23);
            _txtLog.ForeColor = Color.FromArgb(226, 232, 240);
            _txtLog.Font = new Font("Consolas", 9f);

            // The header is the only docked control; the others keep their absolute positions
            // below it.
            this.Controls.Add(pnlHeader);
            this.Controls.Add(tlpCards);
            this.Controls.Add(pnlConfig);
            this.Controls.Add(pnlBtn);
            this.Controls.Add(_lblStats);
            this.Controls.Add(_txtLog);

            // Shutdown order: signal the worker, then send the treadmill an emergency stop and
            // close it, and finally wait for the worker thread. Being a background thread, a
            // worker still alive after the wait does not keep the process running.
            FormClosing += delegate
            {
                _stopEvent.Set();
                EsteiraLocalController est = _esteiraAtiva;
                if (est != null)
                {
                    try
                    {
                        // Any error is ignored so a failing port cannot prevent the window from
                        // closing.
                        est.AcionarEmergencia("Fechamento da janela");
                        est.Close(true);
                    }
                    catch { }
                }

                Thread wt = _workerThread;
                if (wt != null && wt.IsAlive)
                {
                    // Waits at most 2000 ms. The worker's UI updates go through BeginInvoke, which
                    // only queues and returns, so they do not block this wait.
                    wt.Join(2000);
                }
            };
        }

        /// <summary>
        /// Adds a card panel in the given column of the single row, with a small title and a larger
        /// value label, and returns the value label for later updates.
        /// </summary>
        private static Label CriarStatusCard(TableLayoutPanel parent, int col, string title, string initial)
        {
            Panel pnl = new Panel();
            pnl.Dock = DockStyle.Fill;
            pnl.Margin = new Padding(4);
            pnl.BackColor = Color.FromArgb(30, 41, 59);

            Label lblTitle = new Label();
            lblTitle.Text = title;
            lblTitle.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(148, 163, 184);
            lblTitle.Location = new Point(10, 8);
            lblTitle.AutoSize = true;

            Label lblValue = new Label();
            lblValue.Text = initial;
            lblValue.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblValue.ForeColor = Color.White;
            lblValue.Location = new Point(10, 28);
            lblValue.Size = new Size(195, 34);

            pnl.Controls.Add(lblTitle);
            pnl.Controls.Add(lblValue);
            parent.Controls.Add(pnl, col, 0);
            return lblValue;
        }

        /// <summary>
        /// Places a bold caption at the given coordinates inside the panel, above the input it
        /// names.
        /// </summary>
        private static void AddFieldLabel(Panel parent, string text, int x, int y)
        {
            Label lbl = new Label();
            lbl.Text = text;
            lbl.Location = new Point(x, y);
            lbl.AutoSize = true;
            lbl.ForeColor = Color.FromArgb(203, 213, 225);
            lbl.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            parent.Controls.Add(lbl);
        }

        /// <summary>
        /// Makes a flat, borderless button of width w and height 36; the flow panel places it after
        /// the previous button.
        /// </summary>
        private static Button CriarBotao(FlowLayoutPanel parent, string text, Color bg, int w)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Size = new Size(w, 36);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = bg;
            btn.ForeColor = Color.White;
            btn.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;
            parent.Controls.Add(btn);
            return btn;
        }

        /// <summary>
        /// Normalizes the selected mode and enables the ECG COM box only when the normalized name
        /// starts with SERIAL, ignoring case. With no selection the mode is taken as SERIAL_AUTO.
        /// </summary>
        private void AtualizarEstadoCampoComEcg()
        {
            string ecgModoNorm = ErgoPCConstants.NormalizeEcgModo(Convert.ToString(_cmbEcgModo.SelectedItem ?? ErgoPCConstants.DefaultEcgModo));
            bool isSerial = ecgModoNorm.StartsWith("SERIAL", StringComparison.OrdinalIgnoreCase);
            _cmbEcgCom.Enabled = isSerial;
        }

        /// <summary>
        /// Fills the controls from the settings file. LoadOrDefault supplies the values when the
        /// file is missing, and _hasConfigSalva records whether the file existed before loading.
        /// </summary>
        private void CarregarConfiguracoes()
        {
            _hasConfigSalva = File.Exists(_configPath);
            EstacaoLocalConfig cfg = EstacaoLocalConfig.LoadOrDefault(_configPath);
            _txtServidor.Text = cfg.ServidorUrl;
            _txtEstacao.Text = cfg.EstacaoId;

            // Saved names are normalized before lookup; a name that is not in the list falls back
            // to index 0 instead of leaving the box without a selection.
            int idxEcg = _cmbEcgModo.Items.IndexOf(ErgoPCConstants.NormalizeEcgModo(cfg.EcgModo));
            _cmbEcgModo.SelectedIndex = idxEcg >= 0 ? idxEcg : 0;
            _cmbEcgCom.Text = cfg.EcgPortaCom ?? "";

            int idxEst = _cmbEsteira.Items.IndexOf(ErgoPCConstants.NormalizeEsteiraModelo(cfg.EsteiraModelo));
            _cmbEsteira.SelectedIndex = idxEst >= 0 ? idxEst : 0;
            _cmbEsteiraCom.Text = cfg.EsteiraPortaCom ?? "";

            _chkCalibrar.Checked = cfg.AutoCalibrar1mV;
            _chkAutoUpdate.Checked = cfg.AutoUpdateLan;
            // Reapplies the COM box state for the mode just loaded.
            AtualizarEstadoCampoComEcg();
        }

        /// <summary>
        /// Snapshot of the screen for one run. It trims the server URL, uses SALA_ERGO_01 when the
        /// station id is blank, and passes both ports through NormalizePortaCom. The calibration
        /// tick is stored inverted as SemCalibracao. The snapshot is built on the UI thread so the
        /// worker never reads controls.
        /// </summary>
        private BridgeRunOptions LerOpcoesDaTela()
        {
            return new BridgeRunOptions
            {
                ServidorUrl = _txtServidor.Text.Trim(),
                EstacaoId = string.IsNullOrEmpty(_txtEstacao.Text.Trim()) ? ErgoPCConstants.DefaultEstacaoId : _txtEstacao.Text.Trim(),
                EcgModo = Convert.ToString(_cmbEcgModo.SelectedItem ?? ErgoPCConstants.DefaultEcgModo),
                EcgCom = ErgoPCConstants.NormalizePortaCom(_cmbEcgCom.Text),
                EsteiraModelo = Convert.ToString(_cmbEsteira.SelectedItem ?? ErgoPCConstants.DefaultEsteiraModelo),
                EsteiraCom = ErgoPCConstants.NormalizePortaCom(_cmbEsteiraCom.Text),
                SemCalibracao = !_chkCalibrar.Checked,
                AutoUpdateLan = _chkAutoUpdate.Checked
            };
        }

        /// <summary>
        /// Writes the same values LerOpcoesDaTela reads, so the saved file matches what a run uses.
        /// Setting _hasConfigSalva keeps later audits from overwriting the user's choices with
        /// detected ones.
        /// </summary>
        private void SalvarConfiguracoes()
        {
            EstacaoLocalConfig cfg = new EstacaoLocalConfig
            {
                ServidorUrl = _txtServidor.Text.Trim(),
                EstacaoId = string.IsNullOrEmpty(_txtEstacao.Text.Trim()) ? ErgoPCConstants.DefaultEstacaoId : _txtEstacao.Text.Trim(),
                EcgModo = Convert.ToString(_cmbEcgModo.SelectedItem ?? ErgoPCConstants.DefaultEcgModo),
                EcgPortaCom = ErgoPCConstants.NormalizePortaCom(_cmbEcgCom.Text),
                EsteiraModelo = Convert.ToString(_cmbEsteira.SelectedItem ?? ErgoPCConstants.DefaultEsteiraModelo),
                EsteiraPortaCom = ErgoPCConstants.NormalizePortaCom(_cmbEsteiraCom.Text),
                AutoCalibrar1mV = _chkCalibrar.Checked,
                AutoUpdateLan = _chkAutoUpdate.Checked
            };
            cfg.Save(_configPath);
            _hasConfigSalva = true;
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it reposts itself with BeginInvoke and
        /// returns at once, dropping any failure to post. Each line gets a local time prefix, for
        /// example [09:15:02] followed by the message.
        /// </summary>
        private void AppendLog(string msg)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action<string>(AppendLog), msg); } catch { }
                return;
            }
            string line = string.Format("[{0:HH:mm:ss}] {1}", DateTime.Now, msg);
            _txtLog.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// The one place that switches the UI between idle and running, marshalled to the UI thread
        /// like AppendLog. Example: (true, true) for a bridge makes the bridge button red, relabels
        /// it as a stop button, keeps it enabled and enables the emergency stop; (true, false) for
        /// the local test disables the bridge button as well.
        /// </summary>
        private void AtualizarBotoesRodando(bool emExecucao, bool ehPonte)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action<bool, bool>(AtualizarBotoesRodando), emExecucao, ehPonte); } catch { }
                return;
            }

            // Set here so _rodando only ever changes on the UI thread, in step with the buttons.
            _rodando = emExecucao;
            _btnAuditar.Enabled = !emExecucao;
            _btnTestarEcg.Enabled = !emExecucao;
            _btnSimular.Enabled = !emExecucao;
            _btnPonte.Text = (emExecucao && ehPonte) ? "Parar e Liberar ECG" : "Iniciar Ponte LAN -> WelreTec";
            _btnPonte.BackColor = (emExecucao && ehPonte) ? Color.FromArgb(220, 38, 38) : Color.FromArgb(5, 150, 105);
            _btnPonte.Enabled = !emExecucao || ehPonte;
            _btnEmergenciaEsteira.Enabled = emExecucao && ehPonte;
            if (_btnAutoUpdate != null)
            {
                _btnAutoUpdate.Enabled = !emExecucao;
            }
        }

        /// <summary>
        /// Builds the relaunch arguments: always --updated-from with this build's quoted version,
        /// prefixed by --autostart-bridge when the new instance should start the bridge on its own.
        /// </summary>
        private string MontarArgsRelancamentoGui(bool autostartBridge)
        {
            string baseArgs = "--updated-from " + BridgeAutoUpdater.QuoteCliArg(ErgoPCConstants.VersaoPacote);
            if (!autostartBridge)
            {
                return baseArgs;
            }
            return "--autostart-bridge " + baseArgs;
        }

        /// <summary>
        /// Manual update. While a run is active it is refused, with a specific message if the
        /// treadmill reports it is moving. Otherwise it saves the settings, disables the button,
        /// and on a pool thread queries the server, downloads and stages the new executable, then
        /// swaps it in or hands off to a helper. On success it closes the window.
        /// </summary>
        private void VerificarOuAplicarAutoUpdateManualAsync()
        {
            if (_rodando)
            {
                EsteiraLocalController est = _esteiraAtiva;
                if (est != null && est.EmMarcha)
                {
                    AppendLog("[AUTO-UPDATE BLOQUEADO] Esteira em marcha no momento. Pare a esteira antes de atualizar.");
                    return;
                }
                AppendLog("[AUTO-UPDATE] Pare a ponte LAN antes de acionar a atualizacao manual ou use o comando remoto do Cockpit.");
                return;
            }

            // Saved first so the relaunched instance starts with the values now on screen.
            SalvarConfiguracoes();
            // Read here on the UI thread; the pool thread must not touch the text box.
            string srv = _txtServidor.Text.Trim();
            _btnAutoUpdate.Enabled = false;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    BridgeAutoUpdateInfo info;
                    string err;
                    // Each step reports its error through an out string; the first failure logs
                    // the error and ends the attempt.
                    if (!BridgeAutoUpdater.ConsultarServidor(srv, "", "", out info, out err))
                    {
                        AppendLog("[AUTO-UPDATE] Falha ao consultar servidor: " + err);
                        return;
                    }

                    AppendLog(string.Format("[AUTO-UPDATE] Local=v{0} | Servidor=v{1} | Disponivel={2}",
                        info.VersaoLocal,
                        string.IsNullOrEmpty(info.VersaoServidor) ? "--" : info.VersaoServidor,
                        info.AtualizacaoDisponivel ? "SIM" : "NAO"));

                    if (!info.AtualizacaoDisponivel)
                    {
                        AppendLog("[AUTO-UPDATE] Esta estacao ja esta na versao mais recente disponivel no SERVIDOR 198.");
                        return;
                    }

                    // Path of the running executable, which the staged file is meant to replace.
                    string currentExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    string staging;
                    string prepErr;
                    if (!BridgeAutoUpdater.BaixarEPrepararStaging(srv, info, currentExe, "", "", AppendLog, out staging, out prepErr))
                    {
                        AppendLog("[AUTO-UPDATE ERRO] " + prepErr);
                        return;
                    }

                    bool needsRestart;
                    string aplicErr;
                    // false: after a manual update the relaunched window does not start the bridge
                    // by itself.
                    if (!BridgeAutoUpdater.AplicarTrocaAtomicaOuDispararHelper(currentExe, staging, MontarArgsRelancamentoGui(false), true, AppendLog, out needsRestart, out aplicErr))
                    {
                        AppendLog("[AUTO-UPDATE ERRO] Falha ao substituir executavel: " + aplicErr);
                        return;
                    }

                    // Close is posted to the UI thread, where the FormClosing handler runs the
                    // normal shutdown.
                    if (!this.IsDisposed)
                    {
                        try
                        {
                            this.BeginInvoke(new Action(delegate
                            {
                                Close();
                            }));
                        }
                        catch { }
                    }
                }
                finally
                {
                    // Runs on every exit path, including after success. The button comes back only
                    // if no run started meanwhile; _rodando is read here off the UI thread.
                    if (!this.IsDisposed && !_rodando)
                    {
                        try
                        {
                            this.BeginInvoke(new Action(delegate
                            {
                                if (_btnAutoUpdate != null) _btnAutoUpdate.Enabled = true;
                            }));
                        }
                        catch { }
                    }
                }
            });
        }

        /// <summary>
        /// Audits the station on a pool thread, then applies the report on the UI thread: status
        /// cards, COM lists, first-run prefill, the summary log, and last the one-time startup
        /// update and autostart. The server URL is read before queuing because controls are
        /// UI-only; a call from a worker (the end of a run) reposts itself like AppendLog.
        /// </summary>
        private void ExecutarAuditoriaAsync()
        {
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action(ExecutarAuditoriaAsync)); } catch { }
                return;
            }
            string srv = _txtServidor.Text.Trim();
            ThreadPool.QueueUserWorkItem(delegate
            {
                ErgoPCAuditReport rep = ErgoPCEnvironmentAuditor.Auditar(_baseDir, srv);
                // Stops if the window was closed while the audit ran, since the result has nowhere
                // to go; so does a handle destroyed meanwhile, or not yet created at startup,
                // where BeginInvoke throws.
                if (this.IsDisposed) return;

                Action aplicar = delegate
                {
                    string drvTxt;
                    // Driver card priority: a found WinEpcIni section whose suggested mode is not
                    // USB_DIRETO comes first, then the registry section, then the USB driver
                    // state. Example: a found ini with an empty port shows COM? in its place.
                    if (rep.WinEpcIni != null && rep.WinEpcIni.Encontrado && rep.WinEpcIni.EcgModoSugerido != "USB_DIRETO")
                    {
                        drvTxt = string.Format("Serial WinEPC ({0})", string.IsNullOrEmpty(rep.WinEpcIni.EcgPortaCom) ? "COM?" : rep.WinEpcIni.EcgPortaCom);
                    }
                    else if (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado)
                    {
                        drvTxt = string.Format("ErgoControl ({0})", string.IsNullOrEmpty(rep.ErgoControlRegistry.PortaCom) ? rep.ErgoControlRegistry.EsteiraModeloSugerido : rep.ErgoControlRegistry.PortaCom);
                    }
                    else
                    {
                        drvTxt = rep.DriverUsbEcgJaInstalado ? "SiUSBXp OK (" + (rep.DriverUsbEcgOemInfs.Count > 0 ? rep.DriverUsbEcgOemInfs[0] : "PID 0004") + ")" : "USB Ausente (OK p/ Serial)";
                    }
                    _lblCardDriver.Text = drvTxt;
                    // Green when any of the three sources was found, amber otherwise.
                    _lblCardDriver.ForeColor = (rep.DriverUsbEcgJaInstalado || (rep.WinEpcIni != null && rep.WinEpcIni.Encontrado) || (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado)) ? Color.FromArgb(52, 211, 153) : Color.FromArgb(251, 191, 36);

                    // The ECG card follows the mode now on screen, so it reflects unsaved changes.
                    string ecgModoTela = ErgoPCConstants.NormalizeEcgModo(Convert.ToString(_cmbEcgModo.SelectedItem ?? ErgoPCConstants.DefaultEcgModo));
                    // Checks run in this order: ergometer-only mode, a connected USB ECG device, a
                    // serial mode with a port typed, the count of free COM ports, and finally
                    // nothing found. Example: with COM3 and COM4 free, no USB device and no typed
                    // port, the card reads 2 porta(s) COM (COM3,COM4).
                    if (ecgModoTela == "SOMENTE_ERGOMETRO")
                    {
                        _lblCardUsb.Text = string.Format("Somente Ergometro ({0})", _cmbEsteiraCom.Text.Trim());
                        _lblCardUsb.ForeColor = Color.FromArgb(56, 189, 248);
                    }
                    else if (rep.DispositivosUsbEcgConectados.Count > 0)
                    {
                        _lblCardUsb.Text = string.Format("USB Direto ({0})", rep.DispositivosUsbEcgConectados[0].Serial);
                        _lblCardUsb.ForeColor = Color.FromArgb(52, 211, 153);
                    }
                    else if (ecgModoTela.StartsWith("SERIAL") && !string.IsNullOrEmpty(_cmbEcgCom.Text.Trim()))
                    {
                        _lblCardUsb.Text = string.Format("Serial {0} (57.600 bps)", _cmbEcgCom.Text.Trim());
                        _lblCardUsb.ForeColor = Color.FromArgb(56, 189, 248);
                    }
                    else if (rep.PortasComDisponiveis.Count > 0)
                    {
                        _lblCardUsb.Text = string.Format("{0} porta(s) COM ({1})", rep.PortasComDisponiveis.Count, string.Join(",", rep.PortasComDisponiveis.ToArray()));
                        _lblCardUsb.ForeColor = Color.FromArgb(251, 191, 36);
                    }
                    else
                    {
                        _lblCardUsb.Text = "Nenhum USB / COM";
                        _lblCardUsb.ForeColor = Color.FromArgb(251, 191, 36);
                    }

                    // The first running-process flag takes precedence over the second; either one
                    // is shown in red.
                    if (rep.ErgoPCEmExecucao)
                    {
                        _lblCardErgoPC.Text = "ErgoPC ABERTO (Feche!)";
                        _lblCardErgoPC.ForeColor = Color.FromArgb(248, 113, 113);
                    }
                    else if (rep.ErgoControlEmExecucao)
                    {
                        _lblCardErgoPC.Text = "ErgoControl ABERTO (Feche!)";
                        _lblCardErgoPC.ForeColor = Color.FromArgb(248, 113, 113);
                    }
                    else
                    {
                        _lblCardErgoPC.Text = (rep.ErgoPCJaInstalado || (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado)) ? "Fechados / Livres" : "Nao instalados";
                        _lblCardErgoPC.ForeColor = Color.FromArgb(52, 211, 153);
                    }

                    // Formatted with the invariant culture, so an RTT of 3.46 shows as 3.5 ms
                    // whatever the Windows decimal separator.
                    _lblCardServidor.Text = rep.ServidorWelreTecOnline ? string.Format(CultureInfo.InvariantCulture, "ONLINE ({0:0.0} ms)", rep.ServidorRttMs) : "OFFLINE / Sem resposta";
                    _lblCardServidor.ForeColor = rep.ServidorWelreTecOnline ? Color.FromArgb(52, 211, 153) : Color.FromArgb(248, 113, 113);

                    // Keeps the typed ports so rebuilding the lists does not lose them.
                    string prevEcg = _cmbEcgCom.Text.Trim();
                    string prevEsteira = _cmbEsteiraCom.Text.Trim();

                    // Both lists are rebuilt from the audit, each starting with an empty item so a
                    // port can be cleared by picking the blank entry.
                    _cmbEcgCom.Items.Clear();
                    _cmbEsteiraCom.Items.Clear();
                    _cmbEcgCom.Items.Add("");
                    _cmbEsteiraCom.Items.Add("");
                    for (int i = 0; i < rep.PortasComDisponiveis.Count; i++)
                    {
                        _cmbEcgCom.Items.Add(rep.PortasComDisponiveis[i]);
                        _cmbEsteiraCom.Items.Add(rep.PortasComDisponiveis[i]);
                    }

                    _cmbEcgCom.Text = prevEcg;
                    _cmbEsteiraCom.Text = prevEsteira;

                    // First-run prefill only; once a settings file exists, the user's choices are
                    // left untouched.
                    if (!_hasConfigSalva)
                    {
                        if (rep.WinEpcIni != null && rep.WinEpcIni.Encontrado)
                        {
                            // Suggested values apply only when they match a list item, and ports
                            // are filled only where the user had left them blank.
                            int iEcg = _cmbEcgModo.Items.IndexOf(rep.WinEpcIni.EcgModoSugerido);
                            if (iEcg >= 0) _cmbEcgModo.SelectedIndex = iEcg;
                            if (string.IsNullOrEmpty(prevEcg) && !string.IsNullOrEmpty(rep.WinEpcIni.EcgPortaCom)) _cmbEcgCom.Text = rep.WinEpcIni.EcgPortaCom;

                            int iEst = _cmbEsteira.Items.IndexOf(rep.WinEpcIni.EsteiraModeloSugerido);
                            if (iEst >= 0) _cmbEsteira.SelectedIndex = iEst;
                            if (string.IsNullOrEmpty(prevEsteira) && !string.IsNullOrEmpty(rep.WinEpcIni.EsteiraPortaCom)) _cmbEsteiraCom.Text = rep.WinEpcIni.EsteiraPortaCom;

                            // If the ini gave no treadmill port, the registry section may supply
                            // the model and the port. Its port is written directly because the box
                            // is known to be empty here.
                            if (string.IsNullOrEmpty(_cmbEsteiraCom.Text.Trim()) && rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado)
                            {
                                int iEstReg = _cmbEsteira.Items.IndexOf(rep.ErgoControlRegistry.EsteiraModeloSugerido);
                                if (iEstReg >= 0) _cmbEsteira.SelectedIndex = iEstReg;
                                if (!string.IsNullOrEmpty(rep.ErgoControlRegistry.PortaCom)) _cmbEsteiraCom.Text = rep.ErgoControlRegistry.PortaCom;
                            }
                            AtualizarEstadoCampoComEcg();
                        }
                        else if (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado)
                        {
                            // Registry found but no ini: with no USB ECG device connected, the
                            // mode switches to SOMENTE_ERGOMETRO if the list contains it.
                            if (rep.DispositivosUsbEcgConectados.Count == 0)
                            {
                                int iSomenteErgo = _cmbEcgModo.Items.IndexOf("SOMENTE_ERGOMETRO");
                                if (iSomenteErgo >= 0) _cmbEcgModo.SelectedIndex = iSomenteErgo;
                            }
                            int iEstReg = _cmbEsteira.Items.IndexOf(rep.ErgoControlRegistry.EsteiraModeloSugerido);
                            if (iEstReg >= 0) _cmbEsteira.SelectedIndex = iEstReg;
                            if (string.IsNullOrEmpty(prevEsteira) && !string.IsNullOrEmpty(rep.ErgoControlRegistry.PortaCom)) _cmbEsteiraCom.Text = rep.ErgoControlRegistry.PortaCom;
                            AtualizarEstadoCampoComEcg();
                        }
                    }

                    AppendLog(ErgoPCEnvironmentAuditor.FormatarTextoResumo(rep));

                    // Read-then-set on the UI thread makes the startup check one-shot; audits
                    // after later runs skip it.
                    bool shouldStartupAu = !_startupAutoUpdateChecked;
                    _startupAutoUpdateChecked = true;

                    // The boot check needs auto-update ticked, a start that did not come from an
                    // update, and no request from the launcher to skip it.
                    if (shouldStartupAu && _chkAutoUpdate.Checked && string.IsNullOrEmpty(_updatedFromVersion) && !_skipStartupAutoUpdate)
                    {
                        // With the server online and nothing running, the check moves to a pool
                        // thread and the method returns early; the autostart then happens at the
                        // end of that thread instead of further down.
                        if (rep.ServidorWelreTecOnline && !_rodando)
                        {
                            string srvUrlBoot = _txtServidor.Text.Trim();
                            ThreadPool.QueueUserWorkItem(delegate
                            {
                                BridgeAutoUpdateInfo infoBoot;
                                string errBoot;
                                if (BridgeAutoUpdater.ConsultarServidor(srvUrlBoot, "", "", out infoBoot, out errBoot))
                                {
                                    if (infoBoot.AtualizacaoDisponivel)
                                    {
                                        // Checked again because a run may have started on the UI
                                        // thread while the query was in flight. In that case the
                                        // update is abandoned, and this return also skips the
                                        // autostart below.
                                        if (_rodando)
                                        {
                                            return;
                                        }

                                        AppendLog(string.Format("[AUTO-UPDATE BOOT] Nova versao v{0} disponivel no SERVIDOR 198 (atual v{1}). Atualizando antes de abrir portas COM...",
                                            infoBoot.VersaoServidor, infoBoot.VersaoLocal));
                                        string currentExeBoot = System.Reflection.Assembly.GetExecutingAssembly().Location;
                                        string stagingBoot;
                                        string prepErrBoot;
                                        if (BridgeAutoUpdater.BaixarEPrepararStaging(srvUrlBoot, infoBoot, currentExeBoot, "", "", AppendLog, out stagingBoot, out prepErrBoot))
                                        {
                                            bool needsRestartBoot;
                                            string aplicErrBoot;
                                            // The relaunch carries the autostart flag this
                                            // instance received, so an autostarted station starts
                                            // its bridge again after updating.
                                            if (BridgeAutoUpdater.AplicarTrocaAtomicaOuDispararHelper(currentExeBoot, stagingBoot, MontarArgsRelancamentoGui(_autostartBridge), true, AppendLog, out needsRestartBoot, out aplicErrBoot))
                                            {
                                                if (!this.IsDisposed)
                                                {
                                                    try
                                                    {
                                                        this.BeginInvoke(new Action(delegate
                                                        {
                                                            Close();
                                                        }));
                                                    }
                                                    catch { }
                                                }
                                                // Skips the autostart because this window is closing
                                                // and the new instance takes over.
                                                return;
                                            }
                                            AppendLog("[AVISO AUTO-UPDATE] Nao foi possivel aplicar troca: " + aplicErrBoot);
                                        }
                                        else
                                        {
                                            AppendLog("[AVISO AUTO-UPDATE] Falha ao baixar/validar atualizacao: " + prepErrBoot);
                                        }
                                    }
                                }

                                // Reached when there was no update or it failed. The guard is set
                                // on this pool thread, and the bridge toggle is posted to the UI
                                // thread, where it fires only if nothing is running by then.
                                if (_autostartBridge && !_autostartExecutado && !this.IsDisposed)
                                {
                                    _autostartExecutado = true;
                                    try
                                    {
                                        this.BeginInvoke(new Action(delegate
                                        {
                                            if (!_rodando)
                                            {
                                                AlternarPonteLan();
                                            }
                                        }));
                                    }
                                    catch { }
                                }
                            });
                            return;
                        }
                    }

                    // Used when the boot check was disabled, already done or the server was
                    // offline; the autostart then happens right here on the UI thread, and as on
                    // the pool thread above only if nothing is running by then.
                    if (_autostartBridge && !_autostartExecutado)
                    {
                        _autostartExecutado = true;
                        if (!_rodando) AlternarPonteLan();
                    }
                };
                try { this.BeginInvoke(aplicar); } catch { }
            });
        }

        /// <summary>
        /// Runs the engine's local live test for 10 seconds on a dedicated background thread. It
        /// counts as a non-bridge run, so the bridge button is disabled meanwhile. The finally
        /// block restores the buttons and re-audits however the run ends.
        /// </summary>
        private void IniciarLiveLocalAsync()
        {
            // Guard against starting a second run while one is active.
            if (_rodando) return;
            BridgeRunOptions opt = LerOpcoesDaTela();
            opt.DuracaoSeg = 10.0;
            // Reset before the thread starts, otherwise a stop left set by an earlier run or
            // toggle would end this run at once.
            _stopEvent.Reset();
            AtualizarBotoesRodando(true, false);

            _workerThread = new Thread(delegate()
            {
                try
                {
                    BridgeRunnerEngine.ExecutarLiveLocal(opt, _stopEvent, AppendLog);
                }
                finally
                {
                    AtualizarBotoesRodando(false, false);
                    ExecutarAuditoriaAsync();
                }
            });
            _workerThread.IsBackground = true;
            _workerThread.Start();
        }

        /// <summary>
        /// Bridge toggle. While running, it only sets the stop event and lets the worker's finally
        /// block reset the UI. When idle, it saves the settings and starts a real, non-simulated
        /// bridge with DuracaoSeg set to 0.
        /// </summary>
        private void AlternarPonteLan()
        {
            if (_rodando)
            {
                AppendLog("[*] Solicitando parada e liberacao do cabo USB...");
                _stopEvent.Set();
            }
            else
            {
                SalvarConfiguracoes();
                BridgeRunOptions opt = LerOpcoesDaTela();
                opt.Simular = false;
                opt.DuracaoSeg = 0;
                IniciarThreadPonte(opt);
            }
        }

        /// <summary>
        /// Loopback: the same bridge path, but with Simular true and fixed inputs FcSim 118, StSim
        /// 1.5 and DuracaoSeg 5.
        /// </summary>
        private void IniciarSimulacaoLanAsync()
        {
            if (_rodando) return;
            SalvarConfiguracoes();
            BridgeRunOptions opt = LerOpcoesDaTela();
            opt.Simular = true;
            opt.FcSim = 118.0;
            opt.StSim = 1.5;
            opt.DuracaoSeg = 5.0;
            IniciarThreadPonte(opt);
        }

        /// <summary>
        /// Starts the bridge engine on a background thread, passing the stop event, the logger and
        /// three callbacks: stats to the label through BeginInvoke, the treadmill controller to
        /// _esteiraAtiva, and the treadmill status text to _ultimoEstadoEsteira.
        /// </summary>
        private void IniciarThreadPonte(BridgeRunOptions opt)
        {
            _stopEvent.Reset();
            AtualizarBotoesRodando(true, true);

            _workerThread = new Thread(delegate()
            {
                try
                {
                    BridgeRunnerEngine.ExecutarPonteLan(
                        opt,
                        _stopEvent,
                        AppendLog,
                        delegate(long lotes, long quadros, string fc, int sqi, string deriv, double rtt)
                        {
                            // Runs on the worker and only posts the label update. Example: lotes
                            // 12, quadros 3600, fc 82, deriv II, sqi 97 and rtt 1.26 with
                            // treadmill -- shows LAN: Lotes=12 | Quadros=3600 | FC=82bpm (II) |
                            // Esteira=-- | SQI=97% | RTT=1.3ms.
                            if (this.IsDisposed) return;
                            try
                            {
                                this.BeginInvoke(new Action(delegate
                                {
                                    _lblStats.Text = string.Format(CultureInfo.InvariantCulture,
                                        "LAN: Lotes={0} | Quadros={1} | FC={2}bpm ({3}) | Esteira={4} | SQI={5}% | RTT={6:0.0}ms",
                                        lotes, quadros, fc, deriv, _ultimoEstadoEsteira, sqi, rtt);
                                }));
                            }
                            catch { }
                        },
                        delegate(EsteiraLocalController estCtrl)
                        {
                            // Volatile write; the emergency button and FormClosing use whichever
                            // controller was published last.
                            _esteiraAtiva = estCtrl;
                        },
                        delegate(string estTxt)
                        {
                            // A null or empty status is stored as -- so the stats line never shows
                            // a blank.
                            _ultimoEstadoEsteira = string.IsNullOrEmpty(estTxt) ? "--" : estTxt;
                        });
                }
                finally
                {
                    // Posts the idle state before any update staged during the run is handled.
                    AtualizarBotoesRodando(false, false);
                    bool appliedBeforeRestart = false;
                    // The engine may leave a staged update path in opt. It is applied only now,
                    // after the run has ended and released its COM ports, and only if the staged
                    // file still exists.
                    if (!string.IsNullOrEmpty(opt.PendingUpdateStagingPath) && File.Exists(opt.PendingUpdateStagingPath))
                    {
                        string currentExePost = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        bool needsRestartPost;
                        string errPost;
                        // !opt.Simular relaunches with autostart after a real bridge run and
                        // without it after a loopback, so the new instance resumes only a real
                        // bridge.
                        if (BridgeAutoUpdater.AplicarTrocaAtomicaOuDispararHelper(currentExePost, opt.PendingUpdateStagingPath, MontarArgsRelancamentoGui(!opt.Simular), true, AppendLog, out needsRestartPost, out errPost))
                        {
                            appliedBeforeRestart = true;
                            if (!this.IsDisposed)
                            {
                                try
                                {
                                    this.BeginInvoke(new Action(delegate
                                    {
                                        Close();
                                    }));
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            AppendLog("[AUTO-UPDATE ERRO] Falha ao aplicar troca apos liberar portas COM: " + errPost);
                        }
                    }

                    // Re-audits only when no update is closing the window, so the cards and COM
                    // lists reflect the ports just freed.
                    if (!appliedBeforeRestart)
                    {
                        ExecutarAuditoriaAsync();
                    }
                }
            });
            _workerThread.IsBackground = true;
            _workerThread.Start();
        }

        /// <summary>
        /// Looks for ConfigWin.exe under ergopc_support beside the agent first, then under the
        /// install path reported by a fresh audit. That audit runs synchronously on the UI thread
        /// with null as the server argument.
        /// </summary>
        private void AbrirConfigWin()
        {
            string localCfgWin = Path.Combine(_baseDir, "ergopc_support\\ConfigEletro\\ConfigWin.exe");
            string found = File.Exists(localCfgWin) ? localCfgWin : null;

            if (found == null)
            {
                ErgoPCAuditReport rep = ErgoPCEnvironmentAuditor.Auditar(_baseDir, null);
                if (!string.IsNullOrEmpty(rep.ErgoPCInstallPath))
                {
                    string check = Path.Combine(rep.ErgoPCInstallPath, "ConfigEletro\\ConfigWin.exe");
                    if (File.Exists(check)) found = check;
                }
            }

            // Warns and stops when neither location has the file.
            if (string.IsNullOrEmpty(found))
            {
                MessageBox.Show("ConfigWin.exe nao encontrado nesta estacao.", "WelreTec ErgoPC13", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(found);
                // The tool starts in its own folder instead of the agent's.
                psi.WorkingDirectory = Path.GetDirectoryName(found);
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Falha ao abrir ConfigWin.exe: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
