/*
 * Gathers station-wide defaults, device protocol values and small helpers used across the
 * installer. The model and ECG mode normalizers take free-form text from users or older config
 * files and always map it to one entry of the supported option lists, falling back to the
 * defaults, so saved settings stay within a closed set. CliConsoleHelper gives a Windows Forms
 * process a console for command-line output. MiniJsonHelper writes and reads the flat JSON used by
 * the station config with string building and regular expressions rather than a full parser, and
 * its readers return the caller's default whenever a key is missing or malformed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Constantes globais compartilhadas das estações ErgoPC.
    /// </summary>
    public static class ErgoPCConstants
    {
        // VERSAO DO PACOTE INSTALADOR
        public const string VersaoPacote = "1.0.134";
        /// <summary>
        /// Manifest resource name looked up by OpenEmbeddedPakStream; it must equal the embedded
        /// resource's logical name exactly, or that call yields null and manifest reading throws.
        /// </summary>
        public const string ResourcePakName = "MinedorErgoPC13Bundle.pak";

        // Defaults de destino / servidor
        public const string DefaultInstallDir = @"C:\Minedor\WelreTecErgoPC";
        /// <summary>
        /// Default server used by a fresh EstacaoLocalConfig and kept when the config file lacks
        /// the key; it repeats the address held in HostsIpLan, so changing one does not change the
        /// other.
        /// </summary>
        public const string DefaultServidorUrl = "http://192.168.15.198:8088";
        public const string DefaultEstacaoId = "SALA_ERGO_01";
        /// <summary>
        /// Fallback for both model normalizers: null input, unknown text and unmapped numeric codes
        /// all end here, so it must stay a member of ModelosEsteira.
        /// </summary>
        public const string DefaultEsteiraModelo = "CENTURION_200";
        /// <summary>
        /// Returned by NormalizeEcgModo for null or unrecognized input, including this very text,
        /// which matches none of the earlier checks there.
        /// </summary>
        public const string DefaultEcgModo = "SERIAL_AUTO";
        public const string HostsHostName = "hub.ergometria.example";
        public const string HostsIpLan = "192.168.15.198";

        public const string ShortcutName = "WelreTec - Ponte Sala Ergometria.lnk";

        // Vendor ID / Product IDs do aparelho ExpPro Micromed.
        public const string MicromedVid = "14e6";
        /// <summary>
        /// VID and PIDs are kept as four lowercase hex digits without a prefix.
        /// </summary>
        public const string MicromedEcgPid = "0004";
        public const string MicromedCenturion300Pid = "0005";
        /// <summary>
        /// Two parameter sets sit side by side: 230400 baud, 600 Hz and 20-byte frames, and 57600
        /// baud, 300 Hz and 14-byte frames; keep each set consistent when changing one value.
        /// </summary>
        public const int MicromedBaudRate = 230400;
        public const int MicromedFsNativeHz = 600;
        public const int MicromedFrameBytes = 20;
        public const int MicromedSerialBaudRate = 57600;
        public const int MicromedFsSerialHz = 300;
        public const int MicromedSerialFrameBytes = 14;
        public const int MicromedAdcMidpoint = 2048;
        public const int MicromedNominalDelta1mV = 200;

        public static readonly Guid SiUsbXpGuid = new Guid("3c5e1462-5695-4e18-876b-f3f3d08aaf18");
        /// <summary>
        /// Each command is a single byte held in a shared static array; readonly only fixes the
        /// reference, so writing into an array changes it for every later caller.
        /// </summary>
        public static readonly byte[] CmdPing = new byte[] { (byte)'I' };
        public static readonly byte[] CmdEchoE = new byte[] { (byte)'E' };
        public static readonly byte[] CmdCalMux = new byte[] { (byte)'C' };
        public static readonly byte[] CmdStartStream = new byte[] { (byte)'O' };
        public static readonly byte[] CmdStopStream = new byte[] { (byte)'P' };
        public static readonly byte[] CmdModeUsbAcq = new byte[] { (byte)'A' };
        public static readonly byte[] CmdModeZero = new byte[] { (byte)'B' };
        public static readonly byte[] CmdModeCal1mV = new byte[] { (byte)'U' };
        public static readonly byte[] CmdCalPre = new byte[] { (byte)'S' };
        public static readonly byte[] CmdCalZeroStab = new byte[] { (byte)'Z' };
        public static readonly byte[] CmdCalFail = new byte[] { (byte)'F' };
        public static readonly byte[] CmdCalOk = new byte[] { (byte)'G' };
        public static readonly byte[] CmdSatRecovery = new byte[] { (byte)'J' };
        public static readonly byte[] CmdSatNormal = new byte[] { (byte)'K' };

        // Ordem física dos 9 leads elétricos.
        public static readonly string[] PhysicalLeads9 = new string[] { "DI", "DII", "CM5", "V1", "V2", "V3", "V4", "V5", "V6" };
        // Ordem de exibição/saída final dos 13 leads completos.
        public static readonly string[] Leads13Names = new string[] { "DI", "DII", "DIII", "aVR", "aVL", "aVF", "V1", "V2", "V3", "V4", "V5", "V6", "CM5" };

        // Listas de opções suportadas.
        public static readonly string[] ModelosEsteira = new string[] { "CENTURION_200", "INBRAMED_ATL", "INBRAMED_SUPER_ATL", "INBRAMED_KT", "CENTURION_300", "INBRAMED_CG04", "INBRAMED_CG08", "INBRAMED_CG12", "MANUAL" };
        /// <summary>
        /// Every value the model and ECG normalizers can return appears in ModelosEsteira or
        /// ModosEcg, so these lists and the normalizers must be edited together.
        /// </summary>
        public static readonly string[] ModosEcg = new string[] { "SERIAL_AUTO", "SERIAL_V30", "SERIAL_V22", "USB_DIRETO", "SOMENTE_ERGOMETRO" };

        /// <summary>
        /// Changes process-wide ServicePointManager settings, so it affects every later HTTP
        /// connection and should run before the first request; the connection limit is only raised,
        /// never lowered, and an exception leaves the settings already assigned in place.
        /// </summary>
        public static void ConfigureTlsSecurity()
        {
            try
            {
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.UseNagleAlgorithm = false;
                if (System.Net.ServicePointManager.DefaultConnectionLimit < 16)
                    System.Net.ServicePointManager.DefaultConnectionLimit = 16;
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls
                    | System.Net.SecurityProtocolType.Tls11
                    | System.Net.SecurityProtocolType.Tls12;
            }
            catch { /* runtime antigo - ignora */ }
        }

        /// <summary>
        /// Reports membership in the built-in Administrators role for the current token; under UAC
        /// a non-elevated process gets false, and any failure also yields false instead of
        /// throwing.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        public static string GetProgramFilesX86Dir()
        {
            // IntPtr.Size is 8 only in a 64-bit process, where the ProgramFiles special folder is
            // the 64-bit directory, so the x86 folder comes from the ProgramFiles(x86) variable or
            // a fixed path; a 32-bit process on 64-bit Windows already gets the x86 folder from
            // ProgramFiles.
            if (IntPtr.Size == 8)
            {
                string v = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                if (!string.IsNullOrEmpty(v)) return v;
                return @"C:\Program Files (x86)";
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        public static string NormalizeEsteiraModelo(string raw)
        {
            // Text is upper-cased and dashes and spaces become underscores before matching, so
            // 'super atl' becomes 'SUPER_ATL'; null takes DefaultEsteiraModelo, which normalizes
            // to itself.
            string m = (raw ?? DefaultEsteiraModelo).Trim().ToUpperInvariant().Replace("-", "_").Replace(" ", "_");
            // Checks run top to bottom and the first substring hit wins, so order matters: the CG
            // rules come before the '200' rule because text such as 'CG1200' contains '200'.
            if (m.Contains("CG08") || m.Contains("CG_08") || m.Contains("CG800")) return "INBRAMED_CG08";
            if (m.Contains("CG12") || m.Contains("CG_12") || m.Contains("CG1200")) return "INBRAMED_CG12";
            if (m.Contains("CG04") || m.Contains("CG_04") || m.Contains("CGL04") || m.Contains("CGL_04") ||
                m.Contains("CGL") || m.Contains("CG400") || m.Contains("CICLOMACA") ||
                m.Contains("CICLO") || m.Contains("BICICLETA") || m.Contains("EMBRAMED"))
                return "INBRAMED_CG04";
            // Centurion 300 contem "CENTURION"; checar 300 antes.
            if (m.Contains("300") && m.Contains("CENTURION")) return "CENTURION_300";
            // Any text containing '200' ends here, ahead of the ATL and KT checks, so 'KT200'
            // yields DefaultEsteiraModelo rather than the KT name.
            if (m.Contains("CENTURION") || m.Contains("200")) return DefaultEsteiraModelo;
            // Tested before the plain ATL rule because super variants also contain 'ATL'; 'SATL'
            // alone counts as well.
            if (m.Contains("SATL") || (m.Contains("SUPER") && m.Contains("ATL"))) return "INBRAMED_SUPER_ATL";
            if (m.Contains("ATL") || m.Contains("MASTER") || m.Contains("MILLENNIUM") || m.Contains("MILLENIUM")) return "INBRAMED_ATL";
            if (m.Contains("KT")) return "INBRAMED_KT";
            if (m.Contains("MANUAL")) return "MANUAL";
            // Unmatched text, including empty or whitespace-only input, yields the default.
            return DefaultEsteiraModelo;
        }

        public static string NormalizeEcgModo(string raw)
        {
            // Same cleanup as the model normalizer; the no-ECG aliases need exact equality, while
            // the later rules test substrings.
            string m = (raw ?? DefaultEcgModo).Trim().ToUpperInvariant().Replace("-", "_").Replace(" ", "_");
            if (m == "SOMENTE_ERGOMETRO" || m == "ERGOMETRO_ONLY" || m == "SEM_ECG" || m == "ONLY_ERGOMETER" || m == "NONE")
                return "SOMENTE_ERGOMETRO";
            // The bare digits 2, 1 and 0 map to USB_DIRETO, SERIAL_V30 and SERIAL_V22; text
            // containing 'USB' wins over the serial checks, and 'v3.0' becomes 'V3.0' and matches
            // the '3.0' test.
            if (m == "2" || m.Contains("USB")) return "USB_DIRETO";
            // '30' is tested before '22', so text holding both, such as '2230', resolves to
            // SERIAL_V30.
            if (m == "1" || m.Contains("30") || m.Contains("3.0")) return "SERIAL_V30";
            if (m == "0" || m.Contains("22") || m.Contains("2.2")) return "SERIAL_V22";
            return DefaultEcgModo;
        }

        public static string NormalizePortaCom(string raw)
        {
            // Null, empty and blank input return an empty string, meaning no port chosen.
            string s = (raw ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(s)) return "";
            // The Win32 device prefix is stripped after upper-casing, so '\\.\com12' becomes
            // 'COM12'.
            if (s.StartsWith(@"\\.\")) s = s.Substring(4).Trim();
            int n;
            // A bare number becomes a COM name, so '3' gives 'COM3'; numbers outside 1..255, such
            // as '0' or '300', give an empty string.
            if (int.TryParse(s, out n))
            {
                if (n < 1 || n > 255) return "";
                return "COM" + n.ToString(CultureInfo.InvariantCulture);
            }
            // Names like 'COM07' are re-formatted to 'COM7'; 'COM0' or 'COM256' give an empty
            // string.
            if (s.StartsWith("COM") && s.Length > 3 && int.TryParse(s.Substring(3), out n))
            {
                if (n < 1 || n > 255) return "";
                return "COM" + n.ToString(CultureInfo.InvariantCulture);
            }
            // Any other text is returned upper-cased but otherwise unchanged, so 'COMX' stays
            // 'COMX'.
            return s;
        }

        /// <summary>Mapeamento de Modelo_Esteira WinEPC (0..10) para o nome canônico.</summary>
        public static string MapearModeloEsteiraWinEpc(string raw)
        {
            string s = (raw ?? "").Trim();
            int i;
            // Numeric codes 0, 1 and 2 share one model, 3, 4 and 10 each have their own, and every
            // other number, including 5 to 9 and negatives, falls to DefaultEsteiraModelo.
            if (int.TryParse(s, out i))
            {
                if (i >= 0 && i <= 2) return "INBRAMED_KT";
                if (i == 3) return "INBRAMED_ATL";
                if (i == 4) return "INBRAMED_SUPER_ATL";
                if (i == 10) return "CENTURION_300";
                // Demais valores -> default Centurion 200.
                return DefaultEsteiraModelo;
            }
            // Non-numeric text goes through NormalizeEsteiraModelo; blank text yields the default.
            if (!string.IsNullOrEmpty(s))
                return NormalizeEsteiraModelo(s);
            return DefaultEsteiraModelo;
        }
    }

    /// <summary>Anexa o processo a um console para saída de linha de comando.</summary>
    public static class CliConsoleHelper
    {
        /// <summary>
        /// Win32 STD_OUTPUT_HANDLE.
        /// </summary>
        private const int StdOutputHandle = -11;
        /// <summary>
        /// ATTACH_PARENT_PROCESS: attach to the console of the process that launched this one.
        /// </summary>
        private const uint AttachParentProcess = 0xFFFFFFFF;
        /// <summary>
        /// FILE_TYPE_UNKNOWN, also used here to mean standard output has no usable handle.
        /// </summary>
        private const uint FileTypeUnknown = 0;

        /// <summary>
        /// Set before any work, so only the first call ever tries, even when attaching failed.
        /// </summary>
        private static bool _attached = false;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetFileType(IntPtr hFile);

        /// <summary>
        /// Leaves existing output alone: when stdout already points at a file, pipe or console
        /// nothing is attached; only with no usable handle does it try the parent's console, and it
        /// allocates a new console only when forceAllocIfNone is true.
        /// </summary>
        public static void EnsureAttached(bool forceAllocIfNone)
        {
            if (_attached) return;
            _attached = true;
            try
            {
                IntPtr h = GetStdHandle(StdOutputHandle);
                // Null and -1 (INVALID_HANDLE_VALUE) count as no handle without calling
                // GetFileType.
                uint kind = (h == IntPtr.Zero || h == new IntPtr(-1)) ? FileTypeUnknown : GetFileType(h);
                if (kind == FileTypeUnknown)
                {
                    if (!AttachConsole(AttachParentProcess))
                    {
                        if (forceAllocIfNone) AllocConsole();
                    }
                }
                // UTF-8 output is set on every path, including when no console was found; any
                // exception in this block is swallowed.
                Console.OutputEncoding = Encoding.UTF8;
            }
            catch { /* isolado - console deixa de funcionar mas binário sobrevive */ }
        }
    }

    /// <summary>Pequeno serializador JSON manual usado na config.</summary>
    public static class MiniJsonHelper
    {
        public static string Escape(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.AppendFormat("\\u{0:X4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes the bare JSON literal null, anything else a quoted, escaped string.
        /// </summary>
        public static string Q(string s) { return s == null ? "null" : "\"" + Escape(s) + "\""; }

        public static string B(bool v) { return v ? "true" : "false"; }

        /// <summary>
        /// A null list gives [] and null items are written as null, so the list a, null gives
        /// ["a",null].
        /// </summary>
        public static string StringArray(IList<string> items)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(Q(items[i]));
                }
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key anywhere in the text, case-insensitively
        /// and regardless of nesting; a missing key, a literal null or a non-string value such as a
        /// number returns defaultVal.
        /// </summary>
        public static string ExtractString(string json, string key, string defaultVal)
        {
            if (string.IsNullOrEmpty(json)) return defaultVal;
            // Group 2 captures the string body and allows backslash escapes, so an escaped quote
            // does not end the value.
            string pat = "\"" + Regex.Escape(key) + "\"\\s*:\\s*(null|\"((?:\\\\.|[^\"])*)\")";
            Match m = Regex.Match(json, pat, RegexOptions.IgnoreCase);
            if (!m.Success) return defaultVal;
            string val = m.Groups[1].Value;
            if (val == "null") return defaultVal;
            return Regex.Unescape(m.Groups[2].Value);
        }

        /// <summary>
        /// Only unquoted true or false is accepted, in any letter case; a quoted "true" or any
        /// other token gives defaultVal.
        /// </summary>
        public static bool ExtractBool(string json, string key, bool defaultVal)
        {
            if (string.IsNullOrEmpty(json)) return defaultVal;
            string pat = "\"" + Regex.Escape(key) + "\"\\s*:\\s*(true|false)";
            Match m = Regex.Match(json, pat, RegexOptions.IgnoreCase);
            if (!m.Success) return defaultVal;
            return m.Groups[1].Value.ToLowerInvariant() == "true";
        }

        /// <summary>
        /// Matches an optional minus and digits only, so 3.5 yields 3, and a value too large for
        /// int fails TryParse and gives defaultVal.
        /// </summary>
        public static int ExtractInt(string json, string key, int defaultVal)
        {
            if (string.IsNullOrEmpty(json)) return defaultVal;
            string pat = "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)";
            Match m = Regex.Match(json, pat, RegexOptions.IgnoreCase);
            if (!m.Success) return defaultVal;
            int x;
            if (int.TryParse(m.Groups[1].Value, out x)) return x;
            return defaultVal;
        }

        /// <summary>
        /// Accepts integers and dotted decimals; an exponent form stops at the digits before e, so
        /// 1e3 yields 1; invariant-culture parsing keeps a comma-decimal locale from changing the
        /// result.
        /// </summary>
        public static double? ExtractNullableDouble(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return null;
            string pat = "\"" + Regex.Escape(key) + "\"\\s*:\\s*(null|-?\\d+(?:\\.\\d+)?)";
            Match m = Regex.Match(json, pat, RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            if (m.Groups[1].Value == "null") return null;
            double x;
            if (double.TryParse(m.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out x)) return x;
            return null;
        }

        /// <summary>Extrai um objeto JSON aninhado: chave "telemetria": { ... } ou null.</summary>
        public static string ExtractSubObject(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            string pat = "\"" + Regex.Escape(key) + "\"\\s*:\\s*(null|\\{)";
            Match m = Regex.Match(json, pat, RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            if (string.Equals(m.Groups[1].Value, "null", StringComparison.OrdinalIgnoreCase)) return null;
            // Scanning starts at the value's opening brace: depth counts braces outside string
            // literals, escaped characters inside strings are skipped, and the text up to the
            // brace that brings depth back to zero is returned, so key a in {"a":{"b":{}}} yields
            // {"b":{}}.
            int brace = m.Groups[1].Index;
            int depth = 0;
            bool inStr = false;
            bool esc = false;
            for (int i = brace; i < json.Length; i++)
            {
                char c = json[i];
                if (inStr)
                {
                    if (esc) { esc = false; continue; }
                    if (c == '\\') { esc = true; continue; }
                    if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{') { depth++; continue; }
                if (c == '}')
                {
                    depth--;
                    if (depth == 0)
                        return json.Substring(brace, i - brace + 1);
                }
            }
            // Reached when the braces never balance, as with truncated text.
            return null;
        }
    }
}
