/*
 * Checks a server for a newer build of the bridge executable, then downloads, verifies and
 * installs it in place of the running file. ConsultarServidor fills a BridgeAutoUpdateInfo, which
 * ToJson can serialize. BaixarEPrepararStaging reads that info, downloads the binary, validates it
 * with ValidarBytesExecutavelAgente and runs it with --self-test.
 * AplicarTrocaAtomicaOuDispararHelper then renames the files, or launches the staged binary as a
 * helper that waits for this process's PID. CleanupLeftoverUpdateFiles removes the .old and _new
 * files these steps leave behind, and InstallerExecutionOptions holds installer settings with
 * their defaults.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Carries update state between steps: ConsultarServidor fills it, and BaixarEPrepararStaging
    /// reads the download path, expected size, digest and server version from it.
    /// </summary>
    public class BridgeAutoUpdateInfo
    {
        public string VersaoLocal;
        public string VersaoServidor;
        public bool AgenteDisponivel;
        /// <summary>
        /// Uppercase hex digest from the server. When it is empty, AtualizacaoDisponivel stays
        /// false and ValidarBytesExecutavelAgente rejects any download.
        /// </summary>
        public string AgenteSha256;
        /// <summary>
        /// Expected byte count of the agent. A value of 0 turns off the exact-size check in
        /// ValidarBytesExecutavelAgente.
        /// </summary>
        public int AgenteTamanhoBytes;
        /// <summary>
        /// Either a path that is appended to the server base URL, or a full http/https URL that
        /// BaixarEPrepararStaging uses as is.
        /// </summary>
        public string UrlAgenteRelativa;
        public bool AtualizacaoDisponivel;

        /// <summary>
        /// Writes the fields in a fixed order under snake_case keys. Strings go through
        /// MiniJsonHelper.Q and bools through B. The size is a bare number formatted with invariant
        /// culture, so no locale separators appear.
        /// </summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append("{");
            sb.AppendFormat(CultureInfo.InvariantCulture, "\"versao_local\":{0},", MiniJsonHelper.Q(VersaoLocal));
            sb.AppendFormat(CultureInfo.InvariantCulture, "\"versao_servidor\":{0},", MiniJsonHelper.Q(VersaoServidor));
            sb.AppendFormat(CultureInfo.InvariantCulture, "\"agente_disponivel\":{0},", MiniJsonHelper.B(AgenteDisponivel));
            sb.AppendFormat(CultureInfo.InvariantCulture, "\"agente_sha256\":{0},", MiniJsonHelper.Q(AgenteSha256));
            sb.AppendFormat(CultureInfo.InvariantCulture, "\"agente_tamanho_bytes\":{0},", AgenteTamanhoBytes);
            sb.AppendFormat(CultureInfo.InvariantCulture, "\"url_agente_relativa\":{0},", MiniJsonHelper.Q(UrlAgenteRelativa));
            sb.AppendFormat(CultureInfo.InvariantCulture, "\"atualizacao_disponivel\":{0}", MiniJsonHelper.B(AtualizacaoDisponivel));
            sb.Append("}");
            return sb.ToString();
        }
    }

    public static class BridgeAutoUpdater
    {
        // =====================================================================
        // COMPARADOR SEMANTICO DE VERSOES (SEM DEPENDENCIA EXTERNA LEGACY)
        // =====================================================================
        public static int[] ParseSemVer(string raw)
        {
            // Null or empty input returns null, and CompareVersions ranks null below any version
            // it can parse.
            if (string.IsNullOrEmpty(raw)) return null;
            string cleaned = raw.Trim();
            // A leading "v" or "V" is dropped, so "v1.2.3" becomes "1.2.3".
            if (cleaned.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring(1).Trim();
            }
            // descarta sufixos de pre-release e build metadata para compare limpo numérico
            int dash = cleaned.IndexOf('-');
            // For example, "1.4.0-beta+7" becomes "1.4.0" after both cuts, so a pre-release
            // compares equal to its release.
            if (dash >= 0) cleaned = cleaned.Substring(0, dash);
            int plus = cleaned.IndexOf('+');
            if (plus >= 0) cleaned = cleaned.Substring(0, plus);
            cleaned = cleaned.Trim();
            // Input such as "v" or "-rc1" leaves nothing to parse and yields null.
            if (string.IsNullOrEmpty(cleaned)) return null;

            // Any number of components is accepted. One empty, non-numeric, negative or
            // int-overflowing component, such as in "1..2" or "1.x", makes the whole string
            // unparseable.
            string[] parts = cleaned.Split('.');
            int[] nums = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                int v;
                if (!int.TryParse(parts[i].Trim(), out v) || v < 0)
                {
                    return null;
                }
                nums[i] = v;
            }
            return nums;
        }

        /// <summary>
        /// Returns 1, -1 or 0. An unparseable version ranks below any parseable one, and two
        /// unparseable versions compare equal.
        /// </summary>
        public static int CompareVersions(string vA, string vB)
        {
            int[] a = ParseSemVer(vA);
            int[] b = ParseSemVer(vB);
            if (a == null && b == null) return 0;
            if (a == null) return -1;
            if (b == null) return 1;

            // The shorter array is padded with zeros, so "1.2" equals "1.2.0". The comparison is
            // numeric, so "1.10" against "1.9" gives 10 > 9 and returns 1.
            int len = Math.Max(a.Length, b.Length);
            for (int i = 0; i < len; i++)
            {
                int va = i < a.Length ? a[i] : 0;
                int vb = i < b.Length ? b[i] : 0;
                if (va > vb) return 1;
                if (va < vb) return -1;
            }
            return 0;
        }

        /// <summary>
        /// Produces 64 uppercase hex characters, matching the uppercased digest that
        /// ConsultarServidor stores. Null input returns an empty string.
        /// </summary>
        public static string ComputeSha256Hex(byte[] data)
        {
            if (data == null) return "";
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
            {
                byte[] hash = sha.ComputeHash(data);
                return MinedorPakArchive.BytesToHex(hash).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Quotes one argument using Windows command-line rules, where backslashes are literal
        /// except when they come before a double quote. Arguments without whitespace or quotes are
        /// returned unchanged. Null or empty becomes "" so the argument still keeps its position.
        /// </summary>
        public static string QuoteCliArg(string arg)
        {
            if (arg == null) return "\"\"";
            if (arg.Length == 0) return "\"\"";
            bool needsQuote = false;
            for (int i = 0; i < arg.Length; i++)
            {
                char c = arg[i];
                if (char.IsWhiteSpace(c) || c == '"')
                {
                    needsQuote = true;
                    break;
                }
            }
            if (!needsQuote) return arg;

            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            // Backslashes are counted rather than written, until the next character decides how
            // many must be emitted.
            int backslashes = 0;
            for (int i = 0; i < arg.Length; i++)
            {
                char c = arg[i];
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before a quote, the pending backslashes are doubled and one more escapes the
                    // quote. For example, a\"b becomes a, three backslashes, a quote, then b.
                    sb.Append('\\', (backslashes * 2) + 1);
                    sb.Append('"');
                    backslashes = 0;
                    continue;
                }
                // Backslashes not followed by a quote are copied literally, at their original
                // count.
                if (backslashes > 0)
                {
                    sb.Append('\\', backslashes);
                    backslashes = 0;
                }
                sb.Append(c);
            }
            if (backslashes > 0)
            {
                // Trailing backslashes are doubled so the closing quote is not escaped. For
                // example, C:\dir 1\ becomes "C:\dir 1\\" with the quotes added.
                sb.Append('\\', backslashes * 2);
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Separates arguments with single spaces, each quoted by QuoteCliArg. A null or empty
        /// array gives "", meaning no arguments.
        /// </summary>
        public static string JoinCliArgs(string[] args)
        {
            if (args == null || args.Length == 0) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(QuoteCliArg(args[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deletes leftovers of earlier updates: renamed backups and staging copies, including the
        /// tick-suffixed names. Each delete failure is swallowed on its own, so a still-locked file
        /// does not stop the rest. A missing directory just returns.
        /// </summary>
        public static void CleanupLeftoverUpdateFiles(string baseDir)
        {
            if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir)) return;
            try
            {
                // The pattern matches both ".old" and the ".old.<ticks>" name that
                // AplicarTrocaAtomicaOuDispararHelper uses when the plain backup can't be deleted.
                string[] oldFiles = Directory.GetFiles(baseDir, "WelreTecErgoPCBridge.exe.old*");
                for (int i = 0; i < oldFiles.Length; i++)
                {
                    try { File.Delete(oldFiles[i]); } catch { }
                }
                string[] newFiles = Directory.GetFiles(baseDir, "WelreTecErgoPCBridge_new*.exe");
                for (int i = 0; i < newFiles.Length; i++)
                {
                    try { File.Delete(newFiles[i]); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends a GET with the bridge headers and buffers the whole body in memory. timeoutMs
        /// applies both to getting the response and to each read. Failures surface as exceptions,
        /// which callers catch and turn into erro.
        /// </summary>
        private static byte[] HttpGetBytes(string url, string token, string bridgeKey, int timeoutMs)
        {
            ErgoPCConstants.ConfigureTlsSecurity();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // With no proxy set, requests ignore the system proxy settings.
            req.Proxy = null;
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Headers["X-Minedor-Bridge"] = "1";
            req.Headers["X-Minedor-Agent-Version"] = ErgoPCConstants.VersaoPacote;
            // The session token and bridge key headers are sent only when they are non-empty.
            if (!string.IsNullOrEmpty(token))
            {
                req.Headers["X-Session-Token"] = token;
            }
            if (!string.IsNullOrEmpty(bridgeKey))
            {
                req.Headers["X-Minedor-Bridge-Key"] = bridgeKey;
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[16384];
                int read;
                while ((read = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Fills info with defaults first, so on failure the caller still gets the local version
        /// and AtualizacaoDisponivel false, with erro holding the exception message. Returns true
        /// once the server has answered and its fields have been read.
        /// </summary>
        public static bool ConsultarServidor(string servidorUrl, string token, string bridgeKey, out BridgeAutoUpdateInfo info, out string erro)
        {
            info = new BridgeAutoUpdateInfo();
            info.VersaoLocal = ErgoPCConstants.VersaoPacote;
            info.VersaoServidor = "";
            info.AgenteDisponivel = false;
            info.AgenteSha256 = "";
            info.AgenteTamanhoBytes = 0;
            info.UrlAgenteRelativa = "/instalador/ergopc13/agente";
            info.AtualizacaoDisponivel = false;
            erro = null;

            // A null URL falls back to the default, and whitespace-only input also falls back to
            // it. Trailing slashes are trimmed so the path join yields a single slash.
            string baseUrl = (servidorUrl ?? ErgoPCConstants.DefaultServidorUrl).Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = ErgoPCConstants.DefaultServidorUrl;

            try
            {
                // Uses a short 2.5-second timeout.
                byte[] rawJsonBytes = HttpGetBytes(baseUrl + "/api/ergopc13/instalador-info", token, bridgeKey, 2500);
                string json = Encoding.UTF8.GetString(rawJsonBytes);
                info.VersaoServidor = (MiniJsonHelper.ExtractString(json, "versao", "") ?? "").Trim();
                bool avisoDisponivel = MiniJsonHelper.ExtractBool(json, "disponivel", false);
                // When "agente_disponivel" is absent, the value of "disponivel" is used instead.
                info.AgenteDisponivel = MiniJsonHelper.ExtractBool(json, "agente_disponivel", avisoDisponivel);
                info.AgenteSha256 = (MiniJsonHelper.ExtractString(json, "agente_sha256", "") ?? "").Trim().ToUpperInvariant();
                info.AgenteTamanhoBytes = MiniJsonHelper.ExtractInt(json, "agente_tamanho_bytes", 0);
                string urlRel = (MiniJsonHelper.ExtractString(json, "url_agente_relativa", "/instalador/ergopc13/agente") ?? "").Trim();
                // An empty value keeps the default download path.
                if (!string.IsNullOrEmpty(urlRel)) info.UrlAgenteRelativa = urlRel;

                // An update is offered only when the agent is available, a digest was supplied,
                // and the server version is strictly newer. For example, "1.3.0" against a local
                // "1.2.9" gives 1, so true. An empty server version is unparseable, gives -1, and
                // yields false.
                info.AtualizacaoDisponivel = info.AgenteDisponivel &&
                                             !string.IsNullOrEmpty(info.AgenteSha256) &&
                                             BridgeAutoUpdater.CompareVersions(info.VersaoServidor, info.VersaoLocal) > 0;
                return true;
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure: a 32768-byte minimum, the exact
        /// expected size when above 0, the MZ header, then the digest. shaCalculado is filled only
        /// once the size and header checks pass.
        /// </summary>
        public static bool ValidarBytesExecutavelAgente(byte[] raw, int expectedSize, string expectedSha256, out string shaCalculado, out string erro)
        {
            shaCalculado = "";
            erro = null;
            // The minimum size rejects short responses and also guarantees that raw[0] and raw[1]
            // exist.
            if (raw == null || raw.Length < 32768)
            {
                erro = "Arquivo executavel do agente truncado ou invalido (" + (raw == null ? 0 : raw.Length) + " bytes).";
                return false;
            }
            if (expectedSize > 0 && raw.Length != expectedSize)
            {
                erro = string.Format(CultureInfo.InvariantCulture,
                    "Tamanho do executavel divergente: esperado {0} B, recebido {1} B.",
                    expectedSize, raw.Length);
                return false;
            }
            if (raw[0] != (byte)'M' || raw[1] != (byte)'Z')
            {
                erro = "Assinatura PE/MZ invalida no executavel baixado.";
                return false;
            }
            shaCalculado = ComputeSha256Hex(raw);
            // A missing expected digest is treated as a failure, not as a reason to skip the
            // check.
            if (string.IsNullOrEmpty(expectedSha256))
            {
                erro = "SHA-256 esperado ausente nos metadados do servidor.";
                return false;
            }
            if (!string.Equals(shaCalculado, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                erro = string.Format(CultureInfo.InvariantCulture,
                    "Falha SHA-256 no Auto-Update (esperado={0}, obtido={1}).",
                    expectedSha256.Trim().ToUpperInvariant(), shaCalculado);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Downloads the agent, validates it, writes it next to the current executable, and runs it
        /// with --self-test. On success stagingExePath is ready for
        /// AplicarTrocaAtomicaOuDispararHelper. On failure, erro is set and the staging file is
        /// removed where possible.
        /// </summary>
        public static bool BaixarEPrepararStaging(string servidorUrl, BridgeAutoUpdateInfo info, string currentExePath, string token, string bridgeKey, Action<string> log, out string stagingExePath, out string erro)
        {
            stagingExePath = null;
            erro = null;
            if (info == null)
            {
                erro = "Metadados de atualizacao nulos.";
                return false;
            }

            string baseUrl = (servidorUrl ?? ErgoPCConstants.DefaultServidorUrl).Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = ErgoPCConstants.DefaultServidorUrl;
            string relativePath = string.IsNullOrEmpty(info.UrlAgenteRelativa) ? "/instalador/ergopc13/agente" : info.UrlAgenteRelativa.Trim();
            // For example, "instalador/x" becomes base + "/instalador/x", while an absolute
            // http(s) value is used verbatim.
            string downloadUrl = (relativePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                 relativePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                                ? relativePath
                                : baseUrl + (relativePath.StartsWith("/") ? relativePath : "/" + relativePath);

            // Staging goes in the same directory as the current executable, so the later File.Move
            // renames within one folder.
            string currentDir = Path.GetDirectoryName(currentExePath);
            if (string.IsNullOrEmpty(currentDir)) currentDir = AppDomain.CurrentDomain.BaseDirectory;
            string stagingDownloadName = Path.Combine(currentDir, "WelreTecErgoPCBridge_new.exe");

            try
            {
                if (log != null) log(string.Format("[AUTO-UPDATE] Baixando v{0} de {1}...", info.VersaoServidor, downloadUrl));
                // Uses a 10-second timeout, longer than the metadata query.
                byte[] data = HttpGetBytes(downloadUrl, token, bridgeKey, 10000);

                string sha;
                if (!BridgeAutoUpdater.ValidarBytesExecutavelAgente(data, info.AgenteTamanhoBytes, info.AgenteSha256, out sha, out erro))
                {
                    return false;
                }
                // After validation, sha holds 64 characters, so taking the first 16 is within
                // range.
                if (log != null) log(string.Format("[AUTO-UPDATE] Download verificado ({0} bytes | SHA-256={1}...).", data.Length, sha.Substring(0, 16)));

                try { if (File.Exists(stagingDownloadName)) File.Delete(stagingDownloadName); } catch { }
                // If a stale staging file could not be deleted, a TickCount-suffixed name is used
                // instead. CleanupLeftoverUpdateFiles also matches that name.
                if (File.Exists(stagingDownloadName))
                {
                    stagingDownloadName = Path.Combine(currentDir, "WelreTecErgoPCBridge_new_" + Environment.TickCount.ToString(CultureInfo.InvariantCulture) + ".exe");
                }

                File.WriteAllBytes(stagingDownloadName, data);

                // Validação prévia: self-test antes da troca
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = stagingDownloadName;
                psi.Arguments = "--self-test";
                psi.WorkingDirectory = currentDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // The new binary runs without a window in the current directory and must exit with
                // 0 within 8 seconds.
                using (Process proc = Process.Start(psi))
                {
                    // On timeout the process is killed and the staged file deleted, so no
                    // unverified binary is left for the swap.
                    if (!proc.WaitForExit(8000))
                    {
                        try { proc.Kill(); } catch { }
                        erro = "Novo binario excedeu 8s no --self-test.";
                        try { File.Delete(stagingDownloadName); } catch { }
                        return false;
                    }
                    if (proc.ExitCode != 0)
                    {
                        erro = string.Format(CultureInfo.InvariantCulture, "Novo binario falhou no --self-test (exit={0}).", proc.ExitCode);
                        try { File.Delete(stagingDownloadName); } catch { }
                        return false;
                    }
                }
                if (log != null) log("[AUTO-UPDATE] Validacao previa --self-test no novo binario APROVADA (exit=0).");

                stagingExePath = stagingDownloadName;
                return true;
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                try { if (File.Exists(stagingDownloadName)) File.Delete(stagingDownloadName); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Replaces the current executable with the staged one. It first tries two renames from
        /// this process. On a lock-type error it launches the staged binary as a helper with the
        /// target path and this PID, and sets helperDisparadoExternamente so the caller knows to
        /// exit. Returns true on both paths.
        /// </summary>
        public static bool AplicarTrocaAtomicaOuDispararHelper(string currentExePath, string stagingExePath, string relaunchArgsJoined, bool relaunch, Action<string> log, out bool helperDisparadoExternamente, out string erro)
        {
            helperDisparadoExternamente = false;
            erro = null;
            if (string.IsNullOrEmpty(currentExePath) || string.IsNullOrEmpty(stagingExePath) || !File.Exists(stagingExePath))
            {
                erro = "Arquivo de staging para atualizacao nao encontrado.";
                return false;
            }

            string currentDir = Path.GetDirectoryName(currentExePath);
            if (string.IsNullOrEmpty(currentDir)) currentDir = AppDomain.CurrentDomain.BaseDirectory;

            // This is the backup name. If an existing .old file can't be deleted, a tick-suffixed
            // name is used instead.
            string oldExeBak = currentExePath + ".old";
            try
            {
                if (File.Exists(oldExeBak)) File.Delete(oldExeBak);
            }
            catch
            {
                oldExeBak = currentExePath + ".old." + Environment.TickCount.ToString(CultureInfo.InvariantCulture);
            }

            bool movedCurrentToOld = false;
            try
            {
                // 1) Tenta troca atômica direta (happy path sem file lock)
                File.Move(currentExePath, oldExeBak);
                movedCurrentToOld = true;
                // If this second move fails, the catch block moves the backup back.
                File.Move(stagingExePath, currentExePath);
                if (log != null) log("[AUTO-UPDATE] Troca atomica do executavel concluida com sucesso.");

                // When relaunch is set, the replaced executable starts with the joined arguments.
                // This method does not end the current process.
                if (relaunch)
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = currentExePath;
                    psi.Arguments = relaunchArgsJoined ?? "";
                    psi.WorkingDirectory = currentDir;
                    psi.UseShellExecute = false;
                    Process.Start(psi);
                    if (log != null) log("[AUTO-UPDATE] Nova instancia iniciada: " + currentExePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Rolls back so the target path is not left empty when the current file was moved
                // but the new one did not arrive.
                if (movedCurrentToOld && !File.Exists(currentExePath) && File.Exists(oldExeBak))
                {
                    try { File.Move(oldExeBak, currentExePath); } catch { }
                }
                // Only IOException and UnauthorizedAccessException lead to the helper. Any other
                // exception returns false with its message.
                bool isLock = ex is IOException || ex is UnauthorizedAccessException;
                if (!isLock) { erro = ex.Message; return false; }

                // 2) Arquivo está travado por esta instância. Dispara helper externo headless para aguardar o encerramento e fazer a troca.
                try
                {
                    int selfPid = Process.GetCurrentProcess().Id;
                    StringBuilder helperArgs = new StringBuilder();
                    helperArgs.Append("--apply-swap-from-temp");
                    helperArgs.AppendFormat(CultureInfo.InvariantCulture, " --target {0}", QuoteCliArg(currentExePath));
                    helperArgs.AppendFormat(CultureInfo.InvariantCulture, " --wait-pid {0}", selfPid);
                    if (relaunch)
                    {
                        // The relaunch arguments are Base64-encoded so their quotes and spaces
                        // survive being nested inside one argument.
                        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(relaunchArgsJoined ?? ""));
                        helperArgs.AppendFormat(" --relaunch-b64 {0}", QuoteCliArg(b64));
                    }

                    ProcessStartInfo psiHelper = new ProcessStartInfo();
                    // The helper is the staged binary itself, so it must handle
                    // --apply-swap-from-temp, --target, --wait-pid and --relaunch-b64.
                    psiHelper.FileName = stagingExePath;
                    psiHelper.Arguments = helperArgs.ToString();
                    psiHelper.WorkingDirectory = currentDir;
                    psiHelper.UseShellExecute = false;
                    psiHelper.CreateNoWindow = true;
                    Process.Start(psiHelper);

                    helperDisparadoExternamente = true;
                    if (log != null) log("[AUTO-UPDATE] Helper externo --apply-swap-from-temp disparado (encerrando instancia atual).");
                    return true;
                }
                catch (Exception exHelper)
                {
                    erro = ex.Message + " | Fallback helper falhou: " + exHelper.Message;
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Holds installer settings. The constructor sets the defaults, while the Force and Skip flags
    /// stay false and ResultLogFile stays null unless they are assigned.
    /// </summary>
    internal class InstallerExecutionOptions
    {
        public string InstallDir;
        public string ServidorUrl;
        public string EstacaoId;
        public string EcgModo;
        public string EcgCom;
        public string EsteiraModelo;
        public string EsteiraCom;
        public bool InstallDriverUsbEcg;
        public bool InstallDriverCenturion300;
        public bool InstallAgenteWelreTec;
        public bool ConfigurarHosts;
        public bool CriarAtalho;
        public bool ForceDrivers;
        public bool ForceDriverUsbEcg;
        public bool ForceDriverCenturion300;
        public bool SkipDrivers;
        public bool SkipHosts;
        public bool SkipShortcuts;
        public bool PreservarConfigExistente;
        public string ResultLogFile;

        public InstallerExecutionOptions()
        {
            InstallDir = ErgoPCConstants.DefaultInstallDir;
            ServidorUrl = ErgoPCConstants.DefaultServidorUrl;
            EstacaoId = ErgoPCConstants.DefaultEstacaoId;
            EcgModo = ErgoPCConstants.DefaultEcgModo;
            // COM port fields start as empty strings, not null.
            EcgCom = "";
            EsteiraModelo = ErgoPCConstants.DefaultEsteiraModelo;
            EsteiraCom = "";
            InstallDriverUsbEcg = true;
            InstallDriverCenturion300 = true;
            InstallAgenteWelreTec = true;
            ConfigurarHosts = true;
            CriarAtalho = true;
            PreservarConfigExistente = false;
        }
    }
}
