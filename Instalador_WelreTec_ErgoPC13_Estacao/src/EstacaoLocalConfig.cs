/*
 * Holds the station's local settings, starting from the shared defaults, and round-trips them
 * through a small flat JSON file. ToJson normalizes the ECG mode, treadmill model and both COM
 * ports on the way out, and LoadOrDefault normalizes them again on the way in, so hand-edited
 * files converge to canonical values; server URL, station id and bridge key are stored as given.
 */
using System.IO;
using System.Text;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Configuração local da estação, persistida em JSON.
    /// </summary>
    public class EstacaoLocalConfig
    {
        public string ServidorUrl;
        public string EstacaoId;
        public string EcgModo;
        public string EcgPortaCom;
        public string EsteiraModelo;
        public string EsteiraPortaCom;
        /// <summary>
        /// Written to the JSON file as plain text; null is saved as an empty string.
        /// </summary>
        public string BridgeKey;
        public bool AutoCalibrar1mV;
        public bool AutoUpdateLan;

        /// <summary>
        /// Empty COM ports mean no port chosen, the same value NormalizePortaCom returns for blank
        /// or out-of-range input.
        /// </summary>
        public EstacaoLocalConfig()
        {
            ServidorUrl = ErgoPCConstants.DefaultServidorUrl;
            EstacaoId = ErgoPCConstants.DefaultEstacaoId;
            EcgModo = ErgoPCConstants.DefaultEcgModo;
            EcgPortaCom = "";
            EsteiraModelo = ErgoPCConstants.DefaultEsteiraModelo;
            EsteiraPortaCom = "";
            BridgeKey = "";
            AutoCalibrar1mV = true;
            AutoUpdateLan = true;
        }

        /// <summary>
        /// Keys come out in a fixed order with CRLF line ends and no comma after the last entry; a
        /// null ServidorUrl or EstacaoId is written as JSON null, which LoadOrDefault treats as
        /// missing and replaces with the default.
        /// </summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendFormat("  \"servidor_url\": {0},\r\n", MiniJsonHelper.Q(ServidorUrl));
            sb.AppendFormat("  \"estacao_id\": {0},\r\n", MiniJsonHelper.Q(EstacaoId));
            sb.AppendFormat("  \"ecg_modo\": {0},\r\n", MiniJsonHelper.Q(ErgoPCConstants.NormalizeEcgModo(EcgModo)));
            sb.AppendFormat("  \"ecg_porta_com\": {0},\r\n", MiniJsonHelper.Q(ErgoPCConstants.NormalizePortaCom(EcgPortaCom)));
            sb.AppendFormat("  \"esteira_modelo\": {0},\r\n", MiniJsonHelper.Q(ErgoPCConstants.NormalizeEsteiraModelo(EsteiraModelo)));
            sb.AppendFormat("  \"esteira_porta_com\": {0},\r\n", MiniJsonHelper.Q(ErgoPCConstants.NormalizePortaCom(EsteiraPortaCom)));
            sb.AppendFormat("  \"bridge_key\": {0},\r\n", MiniJsonHelper.Q(BridgeKey ?? ""));
            sb.AppendFormat("  \"auto_calibrar_1mv\": {0},\r\n", MiniJsonHelper.B(AutoCalibrar1mV));
            sb.AppendFormat("  \"auto_update_lan\": {0}\r\n", MiniJsonHelper.B(AutoUpdateLan));
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Starts from constructor defaults and overwrites field by field; a missing file or empty
        /// path returns pure defaults, and because fields are assigned in order, an exception part
        /// way through returns the fields read so far with defaults for the rest.
        /// </summary>
        public static EstacaoLocalConfig LoadOrDefault(string configPath)
        {
            EstacaoLocalConfig cfg = new EstacaoLocalConfig();
            try
            {
                if (!string.IsNullOrEmpty(configPath) && File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath, Encoding.UTF8);
                    cfg.ServidorUrl = MiniJsonHelper.ExtractString(json, "servidor_url", cfg.ServidorUrl);
                    cfg.EstacaoId = MiniJsonHelper.ExtractString(json, "estacao_id", cfg.EstacaoId);
                    cfg.EcgModo = ErgoPCConstants.NormalizeEcgModo(MiniJsonHelper.ExtractString(json, "ecg_modo", cfg.EcgModo));
                    cfg.EcgPortaCom = ErgoPCConstants.NormalizePortaCom(MiniJsonHelper.ExtractString(json, "ecg_porta_com", cfg.EcgPortaCom));
                    cfg.EsteiraModelo = ErgoPCConstants.NormalizeEsteiraModelo(MiniJsonHelper.ExtractString(json, "esteira_modelo", cfg.EsteiraModelo));
                    cfg.EsteiraPortaCom = ErgoPCConstants.NormalizePortaCom(MiniJsonHelper.ExtractString(json, "esteira_porta_com", cfg.EsteiraPortaCom));
                    cfg.BridgeKey = MiniJsonHelper.ExtractString(json, "bridge_key", cfg.BridgeKey);
                    cfg.AutoCalibrar1mV = MiniJsonHelper.ExtractBool(json, "auto_calibrar_1mv", cfg.AutoCalibrar1mV);
                    cfg.AutoUpdateLan = MiniJsonHelper.ExtractBool(json, "auto_update_lan", cfg.AutoUpdateLan);
                }
            }
            catch { /* devolve defaults */ }
            return cfg;
        }

        /// <summary>
        /// A bare file name has no directory part, so nothing is created and the file lands
        /// relative to the current directory; output is UTF-8 without a BOM, and unlike loading,
        /// I/O exceptions reach the caller.
        /// </summary>
        public void Save(string configPath)
        {
            string dir = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(configPath, ToJson(), new UTF8Encoding(false));
        }
    }
}
