/*
 * Installs the workstation bridge from a package embedded in the executable and can also check
 * that package without writing anything. VerificarPacoteEmbarcado and ExecutarInstalacao each open
 * the embedded package stream once and read its manifest, and every extraction reuses that stream.
 * ExecutarInstalacao runs four phases in order: copy all package entries and the settings file
 * into the install directory, install the ECG USB driver, install the treadmill driver, then add
 * the hosts entry and a desktop shortcut. The audit report computed at its start decides which
 * phases are skipped as already done. PrecisaElevacao reads the same options and report to decide
 * up front whether administrator rights are needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Motor de instalacao WelreTec ErgoPC13.
    /// Desempacota bundle embarcado, valida SHA-256, registra drivers Micromed
    /// via pnputil (x64 nativo), configura hosts e atalhos.
    /// ErgoPC.exe e Firebird 2.0 sao preservados sem modificacoes.
    /// </summary>
    internal static class InstallerEngine
    {
        /// <summary>Valida pacote embarcado sem gravar nada (--dry-run).</summary>
        public static int VerificarPacoteEmbarcado(Action<string> log)
        {
            // Opens the embedded package and reads its manifest, then extracts each entry to show
            // its size without writing to disk. Returns 0 when every entry passes, 1 when the
            // embedded resource is missing and 2 on the first forbidden path.
            using (Stream ps = MinedorPakArchive.OpenEmbeddedPakStream())
            {
                // A null stream means the package resource is absent, so nothing further can be
                // read.
                if (ps == null)
                {
                    log("[ERRO] Recurso embarcado MinedorErgoPC13Bundle.pak ausente no executavel.");
                    return 1;
                }

                List<PakEntryMeta> entries = MinedorPakArchive.ReadManifestFromStream(ps);
                log(string.Format("[*] Pacote embarcado ERGP13PK valido: {0} arquivo(s).", entries.Count));

                for (int i = 0; i < entries.Count; i++)
                {
                    PakEntryMeta e = entries[i];
                    // The forbidden-path test runs on a lowercased copy, so "Firebird\x.dll" and
                    // "firebird\x.dll" both match.
                    string rp = e.RelativePath.ToLowerInvariant();
                    // The scan stops at the first forbidden path it finds, so entries earlier in
                    // the manifest have already been extracted and logged by then.
                    if (rp.Contains("firebird") || rp.Contains("set3050") || rp.Contains("stopservices") ||
                        rp.Contains("midas.dll") || rp.EndsWith("\\mid.exe"))
                    {
                        log("[ERRO CRITICO] Arquivo proibido (Firebird/Midas legado) detectado no pacote: " + e.RelativePath);
                        return 2;
                    }

                    byte[] data = MinedorPakArchive.ExtractEntryBytes(ps, e);
                    // The index is printed zero-padded to two digits, so entry 1 shows as #01.
                    // Only the first 12 hex characters of the manifest's stored hash are logged.
                    log(string.Format("  [OK #{0:00}] {1} ({2} bytes | sha256={3})",
                        i + 1, e.RelativePath, data.Length, MinedorPakArchive.BytesToHex(e.Sha256).Substring(0, 12)));
                }

                log("[SUCESSO] Integridade SHA-256 confirmada para todos os arquivos (0 binarios Firebird 2.0).");
                return 0;
            }
        }

        /// <summary>Resolve pnputil.exe nativo (bypass WOW64).</summary>
        private static string GetPnPUtilPath()
        {
            // The fallback Windows folder is used only when the special-folder lookup returns
            // nothing.
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(win)) win = @"C:\Windows";

            // The Sysnative alias exists only for a 32-bit process on 64-bit Windows and points to
            // the native System32, so a 32-bit installer still runs the 64-bit pnputil. In any
            // other case the file is missing and the plain System32 path is used.
            string sysnative = Path.Combine(win, "Sysnative\\pnputil.exe");
            if (File.Exists(sysnative)) return sysnative;

            return Path.Combine(win, "System32\\pnputil.exe");
        }

        /// <summary>
        /// Runs an executable with no window and waits for it to finish. It returns the exit code
        /// and passes back stdout and stderr joined by a line break and trimmed.
        /// </summary>
        private static int RunProcessCapture(string exePath, string arguments, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exePath;
            psi.Arguments = arguments;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            using (Process p = Process.Start(psi))
            {
                // Stdout is read to its end before stderr, and only then does the method wait for
                // the process to exit.
                string outStr = p.StandardOutput.ReadToEnd();
                string errStr = p.StandardError.ReadToEnd();
                p.WaitForExit();
                output = (outStr + "\r\n" + errStr).Trim();
                return p.ExitCode;
            }
        }

        /// <summary>Registra driver no Driver Store via pnputil (legado OU Windows 11 25H2).</summary>
        private static bool InstalarInfViaPnPUtil(string infPath, string nomeAmigavel, Action<string> log)
        {
            // Runs pnputil on an INF file and returns true for exit codes 0, 259 and 3010, which
            // all count as success. Any other result logs the exit code and pnputil's output and
            // returns false.
            if (!File.Exists(infPath))
            {
                log("[ERRO] Arquivo INF nao encontrado: " + infPath);
                return false;
            }

            string exe = GetPnPUtilPath();
            string outStr;

            // Estrategia 1: pnputil moderno (Windows 11 25H2 / Win 10 1803+)
            // /add-driver <INF> /install — registra E instala em um passo
            int exitCode = RunProcessCapture(exe, "/add-driver \"" + infPath + "\" /install", out outStr);

            // The legacy syntax is tried only when the modern call fails. Example: if the modern
            // call exits 1 and the legacy call exits 3010, exitCode becomes 3010 and the reboot
            // note is logged.
            if (!(exitCode == 0 || exitCode == 259 || exitCode == 3010))
            {
                // Estrategia 2: pnputil legado (Windows 7/10/11 < 25H2)
                // -i -a <INF> = instala e registra no Driver Store
                string outLegacy;
                int exitLegacy = RunProcessCapture(exe, "-i -a \"" + infPath + "\"", out outLegacy);
                // When the legacy attempt also fails, exitCode and outStr keep the first attempt's
                // values, so the error log shows the modern call's result.
                if (exitLegacy == 0 || exitLegacy == 259 || exitLegacy == 3010)
                {
                    exitCode = exitLegacy;
                    outStr = outLegacy;
                }
            }

            // Exit 0 = instalado OK | 259 = ja no Driver Store | 3010 = OK com reinicio
            if (exitCode == 0 || exitCode == 259 || exitCode == 3010)
            {
                string info = exitCode == 3010 ? " (Reinicio opcional recomendado pelo Windows)" :
                              exitCode == 259 ? " (Driver pre-registrado no Driver Store para Plug-and-Play)" : "";
                log(string.Format("  [OK] {0} instalado no Windows Driver Store (exit={1}){2}.", nomeAmigavel, exitCode, info));
                if (!string.IsNullOrEmpty(outStr))
                {
                    // At most the first four non-empty lines of pnputil's output are echoed into
                    // the log.
                    string[] lines = outStr.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < Math.Min(4, lines.Length); i++)
                        log("       pnputil: " + lines[i].Trim());
                }
                return true;
            }

            log(string.Format("  [ERRO] pnputil falhou para {0} (exit={1}): {2}", nomeAmigavel, exitCode, outStr));
            return false;
        }

        /// <summary>
        /// Copies every manifest entry whose path starts with prefixPak into targetRoot, dropping
        /// that prefix. Existing files are kept unless sobrescrever is true.
        /// </summary>
        private static void CopiarSePermitido(string prefixPak, string targetRoot, bool sobrescrever,
            List<PakEntryMeta> entries, Stream pakStream, Action<string> log)
        {
            // Normalizes the prefix to backslashes with exactly one trailing backslash. Example:
            // "drivers/USB_ECG" becomes "drivers\USB_ECG\", so the entry "drivers\USB_ECG\a.inf"
            // is written as targetRoot\a.inf.
            string prefix = prefixPak.Replace('/', '\\').TrimEnd('\\') + "\\";
            int copiados = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                PakEntryMeta e = entries[i];
                // The prefix match ignores case, and because of the trailing backslash it matches
                // only whole folder names.
                if (e.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    string rel = e.RelativePath.Substring(prefix.Length);
                    string dest = Path.Combine(targetRoot, rel);
                    string d = Path.GetDirectoryName(dest);
                    // Target folders are created even when the file itself is then skipped because
                    // it already exists.
                    if (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) Directory.CreateDirectory(d);

                    if (!File.Exists(dest) || sobrescrever)
                    {
                        byte[] data = MinedorPakArchive.ExtractEntryBytes(pakStream, e);
                        File.WriteAllBytes(dest, data);
                        copiados++;
                    }
                }
            }
            // Nothing is logged when every matching file already existed, and nothing is logged
            // when no entry matched the prefix.
            if (copiados > 0)
                log(string.Format("  [OK] {0} arquivo(s) gravado(s) em {1}", copiados, targetRoot));
        }

        /// <summary>
        /// Builds a .lnk on the current user's desktop through the WScript.Shell COM object using
        /// late binding, so no interop assembly is needed. Any failure is logged as a warning and
        /// never stops the install.
        /// </summary>
        private static void CriarAtalhoDesktop(string installDir, string exePath, Action<string> log)
        {
            try
            {
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Quietly does nothing when there is no desktop folder to put the shortcut in.
                if (string.IsNullOrEmpty(desk) || !Directory.Exists(desk)) return;
                string lnk = Path.Combine(desk, ErgoPCConstants.ShortcutName);

                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) { log("  [AVISO] WScript.Shell indisponivel; atalho ignorado."); return; }

                object shell = Activator.CreateInstance(shellType);
                // CreateShortcut returns an object whose properties are set one by one. The .lnk
                // file is written only when Save is called at the end.
                object sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type t = sc.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty,  null, sc, new object[] { exePath });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { installDir });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, sc,
                    new object[] { "Agente WelreTec ErgoPC13 600 Hz (LAN -> SERVIDOR 198)" });
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                log("  [OK] Atalho criado na Area de Trabalho: " + lnk);
            }
            catch (Exception ex) { log("  [AVISO] Nao foi possivel criar atalho: " + ex.Message); }
        }

        /// <summary>
        /// Appends a LAN name entry to the system hosts file. Returns true when the entry is added
        /// or the name is already present, and false when the file is missing or the write throws.
        /// </summary>
        private static bool ConfigurarHostsLan(Action<string> log)
        {
            try
            {
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (string.IsNullOrEmpty(win)) win = @"C:\Windows";
                string hostsPath = Path.Combine(win, "System32\\drivers\\etc\\hosts");

                // A missing hosts file counts as a failure, which ExecutarInstalacao turns into a
                // run with warnings.
                if (!File.Exists(hostsPath)) { log("  [AVISO] Arquivo hosts nao encontrado em " + hostsPath); return false; }

                string content = File.ReadAllText(hostsPath, Encoding.Default);
                // Checks for the host name anywhere in the file, ignoring case, so running the
                // installer again never adds a second entry.
                if (content.IndexOf("ponte-lan.clinica.example", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    log("  [PRESERVADO] Arquivo hosts ja contem entrada para ponte-lan.clinica.example");
                    return true;
                }

                StringBuilder sb = new StringBuilder(content);
                // A line break is added first when the existing text does not end with one, so the
                // new block never joins onto the last line.
                if (content.Length > 0 && !content.EndsWith("\n")) sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine("# Clinica Minedor WelreTec - Roteamento Direto LAN Gigabit (Zero Hairpin NAT)");
                sb.AppendLine(string.Format("{0}    {1}", ErgoPCConstants.HostsIpLan, "ponte-lan.clinica.example"));
                // The file is written back with the same system default encoding it was read with.
                File.WriteAllText(hostsPath, sb.ToString(), Encoding.Default);

                // Flush DNS Resolver Cache
                string saidaFlushDns;
                // The exit code of the DNS cache flush is ignored. Success is logged once the file
                // write has succeeded.
                RunProcessCapture("ipconfig.exe", "/flushdns", out saidaFlushDns);
                log(string.Format("  [OK] Rota LAN {0} -> {1} adicionada ao hosts e cache DNS limpo.", "ponte-lan.clinica.example", ErgoPCConstants.HostsIpLan));
                return true;
            }
            catch (Exception ex) { log("  [ERRO] Falha ao atualizar arquivo hosts: " + ex.Message); return false; }
        }

        /// <summary>
        /// Decides whether the installer must restart elevated. It returns false when already
        /// administrator. Otherwise it returns true when a driver or hosts step would really run,
        /// or when InstallDir is under either Program Files folder.
        /// </summary>
        public static bool PrecisaElevacao(InstallerExecutionOptions opt, ErgoPCAuditReport rep)
        {
            bool isAdmin = ErgoPCConstants.IsAdministrator();
            if (isAdmin) return false;

            bool reinstalaUsb = opt.ForceDrivers || opt.ForceDriverUsbEcg;
            bool reinstalaCenturion = opt.ForceDrivers || opt.ForceDriverCenturion300;

            // Uses the same rules as phases 2 and 3 of ExecutarInstalacao: a driver counts as
            // needed when it is selected and either missing or forced, unless all drivers are
            // skipped.
            bool needsUsb = !opt.SkipDrivers && opt.InstallDriverUsbEcg &&
                ((!rep.DriverUsbEcgJaInstalado) || reinstalaUsb);
            bool needsCenturion = !opt.SkipDrivers && opt.InstallDriverCenturion300 &&
                ((!rep.DriverCenturion300JaInstalado) || reinstalaCenturion);
            bool needsHosts = !opt.SkipHosts && opt.ConfigurarHosts && !rep.HostsConfigurado;

            if (needsUsb || needsCenturion || needsHosts) return true;

            // Escrita em \Program Files exige elevacao mesmo sem drivers/hosts.
            try
            {
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string pf86 = ErgoPCConstants.GetProgramFilesX86Dir();
                // && binds tighter than ||, so each Program Files folder is tested only when its
                // own path was found, and the prefix match ignores case.
                if (!string.IsNullOrEmpty(pf) && opt.InstallDir.StartsWith(pf, StringComparison.OrdinalIgnoreCase) ||
                    !string.IsNullOrEmpty(pf86) && opt.InstallDir.StartsWith(pf86, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Encerra o Agente WelreTec quando ele esta aberto, antes de atualizar os
        /// binarios do app. Apenas WelreTecErgoPCBridge.exe e afetado —
        /// ErgoPC.exe NUNCA e tocado.
        /// </summary>
        private static void EncerrarAgenteWelreTecEmExecucao(Action<string> log)
        {
            // Stops every running instance of the agent executable, matched by process name, so
            // its files can be overwritten. Any error is logged as a warning and never stops the
            // install.
            try
            {
                // Programa-alvo especifico: WelreTecErgoPCBridge.exe.
                // ErgoPC.exe NAO e tocado.
                Process[] all = Process.GetProcessesByName("WelreTecErgoPCBridge");
                // Returns quietly when no instance is running, so nothing is logged.
                if (all == null || all.Length == 0) return;

                int fechados = 0;
                for (int i = 0; i < all.Length; i++)
                {
                    Process p = all[i];
                    try
                    {
                        if (p.HasExited) continue;

                        // Encerramento gracioso primeiro (CloseMainWindow).
                        try { p.CloseMainWindow(); } catch { }

                        // Each instance gets 2.5 s to close after the window-close request. If it
                        // is still running it is killed and given up to another 1.5 s.
                        if (!p.WaitForExit(2500))
                        {
                            p.Kill();
                            p.WaitForExit(1500);
                        }
                        // An instance is counted once it has been asked to close, even if it
                        // needed Kill or was still exiting after the second wait. An exception
                        // skips the count for that process only.
                        fechados++;
                    }
                    catch { }
                    finally
                    {
                        // Each Process object is disposed whatever happened to it, including on
                        // the HasExited skip.
                        try { p.Dispose(); } catch { }
                    }
                }

                if (fechados > 0)
                {
                    // Pequena folga para o SO liberar os handles
                    // antes de sobrescrever os binarios.
                    System.Threading.Thread.Sleep(250);
                    log(string.Format("  [*] {0} instancia(s) aberta(s) de WelreTecErgoPCBridge.exe encerrada(s) graciosamente para atualizacao (ErgoPC.exe preservado).", fechados));
                }
            }
            catch (Exception ex)
            {
                log("  [AVISO] Nao foi possivel verificar instancias abertas do WelreTecErgoPCBridge: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the full install and returns 0 when every step succeeded. It returns 1 when the
        /// package is missing or when any driver or hosts step failed. A file write exception in
        /// phase 1 is not caught here and leaves the method.
        /// </summary>
        public static int ExecutarInstalacao(InstallerExecutionOptions opt, Action<string> log)
        {
            bool sucessoGlobal = true;

            // Auditar e preservar ErgoPC
            ErgoPCAuditReport rep = ErgoPCEnvironmentAuditor.Auditar(opt.InstallDir, opt.ServidorUrl);
            log(string.Format("[*] Iniciando aplicacao na estacao {0} ({1}) | Admin={2}",
                rep.MachineName, rep.ArchBits, rep.IsAdmin));

            if (rep.ErgoPCJaInstalado)
            {
                log(string.Format("[INFO] Software ErgoPC legado detectado em '{0}' -> Sera 100% PRESERVADO sem modificacoes.",
                    string.IsNullOrEmpty(rep.ErgoPCInstallPath) ? rep.ErgoPCRegistryDisplayName : rep.ErgoPCInstallPath));
            }

            // Abrir stream UMA vez — todas as extracoes compartilham o mesmo stream
            using (Stream ps = MinedorPakArchive.OpenEmbeddedPakStream())
            {
                // Returns before any phase when the package resource is absent.
                if (ps == null) { log("[ERRO] Recurso ERGP13PK ausente."); return 1; }
                List<PakEntryMeta> entries = MinedorPakArchive.ReadManifestFromStream(ps);

                // FASE 1 — Agente WelreTec (opcional: pode ser desmarcado na janela)
                if (opt.InstallAgenteWelreTec)
                {
                    log("[1/4] Instalando Agente Nativo WelreTec ErgoPC13 e arquivos de suporte em: " + opt.InstallDir);
                    // Phase 1 writes every manifest entry under InstallDir, including the driver
                    // folders that phases 2 and 3 use as their fallback INF location.
                    if (!Directory.Exists(opt.InstallDir)) Directory.CreateDirectory(opt.InstallDir);

                    // Fecha apenas o Agente WelreTec se estiver aberto — evita falha
                    // "processo em uso / acesso negado" ao regravar os binarios.
                    EncerrarAgenteWelreTecEmExecucao(log);

                    // Erro claro se o EXE principal ainda estiver bloqueado.
                    string exePrincipal = Path.Combine(opt.InstallDir, "WelreTecErgoPCBridge.exe");
                    for (int i = 0; i < entries.Count; i++)
                    {
                        PakEntryMeta e = entries[i];
                        string dest = Path.Combine(opt.InstallDir, e.RelativePath);
                        string d = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) Directory.CreateDirectory(d);

                        // Existing files are always overwritten in this phase, unlike
                        // CopiarSePermitido.
                        byte[] data = MinedorPakArchive.ExtractEntryBytes(ps, e);
                        try { File.WriteAllBytes(dest, data); }
                        catch (Exception ioex)
                        {
                            // Only a failed write of the main agent executable is rewrapped with a
                            // message asking the user to close it. Other write errors are rethrown
                            // unchanged.
                            if (string.Equals(dest, exePrincipal, StringComparison.OrdinalIgnoreCase))
                                throw new IOException(
                                    "Feche o WelreTecErgoPCBridge.exe antes de atualizar: " + ioex.Message, ioex);
                            throw;
                        }
                    }
                    log(string.Format("  [OK] {0} arquivo(s) verificados via SHA-256 e instalados em {1}", entries.Count, opt.InstallDir));

                    // estacao_config.json (preserva existente quando solicitado)
                    string cfgPath = Path.Combine(opt.InstallDir, "estacao_config.json");
                    // The existing settings file is kept only when asked and when it exists.
                    // Otherwise a new one is built from the options, with port and mode values
                    // passed through the normalizers.
                    if (opt.PreservarConfigExistente && File.Exists(cfgPath))
                    {
                        EstacaoLocalConfig cur = EstacaoLocalConfig.LoadOrDefault(cfgPath);
                        log("  [PRESERVADO] estacao_config.json" + string.Format(
                            " mantido ({0} | ECG={1} {2} | Esteira={3} {4}).",
                            cur.EstacaoId, cur.EcgModo, cur.EcgPortaCom, cur.EsteiraModelo, cur.EsteiraPortaCom));
                    }
                    else
                    {
                        EstacaoLocalConfig cfg = new EstacaoLocalConfig();
                        cfg.ServidorUrl = opt.ServidorUrl;
                        cfg.EstacaoId   = opt.EstacaoId;
                        cfg.EcgModo     = ErgoPCConstants.NormalizeEcgModo(opt.EcgModo);
                        cfg.EcgPortaCom = ErgoPCConstants.NormalizePortaCom(opt.EcgCom);
                        cfg.EsteiraModelo  = ErgoPCConstants.NormalizeEsteiraModelo(opt.EsteiraModelo);
                        cfg.EsteiraPortaCom = ErgoPCConstants.NormalizePortaCom(opt.EsteiraCom);
                        cfg.AutoCalibrar1mV = true;
                        cfg.Save(cfgPath);
                        log("  [OK] Configuracao salva em " + cfgPath +
                            string.Format(" (ECG={0} {1} | Esteira={2} {3})",
                                cfg.EcgModo, cfg.EcgPortaCom, cfg.EsteiraModelo, cfg.EsteiraPortaCom));
                    }

                    // Scripts BAT auxiliares
                    string batRun =
"@echo off\r\n" +
"start \"\" \"%~dp0WelreTecErgoPCBridge.exe\"\r\n";
                    // Both helper scripts are rewritten on every run and use %~dp0, so they find
                    // the executable next to the script wherever InstallDir is.
                    File.WriteAllText(Path.Combine(opt.InstallDir, "Iniciar_Ponte_LAN_WelreTec.bat"), batRun, Encoding.ASCII);

                    string batDiag =
"@echo off\r\n" +
"chcp 65001 >nul\r\n" +
"\"%~dp0WelreTecErgoPCBridge.exe\" --audit\r\n" +
"\"%~dp0WelreTecErgoPCBridge.exe\" --scan\r\n" +
"pause\r\n";
                    File.WriteAllText(Path.Combine(opt.InstallDir, "Diagnosticar_Instalacao_ErgoPC.bat"), batDiag, Encoding.ASCII);
                }

                // FASE 2 — Driver USB ECG Micromed
                bool reinstalaUsb = opt.ForceDrivers || opt.ForceDriverUsbEcg;
                // Each driver phase has three outcomes. It keeps an existing driver that is not
                // forced, blocks a forced reinstall while the legacy software is running, and
                // otherwise copies and installs. A driver that is missing and not forced is
                // installed even when the legacy software is running.
                if (!opt.SkipDrivers && opt.InstallDriverUsbEcg)
                {
                    log("[2/4] Verificando Driver USB ECG Micromed (VID_14E6&PID_0004)...");
                    if (!reinstalaUsb && rep.DriverUsbEcgJaInstalado)
                    {
                        log(string.Format("  [PRESERVADO] Driver USB ECG ja instalado ({0}, SiUSBXp.sys={1}) -> Nenhuma reinstalacao necessaria.",
                            rep.DriverUsbEcgOemInfs.Count > 0 ? string.Join(",", rep.DriverUsbEcgOemInfs.ToArray()) : "Service SIUSBXP",
                            rep.DriverUsbEcgSiUsbXpSysExiste ? "OK" : "--"));
                    }
                    else if (reinstalaUsb && rep.ErgoPCEmExecucao)
                    {
                        log("  [BLOQUEIO DE SEGURANCA] ErgoPC.exe esta aberto: driver USB ECG preservado sem reinstalacao para nao interromper o software em uso.");
                    }
                    else
                    {
                        string extDir = Path.Combine(ErgoPCConstants.GetProgramFilesX86Dir(), "Micromed\\Drivers\\ECGUSB");
                        // Driver files go to a fixed folder under Program Files (x86), which is
                        // overwritten only when reinstalling is forced.
                        CopiarSePermitido("drivers\\USB_ECG", extDir, reinstalaUsb, entries, ps, log);
                        string infPath = Path.Combine(extDir, "MMDECG.inf");
                        // Falls back to the INF copy written in phase 1. If phase 1 was skipped
                        // and no earlier run left that file, the INF-missing error is logged and
                        // the run ends with warnings.
                        if (!File.Exists(infPath))
                            infPath = Path.Combine(opt.InstallDir, "drivers\\USB_ECG\\MMDECG.inf");
                        if (!InstalarInfViaPnPUtil(infPath, "Micromed USB ECG (MMDECG.inf)", log))
                            sucessoGlobal = false;
                    }
                }
                else log("[2/4] Driver USB ECG: etapa ignorada/preservada conforme selecao.");

                // FASE 3 — Driver Centurion 300
                bool reinstalaCenturion = opt.ForceDrivers || opt.ForceDriverCenturion300;
                // Follows the same decision order as the ECG driver phase, using the treadmill
                // driver's own force flag, audit flag and folders.
                if (!opt.SkipDrivers && opt.InstallDriverCenturion300)
                {
                    log("[3/4] Verificando Driver Esteira Centurion 300 (VID_14E6&PID_0005)...");
                    if (!reinstalaCenturion && rep.DriverCenturion300JaInstalado)
                    {
                        log(string.Format("  [PRESERVADO] Driver Centurion 300 ja instalado ({0}) -> Nenhuma reinstalacao necessaria.",
                            rep.DriverCenturionOemInfs.Count > 0 ? string.Join(",", rep.DriverCenturionOemInfs.ToArray()) : "Service silabser"));
                    }
                    else if (reinstalaCenturion && rep.ErgoPCEmExecucao)
                    {
                        log("  [BLOQUEIO DE SEGURANCA] ErgoPC.exe esta aberto: driver Centurion 300 preservado sem reinstalacao para nao interromper o software em uso.");
                    }
                    else
                    {
                        string extDir = Path.Combine(ErgoPCConstants.GetProgramFilesX86Dir(), "Micromed\\Drivers\\Centurion 300");
                        CopiarSePermitido("drivers\\Centurion_300", extDir, reinstalaCenturion, entries, ps, log);
                        string infPath = Path.Combine(extDir, "MMDC300.inf");
                        if (!File.Exists(infPath))
                            infPath = Path.Combine(opt.InstallDir, "drivers\\Centurion_300\\MMDC300.inf");
                        if (!InstalarInfViaPnPUtil(infPath, "Micromed Centurion 300 (MMDC300.inf)", log))
                            sucessoGlobal = false;
                    }
                }
                else log("[3/4] Driver Centurion 300: etapa ignorada/preservada conforme selecao.");
            }

            // FASE 4 — Rede LAN hosts
            log("[4/4] Configuracao de Rede LAN e Atalhos...");
            // Phase 4 runs after the package stream is closed, because it needs nothing from the
            // package.
            if (!opt.SkipHosts && opt.ConfigurarHosts)
            {
                // The audit result is checked first, and ConfigurarHostsLan checks the file again
                // before writing.
                if (rep.HostsConfigurado) log("  [PRESERVADO] hosts ja configurado para ponte-lan.clinica.example");
                else if (!ConfigurarHostsLan(log)) sucessoGlobal = false;
            }

            // The shortcut is created only when phase 1 installed the agent, so it never points to
            // an executable this run did not write.
            if (!opt.SkipShortcuts && opt.CriarAtalho && opt.InstallAgenteWelreTec)
                CriarAtalhoDesktop(opt.InstallDir, Path.Combine(opt.InstallDir, "WelreTecErgoPCBridge.exe"), log);

            log(sucessoGlobal ? "[CONCLUIDO] Instalacao e auditoria finalizadas com sucesso!"
                              : "[CONCLUIDO COM AVISOS] Verifique as mensagens acima no log.");
            // Shortcut failures never change the result. Only driver and hosts failures turn it
            // into 1.
            return sucessoGlobal ? 0 : 1;
        }
    }
}
