/*
 * Checks a LAN server for a newer agent build, downloads it, verifies it and puts it in place of
 * the running executable. ConsultarServidor fetches version metadata and flags an update only when
 * the server offers the agent with a SHA-256 and a higher version. BaixarEPrepararStaging
 * downloads to a staging file beside the executable, checks size, MZ header and hash, and runs it
 * with --self-test. AplicarTrocaAtomicaOuDispararHelper renames the current file to .old and the
 * staging file into its place. When a lock blocks the renames, it instead starts the staging
 * binary as a helper, passing the target path and this process ID. CleanupLeftoverUpdateFiles
 * deletes .old and staging leftovers, while version comparison and command-line quoting support
 * these steps.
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
    /// Carries the result of ConsultarServidor; ToJson serializes it.
    /// </summary>
    public class BridgeAutoUpdateInfo
    {
        public string VersaoLocal;
        public string VersaoServidor;
        public bool AgenteDisponivel;
        public string AgenteSha256;
        /// <summary>
        /// A value of 0 makes ValidarBytesExecutavelAgente skip its exact-size check.
        /// </summary>
        public int AgenteTamanhoBytes;
        /// <summary>
        /// Can be a path on the server or an absolute http or https URL; BaixarEPrepararStaging
        /// handles both.
        /// </summary>
        public string UrlAgenteRelativa;
        public bool AtualizacaoDisponivel;

        /// <summary>
        /// Keys come in a fixed order, with strings passed through MiniJsonHelper.Q and booleans
        /// through B. The size is written as a bare invariant-culture integer.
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

    /// <summary>
    /// BridgeAutoUpdater — atualização automática do agente via servidor LAN:
    /// verificação de versão SemVer, integridade SHA-256 e formatação de argv.
    /// </summary>
    public static class BridgeAutoUpdater
    {
        /// <summary>
        /// Faz parse de SemVer aceitando prefixo "v", sufixo de pré-release (-alpha)
        /// e metadados de build (+gh42) ignorados. Retorna null se inválido.
        /// </summary>
        public static int[] ParseSemVer(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string s = raw.Trim();
            // Only one leading "v" is removed. For example, " v1.2.3-beta+gh42 " becomes
            // "1.2.3-beta+gh42", then is cut at the dash to "1.2.3", and parses to [1,2,3].
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1).Trim();
            int dash = s.IndexOf('-');
            if (dash >= 0) s = s.Substring(0, dash);
            int plus = s.IndexOf('+');
            if (plus >= 0) s = s.Substring(0, plus);
            s = s.Trim();
            if (string.IsNullOrEmpty(s)) return null;

            // Any number of components is allowed. An empty or non-numeric part, as in "1..3", or
            // a negative value returns null.
            string[] parts = s.Split(new char[] { '.' });
            int[] nums = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                int val;
                if (!int.TryParse(parts[i].Trim(), out val) || val < 0) return null;
                nums[i] = val;
            }
            return nums;
        }

        /// <summary>
        /// Retorna +1 se vA &gt; vB, -1 se vA &lt; vB, 0 se iguais (SemVer tolerante).
        /// </summary>
        public static int CompareVersions(string vA, string vB)
        {
            int[] a = ParseSemVer(vA);
            int[] b = ParseSemVer(vB);
            // An unparsable version ranks below any parsable one, and two unparsable versions are
            // equal.
            if (a == null && b == null) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            // Missing components count as 0, so "1.2" equals "1.2.0". Components compare as
            // numbers, so "1.10" is greater than "1.9".
            int len = Math.Max(a.Length, b.Length);
            for (int i = 0; i < len; i++)
            {
                int ai = i < a.Length ? a[i] : 0;
                int bi = i < b.Length ? b[i] : 0;
                if (ai > bi) return 1;
                if (ai < bi) return -1;
            }
            return 0;
        }

        /// <summary>Calcula SHA-256 (hex maiúsculo, 64 chars) de um array de bytes.</summary>
        public static string ComputeSha256Hex(byte[] data)
        {
            if (data == null) return "";
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
            {
                byte[] h = sha.ComputeHash(data);
                // Uppercased to match the form ConsultarServidor stores in AgenteSha256.
                return MinedorPakArchive.BytesToHex(h).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Normalização de argv estilo MSVCRT (Command-line quoting).
        /// Preserva espaços embutidos envolvendo argumentos com "...".
        /// </summary>
        public static string QuoteCliArg(string arg)
        {
            // Null and empty both become a pair of quotes, so the argument survives as an empty
            // token.
            if (arg == null) return "\"\"";
            if (arg.Length == 0) return "\"\"";
            bool needsQuote = false;
            for (int i = 0; i < arg.Length; i++)
            {
                char ch = arg[i];
                // Only whitespace and quotes force quoting. Backslashes alone are literal outside
                // quotes, so such an argument is returned unchanged.
                if (char.IsWhiteSpace(ch) || ch == '"') { needsQuote = true; break; }
            }
            if (!needsQuote) return arg;

            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            int slashRun = 0;
            for (int i = 0; i < arg.Length; i++)
            {
                char c = arg[i];
                // Backslashes are counted rather than written, because the next character decides
                // how many to emit.
                if (c == '\\') { slashRun++; continue; }
                if (c == '"')
                {
                    // Before a quote, each backslash is doubled and one more escapes the quote.
                    // For example, a\"b becomes "a\\\"b".
                    sb.Append('\\', slashRun * 2 + 1);
                    sb.Append('"');
                    slashRun = 0;
                    continue;
                }
                // Backslashes that do not precede a quote are literal and are emitted once each.
                if (slashRun > 0) { sb.Append('\\', slashRun); slashRun = 0; }
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped. For example,
            // C:\my dir\ becomes "C:\my dir\\".
            if (slashRun > 0) sb.Append('\\', slashRun * 2);
            sb.Append('"');
            return sb.ToString();
        }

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

        /// <summary>Varre e remove resíduos antigos do padrão de Swap Atômico.</summary>
        public static void CleanupLeftoverUpdateFiles(string baseDir)
        {
            if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir)) return;
            try
            {
                // The pattern matches both a plain .old suffix and the numbered .old.<ticks> form.
                string[] oldFiles = Directory.GetFiles(baseDir, "WelveVo.exe.old*");
                for (int i = 0; i < oldFiles.Length; i++)
                {
                    try { File.Delete(oldFiles[i]); } catch { }
                }
                // The pattern matches WelveVo_new.exe and the tick-suffixed staging names.
                string[] newFiles = Directory.GetFiles(baseDir, "WelveVo_new*.exe");
                // The running staging copy (its --self-test or helper mode) is not its own leftover.
                string selfPath = Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location);
                for (int i = 0; i < newFiles.Length; i++)
                {
                    if (string.Equals(Path.GetFullPath(newFiles[i]), selfPath, StringComparison.OrdinalIgnoreCase)) continue;
                    try { File.Delete(newFiles[i]); } catch { }
                }
            }
            catch { }
        }

        /// <summary>GET HTTP que retorna o corpo da resposta em bytes.</summary>
        private static byte[] HttpGetBytes(string url, string token, string bridgeKey, int timeoutMs)
        {
            // Called before every request made here.
            ErgoPCConstants.ConfigureTlsSecurity();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // A null proxy sends the request directly, without the system proxy.
            req.Proxy = null;
            req.Method = "GET";
            // Timeout bounds getting the response, and ReadWriteTimeout bounds each read of the
            // body.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Headers["X-Minedor-Bridge"] = "1";
            req.Headers["X-Minedor-Agent-Version"] = ErgoPCConstants.VersaoPacote;
            if (!string.IsNullOrEmpty(token)) req.Headers["X-Session-Token"] = token;
            if (!string.IsNullOrEmpty(bridgeKey)) req.Headers["X-Minedor-Bridge-Key"] = bridgeKey;

            // A non-success HTTP status makes GetResponse throw WebException, which the callers'
            // catch blocks turn into an error message.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream st = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] chunk = new byte[16384];
                int n;
                while ((n = st.Read(chunk, 0, chunk.Length)) > 0) ms.Write(chunk, 0, n);
                return ms.ToArray();
            }
        }

        /// <summary>Consulta /api/ergopc13/instalador-info no Servidor LAN com timeout curto.</summary>
        public static bool ConsultarServidor(string servidorUrl, string token, string bridgeKey, out BridgeAutoUpdateInfo info, out string erro)
        {
            // Defaults are set before any network call, so a caller gets a filled object even when
            // the method returns false.
            info = new BridgeAutoUpdateInfo();
            info.VersaoLocal = ErgoPCConstants.VersaoPacote;
            info.VersaoServidor = "";
            info.AgenteDisponivel = false;
            info.AgenteSha256 = "";
            info.AgenteTamanhoBytes = 0;
            info.UrlAgenteRelativa = "/instalador/ergopc13/agente";
            info.AtualizacaoDisponivel = false;
            erro = null;

            // A null or blank URL falls back to the default. Trailing slashes are stripped so the
            // API path joins with a single slash.
            string baseUrl = (servidorUrl ?? ErgoPCConstants.DefaultServidorUrl).Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = ErgoPCConstants.DefaultServidorUrl;

            try
            {
                byte[] raw = HttpGetBytes(baseUrl + "/api/ergopc13/instalador-info", token, bridgeKey, 2500);
                string j = Encoding.UTF8.GetString(raw);
                info.VersaoServidor = (MiniJsonHelper.ExtractString(j, "versao", "") ?? "").Trim();
                bool disp = MiniJsonHelper.ExtractBool(j, "disponivel", false);
                // If "agente_disponivel" is missing, the value of "disponivel" is used, which
                // itself defaults to false.
                info.AgenteDisponivel = MiniJsonHelper.ExtractBool(j, "agente_disponivel", disp);
                info.AgenteSha256 = (MiniJsonHelper.ExtractString(j, "agente_sha256", "") ?? "").Trim().ToUpperInvariant();
                info.AgenteTamanhoBytes = MiniJsonHelper.ExtractInt(j, "agente_tamanho_bytes", 0);
                // A missing or blank value keeps the default path.
                string relPath = (MiniJsonHelper.ExtractString(j, "url_agente_relativa", "/instalador/ergopc13/agente") ?? "").Trim();
                if (!string.IsNullOrEmpty(relPath)) info.UrlAgenteRelativa = relPath;

                // For example, server "1.4.0" and local "1.3.9", with the agent offered and a hash
                // present, gives true. An equal or unparsable server version gives false.
                info.AtualizacaoDisponivel = info.AgenteDisponivel
                    && !string.IsNullOrEmpty(info.AgenteSha256)
                    && CompareVersions(info.VersaoServidor, info.VersaoLocal) > 0;
                return true;
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Valida os bytes baixados (tamanho + assinatura PE + SHA-256) sem mexer
        /// em disco. Expõe o SHA calculado informativamente em shaCalculado.
        /// </summary>
        public static bool ValidarBytesExecutavelAgente(byte[] raw, int expectedSize, string expectedSha256, out string shaCalculado, out string erro)
        {
            shaCalculado = "";
            erro = null;
            // Cheap checks come first: minimum length, exact size, then the header. The hash is
            // computed only after these pass.
            if (raw == null || raw.Length < 32768)
            {
                erro = "Arquivo executavel do agente truncado ou invalido (" + (raw == null ? 0 : raw.Length) + " bytes).";
                return false;
            }
            if (expectedSize > 0 && raw.Length != expectedSize)
            {
                erro = string.Format(CultureInfo.InvariantCulture,
                    "Tamanho do executavel divergente: esperado {0} B, recebido {1} B.", expectedSize, raw.Length);
                return false;
            }
            // An executable file must start with the bytes "MZ".
            if (raw[0] != 0x4D || raw[1] != 0x5A)
            {
                erro = "Assinatura PE/MZ invalida no executavel baixado.";
                return false;
            }
            shaCalculado = ComputeSha256Hex(raw);
            // A missing expected hash fails the check even though shaCalculado is already filled.
            if (string.IsNullOrEmpty(expectedSha256))
            {
                erro = "SHA-256 esperado ausente nos metadados do servidor.";
                return false;
            }
            // The expected value is trimmed and compared without regard to case.
            if (!string.Equals(shaCalculado, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                erro = string.Format(CultureInfo.InvariantCulture,
                    "Falha SHA-256 no Auto-Update (esperado={0}, obtido={1}).", expectedSha256.Trim().ToUpperInvariant(), shaCalculado);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Baixa o novo bin para o diretório do agente (_new.exe), valida
        /// SHA-256/tamanho e executa o bin externamente com --self-test.
        /// </summary>
        public static bool BaixarEPrepararStaging(
            string servidorUrl,
            BridgeAutoUpdateInfo info,
            string currentExePath,
            string token,
            string bridgeKey,
            Action<string> log,
            out string stagingExePath,
            out string erro)
        {
            stagingExePath = null;
            erro = null;
            if (info == null) { erro = "Metadados de atualizacao nulos."; return false; }

            string baseUrl = (servidorUrl ?? ErgoPCConstants.DefaultServidorUrl).Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(baseUrl)) baseUrl = ErgoPCConstants.DefaultServidorUrl;
            string rel = string.IsNullOrEmpty(info.UrlAgenteRelativa) ? "/instalador/ergopc13/agente" : info.UrlAgenteRelativa.Trim();
            // An absolute URL is used as-is; otherwise the path is joined to the base with one
            // slash. For example, base "B" and path "agente" give "B/agente".
            string downloadUrl = (rel.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || rel.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                ? rel
                : baseUrl + (rel.StartsWith("/") ? rel : "/" + rel);

            string exeDir = Path.GetDirectoryName(currentExePath);
            if (string.IsNullOrEmpty(exeDir)) exeDir = AppDomain.CurrentDomain.BaseDirectory;

            string newExePath = Path.Combine(exeDir, "WelveVo_new.exe");

            try
            {
                if (log != null) log(string.Format("[AUTO-UPDATE] Baixando v{0} de {1}...", info.VersaoServidor, downloadUrl));

                // The download gets 10 s, against 2.5 s for the metadata query.
                byte[] raw = HttpGetBytes(downloadUrl, token, bridgeKey, 10000);
                string sha;
                if (!ValidarBytesExecutavelAgente(raw, info.AgenteTamanhoBytes, info.AgenteSha256, out sha, out erro))
                    return false;
                // The hash is 64 hex characters once validation has passed, so taking 16
                // characters is within range.
                if (log != null) log(string.Format("[AUTO-UPDATE] Download verificado ({0} bytes | SHA-256={1}...).", raw.Length, sha.Substring(0, 16)));

                // If a stale staging file cannot be deleted, a name with a tick-count suffix is
                // used instead.
                try { if (File.Exists(newExePath)) File.Delete(newExePath); } catch { }
                if (File.Exists(newExePath))
                    newExePath = Path.Combine(exeDir, "WelveVo_new_" + Environment.TickCount.ToString(CultureInfo.InvariantCulture) + ".exe");

                File.WriteAllBytes(newExePath, raw);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = newExePath;
                psi.Arguments = "--self-test";
                psi.WorkingDirectory = exeDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process testProc = Process.Start(psi);
                try
                {
                    // The self-test has 8 s. On timeout the process is killed and the staging file
                    // deleted.
                    if (!testProc.WaitForExit(8000))
                    {
                        try { testProc.Kill(); } catch { }
                        erro = "Novo binario excedeu 8s no --self-test.";
                        try { File.Delete(newExePath); } catch { }
                        return false;
                    }
                    // A non-zero exit code rejects the build and deletes the staging file.
                    if (testProc.ExitCode != 0)
                    {
                        erro = string.Format(CultureInfo.InvariantCulture, "Novo binario falhou no --self-test (exit={0}).", testProc.ExitCode);
                        try { File.Delete(newExePath); } catch { }
                        return false;
                    }
                }
                finally { testProc.Dispose(); }

                if (log != null) log("[AUTO-UPDATE] Validacao previa --self-test no novo binario APROVADA (exit=0).");

                // Set only on success; AplicarTrocaAtomicaOuDispararHelper takes this path as its
                // staging file.
                stagingExePath = newExePath;
                return true;
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                // A failure while downloading, writing or starting the file still removes the
                // staging file.
                try { if (File.Exists(newExePath)) File.Delete(newExePath); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Substituição atômica do executável físico: rename atômico (2 renames) se
        /// disponível. Se falhar (lock de arquivo / AV), dispara o novo executável como
        /// helper externo com --apply-swap-from-temp.
        /// </summary>
        public static bool AplicarTrocaAtomicaOuDispararHelper(
            string currentExePath,
            string stagingExePath,
            string relaunchArgsJoined,
            bool relaunch,
            Action<string> log,
            out bool helperDisparadoExternamente,
            out string erro)
        {
            helperDisparadoExternamente = false;
            erro = null;
            if (string.IsNullOrEmpty(currentExePath) || string.IsNullOrEmpty(stagingExePath) || !File.Exists(stagingExePath))
            {
                erro = "Arquivo de staging para atualizacao nao encontrado.";
                return false;
            }

            string exeDir = Path.GetDirectoryName(currentExePath);
            if (string.IsNullOrEmpty(exeDir)) exeDir = AppDomain.CurrentDomain.BaseDirectory;

            // If an existing .old file cannot be deleted, a tick-suffixed name gives the first
            // rename a free target.
            string oldPath = currentExePath + ".old";
            try { if (File.Exists(oldPath)) File.Delete(oldPath); }
            catch
            {
                oldPath = currentExePath + ".old." + Environment.TickCount.ToString(CultureInfo.InvariantCulture);
            }

            bool oldMoved = false;
            try
            {
                // The current file is moved aside before the staging file takes its name. oldMoved
                // records whether the first rename must be undone after a failure.
                File.Move(currentExePath, oldPath);
                oldMoved = true;
                File.Move(stagingExePath, currentExePath);

                if (log != null) log("[AUTO-UPDATE] Troca atomica do executavel concluida com sucesso.");

                // Relaunch starts the new file with the given arguments. This process is not ended
                // here.
                if (relaunch)
                {
                    ProcessStartInfo next = new ProcessStartInfo();
                    next.FileName = currentExePath;
                    next.Arguments = relaunchArgsJoined ?? "";
                    next.WorkingDirectory = exeDir;
                    next.UseShellExecute = false;
                    Process.Start(next);
                    if (log != null) log("[AUTO-UPDATE] Nova instancia iniciada: " + currentExePath);
                }
                return true;
            }
            catch (Exception mvEx)
            {
                // If the first rename succeeded but the second failed, the old file is moved back
                // so the target path is not left empty.
                if (oldMoved && !File.Exists(currentExePath) && File.Exists(oldPath))
                {
                    try { File.Move(oldPath, currentExePath); } catch { }
                }
                // Only I/O and access errors lead to the helper; any other error returns false.
                bool isLocked = (mvEx is IOException) || (mvEx is UnauthorizedAccessException);
                if (!isLocked)
                {
                    erro = mvEx.Message;
                    return false;
                }

                try
                {
                    // The helper gets the target path and this process ID. Relaunch arguments go
                    // as Base64 of their UTF-8 bytes, so the joined string travels as one token
                    // whatever quotes it holds.
                    int myPid = Process.GetCurrentProcess().Id;
                    StringBuilder helperSb = new StringBuilder();
                    helperSb.Append("--apply-swap-from-temp");
                    helperSb.AppendFormat(CultureInfo.InvariantCulture, " --target {0}", QuoteCliArg(currentExePath));
                    helperSb.AppendFormat(CultureInfo.InvariantCulture, " --wait-pid {0}", myPid);
                    if (relaunch)
                    {
                        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(relaunchArgsJoined ?? ""));
                        helperSb.AppendFormat(" --relaunch-b64 {0}", QuoteCliArg(b64));
                    }

                    ProcessStartInfo hp = new ProcessStartInfo();
                    // The staging binary itself runs as the helper and stays where it is.
                    // CleanupLeftoverUpdateFiles skips it while it is the running file.
                    hp.FileName = stagingExePath;
                    hp.Arguments = helperSb.ToString();
                    hp.WorkingDirectory = exeDir;
                    hp.UseShellExecute = false;
                    hp.CreateNoWindow = true;
                    Process.Start(hp);
                    // True with this flag set means the files were not swapped yet; the helper
                    // performs the swap.
                    helperDisparadoExternamente = true;
                    if (log != null) log("[AUTO-UPDATE] Helper externo --apply-swap-from-temp disparado (encerrando instancia atual).");
                    return true;
                }
                catch (Exception helperEx)
                {
                    // Both the rename error and the helper error are kept in the message.
                    erro = mvEx.Message + " | Fallback helper falhou: " + helperEx.Message;
                    return false;
                }
            }
        }
    }
}
