/*
 * Serves as the entry point for the station installer. With no arguments it runs the wizard form.
 * Otherwise it attaches a console and picks one mode by checking flags in a fixed order: help,
 * bundle verification, environment audit, then silent or elevated install. The install path starts
 * from the existing station config, or from values read from WinEPC.ini or the registry when there
 * is none. Station values given on the command line override that baseline, and the merged options
 * go to the engine. The engine's code becomes the process exit code, and its log can be saved to a
 * file.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Minedor.WelreTec.ErgoPC13
{
    internal static class Program
    {
        /// <summary>
        /// Returns the token after the first case-insensitive match of flag. The loop stops one
        /// short of the end, so a flag given as the last argument has no value and yields defVal.
        /// The next token is returned even if it is another flag; for example, "--estacao --json"
        /// gives "--json".
        /// </summary>
        private static string GetArgValue(string[] args, string flag, string defVal)
        {
            for (int a = 0; a < args.Length - 1; a++)
            {
                if (string.Equals(args[a], flag, StringComparison.OrdinalIgnoreCase))
                    return args[a + 1];
            }
            return defVal;
        }

        /// <summary>
        /// Matches the flag at any position, including where it sits as another flag's value.
        /// </summary>
        private static bool HasFlag(string[] args, string flag)
        {
            for (int a = 0; a < args.Length; a++)
            {
                if (string.Equals(args[a], flag, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // A null array is treated like an empty one, and the form runs modally until closed.
            if (args == null || args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new InstallerMainForm());
                return 0;
            }

            // Runs before any Console output so the command-line modes below can print their
            // messages.
            CliConsoleHelper.EnsureAttached(false);

            // Only the first matching mode runs; for example, "--audit --silent" performs just the
            // audit.
            if (HasFlag(args, "--help") || HasFlag(args, "-h"))
            {
                Console.WriteLine("Instalador_WelreTec_ErgoPC13_Estacao.exe v1.0.134");
                Console.WriteLine("  (sem argumentos)       Abre assistente grafico com auto-deteccao do ErgoPC");
                Console.WriteLine("  --verify-bundle        Valida SHA-256 dos arquivos embarcados (sem Firebird 2.0)");
                Console.WriteLine("  --audit [--json] [--winepc-ini PATH]  Audita drivers, WinEPC.ini, COMs e servidor");
                Console.WriteLine("  --silent [opcoes]      Executa instalacao idempotente automatica sem GUI");
                Console.WriteLine("    Opcoes: --install-dir PATH --estacao ID --ecg-modo MODO --ecg-com COM");
                Console.WriteLine("            --esteira-modelo MOD --esteira-com COM --servidor URL");
                Console.WriteLine("            --force-drivers --skip-drivers --skip-hosts --skip-shortcuts");
                return 0;
            }

            if (HasFlag(args, "--verify-bundle"))
            {
                // The verification result becomes the process exit code, so the whole bundle check
                // has one pass or fail outcome.
                return InstallerEngine.VerificarPacoteEmbarcado(delegate(string m) { Console.WriteLine(m); });
            }

            if (HasFlag(args, "--audit"))
            {
                string installDir = GetArgValue(args, "--install-dir", ErgoPCConstants.DefaultInstallDir);
                // When these flags are absent, null is passed through and the auditor decides how
                // to locate the server and the ini file.
                string servidor = GetArgValue(args, "--servidor", null);
                string winEpcIni = GetArgValue(args, "--winepc-ini", null);
                ErgoPCAuditReport report = ErgoPCEnvironmentAuditor.Auditar(installDir, servidor, winEpcIni);
                if (HasFlag(args, "--json"))
                    Console.WriteLine(report.ToJson());
                else
                    Console.WriteLine(ErgoPCEnvironmentAuditor.FormatarTextoResumo(report));
                // The audit always exits 0, whatever it reports.
                return 0;
            }

            // Both flags build the same options, but "--elevated-apply" later replaces the skip
            // flags with explicit opt-in install flags.
            if (HasFlag(args, "--silent") || HasFlag(args, "--elevated-apply"))
            {
                InstallerExecutionOptions opts = new InstallerExecutionOptions();
                opts.InstallDir = GetArgValue(args, "--install-dir", ErgoPCConstants.DefaultInstallDir);

                // Ler config existente como baseline — --silent sem flags de estacao
                // nao deve zerar estacao_config.json.
                bool argServidor     = !string.IsNullOrEmpty(GetArgValue(args, "--servidor",      ""));
                // A flag counts as given only if a non-empty token follows it, so a trailing
                // "--estacao" with no value leaves the baseline untouched.
                bool argEstacao      = !string.IsNullOrEmpty(GetArgValue(args, "--estacao",       ""));
                bool argEcgModo      = !string.IsNullOrEmpty(GetArgValue(args, "--ecg-modo",      ""));
                bool argEcgCom       = !string.IsNullOrEmpty(GetArgValue(args, "--ecg-com",       ""));
                bool argEsteiraMod   = !string.IsNullOrEmpty(GetArgValue(args, "--esteira-modelo",""));
                bool argEsteiraCom   = !string.IsNullOrEmpty(GetArgValue(args, "--esteira-com",   ""));

                string configPath = Path.Combine(opts.InstallDir, "estacao_config.json");
                bool hasExistingConfig = File.Exists(configPath);
                EstacaoLocalConfig cfgBase = hasExistingConfig
                    ? EstacaoLocalConfig.LoadOrDefault(configPath)
                    : new EstacaoLocalConfig();

                // With no config file, WinEPC.ini takes precedence and the registry is read only
                // when the ini is not found. Both sources are read up front either way.
                if (!hasExistingConfig)
                {
                    WinEpcIniAuditInfo ini = ErgoPCEnvironmentAuditor.LerWinEpcIni(null, null);
                    ErgoControlRegistryAuditInfo ec = ErgoPCEnvironmentAuditor.LerErgoControlRegistry();
                    if (ini.Encontrado)
                    {
                        // ECG mode is always copied from a found ini, while ports and treadmill
                        // model replace defaults only when non-empty.
                        cfgBase.EcgModo = ini.EcgModoSugerido;
                        if (!string.IsNullOrEmpty(ini.EcgPortaCom))
                            cfgBase.EcgPortaCom = ini.EcgPortaCom;
                        if (!string.IsNullOrEmpty(ini.EsteiraModeloSugerido))
                            cfgBase.EsteiraModelo = ini.EsteiraModeloSugerido;
                        if (!string.IsNullOrEmpty(ini.EsteiraPortaCom))
                            cfgBase.EsteiraPortaCom = ini.EsteiraPortaCom;
                    }
                    else if (ec.Encontrado)
                    {
                        // Registry-only detection means there is no ECG configuration, so the mode
                        // is fixed to treadmill only.
                        cfgBase.EcgModo = "SOMENTE_ERGOMETRO";
                        cfgBase.EsteiraModelo = ec.EsteiraModeloSugerido;
                        if (!string.IsNullOrEmpty(ec.PortaCom))
                            cfgBase.EsteiraPortaCom = ec.PortaCom;
                    }
                }

                // Each field takes the command-line value when present, otherwise the baseline.
                // The fallback passed to GetArgValue is not reached, because the presence check
                // already proved a value exists.
                opts.ServidorUrl    = argServidor   ? GetArgValue(args, "--servidor",      cfgBase.ServidorUrl)    : cfgBase.ServidorUrl;
                opts.EstacaoId      = argEstacao    ? GetArgValue(args, "--estacao",       cfgBase.EstacaoId)      : cfgBase.EstacaoId;
                opts.EcgModo        = argEcgModo    ? GetArgValue(args, "--ecg-modo",      cfgBase.EcgModo)        : cfgBase.EcgModo;
                opts.EcgCom         = argEcgCom     ? GetArgValue(args, "--ecg-com",       cfgBase.EcgPortaCom)    : cfgBase.EcgPortaCom;
                opts.EsteiraModelo  = argEsteiraMod ? GetArgValue(args, "--esteira-modelo",cfgBase.EsteiraModelo)   : cfgBase.EsteiraModelo;
                opts.EsteiraCom     = argEsteiraCom ? GetArgValue(args, "--esteira-com",   cfgBase.EsteiraPortaCom): cfgBase.EsteiraPortaCom;
                // The config is preserved only when it exists, no station flag was given, and this
                // is not an elevated run. For example, "--silent --ecg-com COM3" with an existing
                // config sets this to false, and the merged options are applied.
                opts.PreservarConfigExistente = hasExistingConfig
                    && !argServidor && !argEstacao && !argEcgModo && !argEcgCom
                    && !argEsteiraMod && !argEsteiraCom
                    && !HasFlag(args, "--elevated-apply");
                opts.ForceDrivers   = HasFlag(args, "--force-drivers");
                opts.ForceDriverUsbEcg    = HasFlag(args, "--force-usb-ecg");
                opts.ForceDriverCenturion300 = HasFlag(args, "--force-c300");
                opts.SkipDrivers    = HasFlag(args, "--skip-drivers");
                opts.SkipHosts      = HasFlag(args, "--skip-hosts");
                opts.SkipShortcuts  = HasFlag(args, "--skip-shortcuts");
                opts.ResultLogFile  = GetArgValue(args, "--result-log", "");

                // This overrides any "--skip-*" flags read above. For example, "--elevated-apply
                // --install-c300" gives SkipDrivers false, SkipHosts true and SkipShortcuts true.
                if (HasFlag(args, "--elevated-apply"))
                {
                    opts.InstallAgenteWelreTec = HasFlag(args, "--install-agente");
                    opts.InstallDriverUsbEcg   = HasFlag(args, "--install-usb-ecg");
                    opts.InstallDriverCenturion300 = HasFlag(args, "--install-c300");
                    opts.ConfigurarHosts       = HasFlag(args, "--config-hosts");
                    opts.CriarAtalho           = HasFlag(args, "--create-shortcut");
                    opts.SkipDrivers = !opts.InstallDriverUsbEcg && !opts.InstallDriverCenturion300;
                    opts.SkipHosts   = !opts.ConfigurarHosts;
                    opts.SkipShortcuts = !opts.CriarAtalho;
                }

                StringBuilder logBuf = new StringBuilder();
                // Each engine message is both printed and buffered, so the full log can be written
                // after the run ends.
                int code = InstallerEngine.ExecutarInstalacao(opts, delegate(string m)
                {
                    Console.WriteLine(m);
                    logBuf.AppendLine(m);
                });
                if (!string.IsNullOrEmpty(opts.ResultLogFile))
                {
                    // The log is written as UTF-8 without a byte-order mark. Write failures are
                    // swallowed, so the exit code stays the engine's result.
                    try { File.WriteAllText(opts.ResultLogFile, logBuf.ToString(), new UTF8Encoding(false)); }
                    catch { /* ignorar */ }
                }
                return code;
            }

            // Any argument set that matches no mode ends here with exit code 1.
            Console.WriteLine("[AVISO] Parametro desconhecido. Use --help.");
            return 1;
        }
    }
}
