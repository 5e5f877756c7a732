/*
 * Routes the process into one of three paths by its arguments: a helper mode that overwrites a
 * target executable with this one and relaunches it, a Windows Forms window when no mode flag is
 * given, or a console command. Console commands other than help, self-test, audit and scan read
 * estacao_config.json beside the executable, and command-line values override its fields. The
 * bridge command may stage and swap in a newer agent from the server both before it starts and
 * after it ends. Each swap relaunches with --updated-from, so the new copy skips the pre-start
 * update check. Ctrl+C becomes a stop signal shared with the live capture and bridge runners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Minedor.WelreTec.ErgoPC13
{
    internal static class Program
    {
        /// <summary>
        /// Returns the token after the first case-insensitive match of flag. The loop stops one
        /// short of the end, so a flag given as the last argument has no value and yields defVal,
        /// e.g. ["--bridge", "--target"] looked up for --target gives defVal.
        /// </summary>
        private static string GetArgValue(string[] args, string flag, string defVal)
        {
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return defVal;
        }

        /// <summary>
        /// Exact case-insensitive match at any position, values included, so a value spelled like a
        /// flag also counts as that flag being present.
        /// </summary>
        private static bool HasFlag(string[] args, string flag)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that calls Application.Run
        /// below.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Runs before any mode is chosen, so leftovers from an earlier update are cleared on
            // every start, helper mode included.
            BridgeAutoUpdater.CleanupLeftoverUpdateFiles(AppDomain.CurrentDomain.BaseDirectory);

            // Helper mode is tested first so its own arguments never reach the GUI or console
            // branches below.
            if (args != null && HasFlag(args, "--apply-swap-from-temp"))
            {
                string target = GetArgValue(args, "--target", "");
                string relaunchB64 = GetArgValue(args, "--relaunch-b64", "");
                int waitPid = 0;
                // A missing or non-numeric pid stays 0 and skips the wait.
                int.TryParse(GetArgValue(args, "--wait-pid", "0"), out waitPid);

                // Waits at most 10 seconds for the process being replaced to exit. A pid that no
                // longer exists throws and is ignored, and the copy loop still retries if the
                // target stays locked.
                if (waitPid > 0)
                {
                    try
                    {
                        using (var proc = Process.GetProcessById(waitPid))
                        {
                            proc.WaitForExit(10000);
                        }
                    }
                    catch { }
                }

                if (string.IsNullOrEmpty(target))
                {
                    return 1;
                }

                string selfPath = Assembly.GetExecutingAssembly().Location;
                bool copied = false;
                // Up to 20 attempts 250 ms apart, about 5 seconds in all, to outlast a target file
                // still held open; break is reached only after a successful copy.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    try
                    {
                        File.Copy(selfPath, target, true);
                        copied = true;
                    }
                    catch
                    {
                        Thread.Sleep(250);
                        continue;
                    }
                    break;
                }
                if (!copied)
                {
                    return 1;
                }

                // Relaunch arguments travel as one Base64 token of UTF-8 text so spaces and quotes
                // survive. A value that fails to decode starts the target with no arguments.
                if (!string.IsNullOrEmpty(relaunchB64))
                {
                    string relaunchArgs = "";
                    try
                    {
                        relaunchArgs = Encoding.UTF8.GetString(Convert.FromBase64String(relaunchB64));
                    }
                    catch { }
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = target,
                        Arguments = relaunchArgs,
                        WorkingDirectory = Path.GetDirectoryName(target) ?? AppDomain.CurrentDomain.BaseDirectory,
                        UseShellExecute = false
                    };
                    Process.Start(psi);
                }
                return 0;
            }

            // Only these flags select console mode; other arguments alone, such as
            // --autostart-bridge or --no-autoupdate, open the window instead.
            bool hasCliMode = args != null && (
                HasFlag(args, "--help") || HasFlag(args, "-h") ||
                HasFlag(args, "--self-test") || HasFlag(args, "--audit") ||
                HasFlag(args, "--scan") || HasFlag(args, "--live") ||
                HasFlag(args, "--bridge") || HasFlag(args, "--check-update") ||
                HasFlag(args, "--self-update"));

            if (args == null || args.Length == 0 || !hasCliMode)
            {
                // These three values are handed to the form: start the bridge automatically, the
                // version just updated from, and whether to suppress automatic update.
                bool autostartBridge = args != null && HasFlag(args, "--autostart-bridge");
                string updatedFromVersion = args != null ? GetArgValue(args, "--updated-from", "") : "";
                bool noAutoupdate = args != null && HasFlag(args, "--no-autoupdate");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new BridgeMainForm(autostartBridge, updatedFromVersion, noAutoupdate));
                return 0;
            }

            // Every console mode below writes through Console, so this attachment must come before
            // the first output.
            CliConsoleHelper.EnsureAttached(false);

            if (HasFlag(args, "--help") || HasFlag(args, "-h"))
            {
                Console.WriteLine("WelveVo.exe (Sem Python) v1.0.134");
                Console.WriteLine("Uso: (sem argumentos abre interface grafica)");
                Console.WriteLine("  --self-test                      Validacao deterministica offline (USB 20B + Serial 14B, Esteira, Auto-Update)");
                Console.WriteLine("  --audit [--json] [--winepc-ini]  Audita drivers ErgoPC, WinEPC.ini, portas COM, USB e servidor");
                Console.WriteLine("  --scan                           Lista dispositivos USBXpress SiUSBXp.sys e portas COM");
                Console.WriteLine("  --check-update [--servidor URL] [--json]   Consulta versao/SHA-256 do agente no SERVIDOR 198");
                Console.WriteLine("  --self-update [--forcar] [--no-relaunch]   Baixa, valida SHA-256 + --self-test e atualiza o executavel");
                Console.WriteLine("  --live [--ecg-com COM4]          Captura local (Serial RS-232 300Hz ou USBXpress 600Hz)");
                Console.WriteLine("  --bridge [--simular] [--ecg-modo SERIAL_AUTO] [--ecg-com COM4] [--esteira-com COM3]");
                return 0;
            }

            if (HasFlag(args, "--self-test"))
            {
                return BridgeRunnerEngine.ExecutarSelfTest(msg => Console.WriteLine(msg));
            }

            if (HasFlag(args, "--audit"))
            {
                // Absent flags pass null to the auditor rather than any value from the station
                // config, which is not loaded yet.
                string auditUrl = GetArgValue(args, "--servidor", null);
                string auditIni = GetArgValue(args, "--winepc-ini", null);
                ErgoPCAuditReport rep = ErgoPCEnvironmentAuditor.Auditar(AppDomain.CurrentDomain.BaseDirectory, auditUrl, auditIni);
                if (HasFlag(args, "--json"))
                {
                    Console.WriteLine(rep.ToJson());
                }
                else
                {
                    Console.WriteLine(ErgoPCEnvironmentAuditor.FormatarTextoResumo(rep));
                }
                return 0;
            }

            if (HasFlag(args, "--scan"))
            {
                return BridgeRunnerEngine.ExecutarScan(msg => Console.WriteLine(msg));
            }

            // Only the update, live and bridge commands reach this point; help, self-test, audit
            // and scan have already returned.
            string cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "estacao_config.json");
            EstacaoLocalConfig localCfg = EstacaoLocalConfig.LoadOrDefault(cfgPath);

            if (HasFlag(args, "--check-update"))
            {
                // Server and bridge key fall back to the config file, while the token has no
                // stored default and is empty unless given.
                string serv = GetArgValue(args, "--servidor", localCfg.ServidorUrl);
                string tok = GetArgValue(args, "--token", "");
                string bridgeKey = GetArgValue(args, "--bridge-key", localCfg.BridgeKey);
                BridgeAutoUpdateInfo upd;
                string err;
                if (!BridgeAutoUpdater.ConsultarServidor(serv, tok, bridgeKey, out upd, out err))
                {
                    if (HasFlag(args, "--json"))
                    {
                        Console.WriteLine("{\"ok\":false,\"erro\":" + MiniJsonHelper.Q(err) + "}");
                    }
                    else
                    {
                        Console.WriteLine("[ERRO AUTO-UPDATE] " + err);
                    }
                    return 1;
                }
                if (HasFlag(args, "--json"))
                {
                    Console.WriteLine(upd.ToJson());
                }
                else
                {
                    Console.WriteLine(string.Format("[AUTO-UPDATE] Local=v{0} | Servidor=v{1} | Disponivel={2} | SHA-256={3}",
                        upd.VersaoLocal, upd.VersaoServidor,
                        upd.AtualizacaoDisponivel ? "SIM" : "NAO", upd.AgenteSha256));
                }
                return 0;
            }

            if (HasFlag(args, "--self-update"))
            {
                string serv = GetArgValue(args, "--servidor", localCfg.ServidorUrl);
                string tok = GetArgValue(args, "--token", "");
                string bridgeKey = GetArgValue(args, "--bridge-key", localCfg.BridgeKey);
                // --forcar bypasses only the is-newer check; a missing binary or hash still aborts
                // below.
                bool forcar = HasFlag(args, "--forcar");
                bool relaunchSelf = !HasFlag(args, "--no-relaunch");
                BridgeAutoUpdateInfo upd;
                string err;
                if (!BridgeAutoUpdater.ConsultarServidor(serv, tok, bridgeKey, out upd, out err))
                {
                    Console.WriteLine("[ERRO AUTO-UPDATE] Falha ao consultar servidor: " + err);
                    return 1;
                }
                if (!upd.AtualizacaoDisponivel && !forcar)
                {
                    Console.WriteLine(string.Format("[AUTO-UPDATE] Agente v{0} ja esta atualizado (servidor v{1}). Use --forcar para sobrescrever.",
                        upd.VersaoLocal, upd.VersaoServidor));
                    return 0;
                }
                if (!upd.AgenteDisponivel || string.IsNullOrEmpty(upd.AgenteSha256))
                {
                    Console.WriteLine("[ERRO AUTO-UPDATE] Binario ou SHA-256 indisponivel no servidor.");
                    return 1;
                }
                string selfPath = Assembly.GetExecutingAssembly().Location;
                string staging;
                string prepErr;
                if (!BridgeAutoUpdater.BaixarEPrepararStaging(serv, upd, selfPath, tok, bridgeKey,
                        msg => Console.WriteLine(msg), out staging, out prepErr))
                {
                    Console.WriteLine("[ERRO AUTO-UPDATE] " + prepErr);
                    return 1;
                }
                // With relaunch on, the new executable starts with --updated-from and the current
                // version so it knows it was just updated; --no-relaunch passes empty arguments
                // and a false relaunch flag.
                string relaunchArgs = relaunchSelf ? "--updated-from " + BridgeAutoUpdater.QuoteCliArg(ErgoPCConstants.VersaoPacote) : "";
                bool swapQueued;
                string swapMsg;
                // The exit code is 1 only when the swap step reports failure.
                if (!BridgeAutoUpdater.AplicarTrocaAtomicaOuDispararHelper(selfPath, staging, relaunchArgs, relaunchSelf,
                        msg => Console.WriteLine(msg), out swapQueued, out swapMsg))
                {
                    Console.WriteLine("[ERRO AUTO-UPDATE] " + swapMsg);
                    return 1;
                }
                return 0;
            }

            // Without a saved config, ECG and treadmill settings are seeded from WinEPC.ini when
            // found, otherwise from the registry. Empty ini fields keep the defaults, and the
            // registry path forces ECG mode SOMENTE_ERGOMETRO. Nothing is written back here, so
            // the seeding repeats on every start until a config file exists.
            if (!File.Exists(cfgPath))
            {
                WinEpcIniAuditInfo iniInfo = ErgoPCEnvironmentAuditor.LerWinEpcIni(null, null);
                ErgoControlRegistryAuditInfo regInfo = ErgoPCEnvironmentAuditor.LerErgoControlRegistry();
                if (iniInfo.Encontrado)
                {
                    localCfg.EcgModo = iniInfo.EcgModoSugerido;
                    if (!string.IsNullOrEmpty(iniInfo.EcgPortaCom))
                    {
                        localCfg.EcgPortaCom = iniInfo.EcgPortaCom;
                    }
                    if (!string.IsNullOrEmpty(iniInfo.EsteiraModeloSugerido))
                    {
                        localCfg.EsteiraModelo = iniInfo.EsteiraModeloSugerido;
                    }
                    if (!string.IsNullOrEmpty(iniInfo.EsteiraPortaCom))
                    {
                        localCfg.EsteiraPortaCom = iniInfo.EsteiraPortaCom;
                    }
                }
                else if (regInfo.Encontrado)
                {
                    localCfg.EcgModo = "SOMENTE_ERGOMETRO";
                    localCfg.EsteiraModelo = regInfo.EsteiraModeloSugerido;
                    if (!string.IsNullOrEmpty(regInfo.PortaCom))
                    {
                        localCfg.EsteiraPortaCom = regInfo.PortaCom;
                    }
                }
            }

            // Each field takes the command-line value when its flag is followed by one, otherwise
            // the config value, possibly seeded just above.
            BridgeRunOptions opt = new BridgeRunOptions();
            opt.ServidorUrl = GetArgValue(args, "--servidor", localCfg.ServidorUrl);
            opt.EstacaoId = GetArgValue(args, "--estacao", localCfg.EstacaoId);
            opt.EcgModo = GetArgValue(args, "--ecg-modo", localCfg.EcgModo);
            opt.EcgCom = GetArgValue(args, "--ecg-com", localCfg.EcgPortaCom);
            opt.EsteiraModelo = GetArgValue(args, "--esteira-modelo", localCfg.EsteiraModelo);
            opt.EsteiraCom = GetArgValue(args, "--esteira-com", localCfg.EsteiraPortaCom);
            opt.Token = GetArgValue(args, "--token", "");
            opt.BridgeKey = GetArgValue(args, "--bridge-key", localCfg.BridgeKey);
            // Calibration is skipped if either the flag is given or the config disables
            // AutoCalibrar1mV. Auto-update needs the config enabled and no --no-autoupdate.
            opt.SemCalibracao = HasFlag(args, "--sem-calibracao") || !localCfg.AutoCalibrar1mV;
            opt.Simular = HasFlag(args, "--simular");
            opt.IgnorarTravaErgoPC = HasFlag(args, "--ignorar-trava-ergopc");
            opt.AutoUpdateLan = !HasFlag(args, "--no-autoupdate") && localCfg.AutoUpdateLan;

            int idx;
            // A non-integer index leaves DeviceIndex at its initial value.
            if (int.TryParse(GetArgValue(args, "--indice", "0"), out idx)) opt.DeviceIndex = idx;
            double tmp;
            // Parsed with the invariant culture, so a dot is the decimal mark whatever the Windows
            // locale. Unparsable input falls back to 118, 0 and 0, e.g. --fc-sim abc gives FcSim
            // 118.
            if (double.TryParse(GetArgValue(args, "--fc-sim", "118"),
                NumberStyles.Any, CultureInfo.InvariantCulture, out tmp)) opt.FcSim = tmp; else opt.FcSim = 118.0;
            if (double.TryParse(GetArgValue(args, "--st-sim", "0"),
                NumberStyles.Any, CultureInfo.InvariantCulture, out tmp)) opt.StSim = tmp; else opt.StSim = 0.0;
            if (double.TryParse(GetArgValue(args, "--duracao", "0"),
                NumberStyles.Any, CultureInfo.InvariantCulture, out tmp)) opt.DuracaoSeg = tmp; else opt.DuracaoSeg = 0.0;

            // Ctrl+C is cancelled so the process is not killed outright; the runners get the event
            // instead and end on their own.
            ManualResetEvent stopEv = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopEv.Set();
            };

            if (HasFlag(args, "--live"))
            {
                // Live capture with no positive --duracao runs for 15 seconds.
                if (opt.DuracaoSeg <= 0.0) opt.DuracaoSeg = 15.0;
                return BridgeRunnerEngine.ExecutarLiveLocal(opt, stopEv, msg => Console.WriteLine(msg));
            }

            if (HasFlag(args, "--bridge"))
            {
                string updatedFromCli = GetArgValue(args, "--updated-from", "");
                // Skipped when --updated-from is present, so a copy just relaunched by an update
                // does not check again at once. A failed query or download just goes on to start
                // the bridge.
                if (opt.AutoUpdateLan && string.IsNullOrEmpty(updatedFromCli))
                {
                    BridgeAutoUpdateInfo upd;
                    string err;
                    if (BridgeAutoUpdater.ConsultarServidor(opt.ServidorUrl, opt.Token, opt.BridgeKey, out upd, out err)
                        && upd.AtualizacaoDisponivel)
                    {
                        string selfPath = Assembly.GetExecutingAssembly().Location;
                        string staging;
                        string prepErr;
                        if (BridgeAutoUpdater.BaixarEPrepararStaging(opt.ServidorUrl, upd, selfPath, opt.Token, opt.BridgeKey,
                                msg => Console.WriteLine(msg), out staging, out prepErr))
                        {
                            // The relaunch keeps every original argument and appends
                            // --updated-from with the current version, e.g. --bridge --ecg-com
                            // COM4 relaunches with those plus the marker.
                            string relaunchArgs = (BridgeAutoUpdater.JoinCliArgs(args) + " --updated-from " + BridgeAutoUpdater.QuoteCliArg(ErgoPCConstants.VersaoPacote)).Trim();
                            bool swapQueued;
                            string swapMsg;
                            if (BridgeAutoUpdater.AplicarTrocaAtomicaOuDispararHelper(selfPath, staging, relaunchArgs, true,
                                    msg => Console.WriteLine(msg), out swapQueued, out swapMsg))
                            {
                                // Exits without running the bridge here; the relaunched copy
                                // receives --bridge and runs it.
                                return 0;
                            }
                            Console.WriteLine("[AVISO AUTO-UPDATE] Nao foi possivel aplicar troca antes da ponte: " + swapMsg);
                        }
                    }
                }

                // Blocks until the bridge returns; the run may leave a staged update path in opt
                // for the step below.
                int bridgeRc = BridgeRunnerEngine.ExecutarPonteLan(opt, stopEv, msg => Console.WriteLine(msg), null);

                // A staged update is applied only after the bridge stops, and only if its file
                // still exists.
                if (!string.IsNullOrEmpty(opt.PendingUpdateStagingPath) && File.Exists(opt.PendingUpdateStagingPath))
                {
                    string selfPath = Assembly.GetExecutingAssembly().Location;
                    List<string> relaunchList = new List<string>();
                    // Drops any earlier --updated-from and its value before appending the current
                    // one, e.g. --bridge --updated-from 1.0.120 becomes --bridge --updated-from
                    // 1.0.134.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (string.Equals(args[i], "--updated-from", StringComparison.OrdinalIgnoreCase))
                        {
                            i++;
                            continue;
                        }
                        relaunchList.Add(args[i]);
                    }
                    relaunchList.Add("--updated-from");
                    relaunchList.Add(ErgoPCConstants.VersaoPacote);
                    bool swapQueued;
                    string swapMsg;
                    BridgeAutoUpdater.AplicarTrocaAtomicaOuDispararHelper(selfPath, opt.PendingUpdateStagingPath,
                        BridgeAutoUpdater.JoinCliArgs(relaunchList.ToArray()), true,
                        msg => Console.WriteLine(msg), out swapQueued, out swapMsg);
                    if (!string.IsNullOrEmpty(swapMsg))
                    {
                        Console.WriteLine("[ERRO AUTO-UPDATE POS-PONTE] " + swapMsg);
                    }
                }
                // The bridge's own exit code is returned whatever the swap outcome.
                return bridgeRc;
            }

            Console.WriteLine("[AVISO] Parametro desconhecido. Use --help.");
            return 1;
        }
    }
}
