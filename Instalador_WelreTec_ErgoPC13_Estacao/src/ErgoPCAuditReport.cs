/*
 * Holds the audit findings for one workstation and turns them into a JSON report. Other code fills
 * the public fields, then calls ToJson. ToJson writes the JSON by hand, section by section, in a
 * fixed order, with two-space indentation and CRLF line endings. Nested settings objects that are
 * null are replaced by fixed default values, so the report always has the same keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Minedor.WelreTec.ErgoPC13
{
    public class ErgoPCAuditReport
    {
        /// <summary>
        /// Identity of the audited machine, written at the top level of the JSON before any nested
        /// section.
        /// </summary>
        public string MachineName;
        public string OsVersion;
        public string ArchBits;
        public bool IsAdmin;
        public string InstallDirAlvo;

        /// <summary>
        /// Findings about the existing ErgoPC install, written together under "software_ergopc".
        /// </summary>
        public bool ErgoPCJaInstalado;
        public string ErgoPCRegistryDisplayName;
        public string ErgoPCRegistryVersion;
        public string ErgoPCInstallPath;
        public bool ErgoPCExeExiste;
        public bool ErgoPCEmExecucao;
        public bool ErgoControlEmExecucao;
        public List<string> PastasErgoPCEncontradas = new List<string>();

        /// <summary>
        /// Both settings objects start non-null, but ToJson still checks each one, because the
        /// public fields can be set to null later.
        /// </summary>
        public WinEpcIniAuditInfo WinEpcIni = new WinEpcIniAuditInfo();
        public ErgoControlRegistryAuditInfo ErgoControlRegistry = new ErgoControlRegistryAuditInfo();

        /// <summary>
        /// Driver findings, one group per driver, each with its own list of OEM INF names.
        /// </summary>
        public bool DriverUsbEcgJaInstalado;
        public List<string> DriverUsbEcgOemInfs = new List<string>();
        public bool DriverUsbEcgSiUsbXpSysExiste;
        public bool DriverUsbEcgSiLibSysExiste;
        public bool DriverUsbEcgServicoRegistrado;
        public string DriverUsbEcgPastaProgramFiles;

        public bool DriverCenturion300JaInstalado;
        public List<string> DriverCenturionOemInfs = new List<string>();
        public bool DriverCenturionSilabserSysExiste;
        public bool DriverCenturionServicoRegistrado;
        public string DriverCenturionPastaProgramFiles;

        /// <summary>
        /// Support-file checks come in pairs: one flag for the file next to the ErgoPC install, and
        /// one for a local copy.
        /// </summary>
        public bool ArquivosSuporteErgoPCEncontrados;
        public bool SiUsbXpDllErgoPCExiste;
        public bool ConfigWinExeErgoPCExiste;
        public bool SiUsbXpDllLocalExiste;
        public bool ConfigWinExeLocalExiste;

        /// <summary>
        /// The initializers make these lists start empty, so a machine with no devices or ports
        /// gives "usb_ecg_quantidade": 0 and an empty array.
        /// </summary>
        public List<UsbXpressDeviceInfo> DispositivosUsbEcgConectados = new List<UsbXpressDeviceInfo>();
        public List<string> PortasComDisponiveis = new List<string>();

        public bool AgenteWelreTecJaInstalado;
        public string AgenteWelreTecExePath;
        public bool ConfigEstacaoExiste;
        /// <summary>
        /// Only ServidorUrl is read from this object; when it is null, the report falls back to a
        /// fixed default URL.
        /// </summary>
        public EstacaoLocalConfig ConfigEstacaoAtual;

        public bool HostsConfigurado;
        public bool ServidorWelreTecOnline;
        /// <summary>
        /// Round-trip time in milliseconds, written with two decimals under "rtt_ms".
        /// </summary>
        public double ServidorRttMs;
        public string ServidorErro;

        /// <summary>
        /// Builds the whole report in one StringBuilder. Every member line except the last in its
        /// object ends with a comma, and every section except the final "rede_lan" closes with
        /// "},". When you add or move a key, keep these commas right or the output stops being
        /// valid JSON.
        /// </summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            // The auditor version is a fixed literal, so every report from this build has the same
            // value.
            sb.AppendFormat("  \"versao_auditor\": {0},\r\n", MiniJsonHelper.Q(ErgoPCConstants.VersaoPacote));
            sb.AppendFormat("  \"machine_name\": {0},\r\n", MiniJsonHelper.Q(MachineName));
            sb.AppendFormat("  \"os_version\": {0},\r\n", MiniJsonHelper.Q(OsVersion));
            sb.AppendFormat("  \"arch_bits\": {0},\r\n", MiniJsonHelper.Q(ArchBits));
            sb.AppendFormat("  \"is_admin\": {0},\r\n", MiniJsonHelper.B(IsAdmin));
            sb.AppendFormat("  \"install_dir_alvo\": {0},\r\n", MiniJsonHelper.Q(InstallDirAlvo));

            sb.AppendLine("  \"software_ergopc\": {");
            sb.AppendFormat("    \"ja_instalado\": {0},\r\n", MiniJsonHelper.B(ErgoPCJaInstalado));
            sb.AppendFormat("    \"registry_display_name\": {0},\r\n", MiniJsonHelper.Q(ErgoPCRegistryDisplayName));
            sb.AppendFormat("    \"registry_version\": {0},\r\n", MiniJsonHelper.Q(ErgoPCRegistryVersion));
            sb.AppendFormat("    \"install_path\": {0},\r\n", MiniJsonHelper.Q(ErgoPCInstallPath));
            sb.AppendFormat("    \"ergopc_exe_existe\": {0},\r\n", MiniJsonHelper.B(ErgoPCExeExiste));
            sb.AppendFormat("    \"ergopc_em_execucao\": {0},\r\n", MiniJsonHelper.B(ErgoPCEmExecucao));
            sb.AppendFormat("    \"ergocontrol_em_execucao\": {0},\r\n", MiniJsonHelper.B(ErgoControlEmExecucao));
            sb.AppendFormat("    \"pastas_encontradas\": {0}\r\n", MiniJsonHelper.StringArray(PastasErgoPCEncontradas));
            sb.AppendLine("  },");

            sb.AppendLine("  \"ergocontrol_registry\": {");
            // If ErgoControlRegistry is null, this section gives encontrado false, empty strings
            // for the raw values, and fixed suggestions "ESTEIRA", "INBRAMED_CG04" and "CARGA".
            sb.AppendFormat("    \"encontrado\": {0},\r\n", MiniJsonHelper.B(ErgoControlRegistry != null && ErgoControlRegistry.Encontrado));
            sb.AppendFormat("    \"porta_com\": {0},\r\n", MiniJsonHelper.Q(ErgoControlRegistry != null ? ErgoControlRegistry.PortaCom : ""));
            sb.AppendFormat("    \"ergometro_raw\": {0},\r\n", MiniJsonHelper.Q(ErgoControlRegistry != null ? ErgoControlRegistry.ErgometroRaw : ""));
            sb.AppendFormat("    \"bicicleta_raw\": {0},\r\n", MiniJsonHelper.Q(ErgoControlRegistry != null ? ErgoControlRegistry.BicicletaRaw : ""));
            sb.AppendFormat("    \"tipo_ergometro\": {0},\r\n", MiniJsonHelper.Q(ErgoControlRegistry != null ? ErgoControlRegistry.TipoErgometro : "ESTEIRA"));
            sb.AppendFormat("    \"esteira_modelo_sugerido\": {0},\r\n", MiniJsonHelper.Q(ErgoControlRegistry != null ? ErgoControlRegistry.EsteiraModeloSugerido : "INBRAMED_CG04"));
            sb.AppendFormat("    \"modo_carga_sugerido\": {0}\r\n", MiniJsonHelper.Q(ErgoControlRegistry != null ? ErgoControlRegistry.ModoCargaSugerido : "CARGA"));
            sb.AppendLine("  },");

            sb.AppendLine("  \"win_epc_ini\": {");
            // If WinEpcIni is null, the defaults here differ from the registry section:
            // "SERIAL_AUTO", "CENTURION_200", version -1 and controle_automatico true.
            sb.AppendFormat("    \"encontrado\": {0},\r\n", MiniJsonHelper.B(WinEpcIni != null && WinEpcIni.Encontrado));
            sb.AppendFormat("    \"caminho_arquivo\": {0},\r\n", MiniJsonHelper.Q(WinEpcIni != null ? WinEpcIni.CaminhoArquivo : ""));
            sb.AppendFormat("    \"ecg_porta_com\": {0},\r\n", MiniJsonHelper.Q(WinEpcIni != null ? WinEpcIni.EcgPortaCom : ""));
            sb.AppendFormat("    \"ecg_modo_sugerido\": {0},\r\n", MiniJsonHelper.Q(WinEpcIni != null ? WinEpcIni.EcgModoSugerido : ErgoPCConstants.DefaultEcgModo));
            // The version number is written without MiniJsonHelper, as a bare JSON number, and -1
            // marks a missing settings object.
            sb.AppendFormat("    \"versao_eletro_num\": {0},\r\n", WinEpcIni != null ? WinEpcIni.VersaoEletroNum : -1);
            sb.AppendFormat("    \"esteira_modelo_sugerido\": {0},\r\n", MiniJsonHelper.Q(WinEpcIni != null ? WinEpcIni.EsteiraModeloSugerido : ErgoPCConstants.DefaultEsteiraModelo));
            sb.AppendFormat("    \"esteira_porta_com\": {0},\r\n", MiniJsonHelper.Q(WinEpcIni != null ? WinEpcIni.EsteiraPortaCom : ""));
            // The condition is written as null OR flag, so a missing object reports true, not
            // false.
            sb.AppendFormat("    \"controle_automatico\": {0}\r\n", MiniJsonHelper.B(WinEpcIni == null || WinEpcIni.ControleAutomatico));
            sb.AppendLine("  },");

            sb.AppendLine("  \"driver_usb_ecg\": {");
            sb.AppendFormat("    \"ja_instalado\": {0},\r\n", MiniJsonHelper.B(DriverUsbEcgJaInstalado));
            sb.AppendFormat("    \"oem_infs\": {0},\r\n", MiniJsonHelper.StringArray(DriverUsbEcgOemInfs));
            sb.AppendFormat("    \"siusbxp_sys_existe\": {0},\r\n", MiniJsonHelper.B(DriverUsbEcgSiUsbXpSysExiste));
            sb.AppendFormat("    \"silib_sys_existe\": {0},\r\n", MiniJsonHelper.B(DriverUsbEcgSiLibSysExiste));
            sb.AppendFormat("    \"servico_registrado\": {0},\r\n", MiniJsonHelper.B(DriverUsbEcgServicoRegistrado));
            sb.AppendFormat("    \"pasta_program_files\": {0}\r\n", MiniJsonHelper.Q(DriverUsbEcgPastaProgramFiles));
            sb.AppendLine("  },");

            sb.AppendLine("  \"driver_centurion300\": {");
            sb.AppendFormat("    \"ja_instalado\": {0},\r\n", MiniJsonHelper.B(DriverCenturion300JaInstalado));
            sb.AppendFormat("    \"oem_infs\": {0},\r\n", MiniJsonHelper.StringArray(DriverCenturionOemInfs));
            sb.AppendFormat("    \"silabser_sys_existe\": {0},\r\n", MiniJsonHelper.B(DriverCenturionSilabserSysExiste));
            sb.AppendFormat("    \"servico_registrado\": {0},\r\n", MiniJsonHelper.B(DriverCenturionServicoRegistrado));
            sb.AppendFormat("    \"pasta_program_files\": {0}\r\n", MiniJsonHelper.Q(DriverCenturionPastaProgramFiles));
            sb.AppendLine("  },");

            sb.AppendLine("  \"arquivos_suporte_ergopc\": {");
            sb.AppendFormat("    \"encontrados\": {0},\r\n", MiniJsonHelper.B(ArquivosSuporteErgoPCEncontrados));
            sb.AppendFormat("    \"siusbxp_dll_ergopc\": {0},\r\n", MiniJsonHelper.B(SiUsbXpDllErgoPCExiste));
            sb.AppendFormat("    \"configwin_exe_ergopc\": {0},\r\n", MiniJsonHelper.B(ConfigWinExeErgoPCExiste));
            sb.AppendFormat("    \"siusbxp_dll_local\": {0},\r\n", MiniJsonHelper.B(SiUsbXpDllLocalExiste));
            sb.AppendFormat("    \"configwin_exe_local\": {0}\r\n", MiniJsonHelper.B(ConfigWinExeLocalExiste));
            sb.AppendLine("  },");

            sb.AppendLine("  \"hardware_conectado\": {");
            sb.AppendFormat("    \"usb_ecg_quantidade\": {0},\r\n", DispositivosUsbEcgConectados.Count);
            // The device array is built inline on one line, not through
            // MiniJsonHelper.StringArray, because each element is an object and not a string.
            sb.Append("    \"usb_ecg_dispositivos\": [");
            for (int i = 0; i < DispositivosUsbEcgConectados.Count; i++)
            {
                UsbXpressDeviceInfo d = DispositivosUsbEcgConectados[i];
                // A comma goes before every element except the first. Two devices give
                // "[{...},{...}]" and no devices give "[]".
                if (i > 0)
                {
                    sb.Append(",");
                }
                // Doubled braces are escapes in the format string, so each device comes out as a
                // literal JSON object. The index is written as a bare number and the other fields
                // go through MiniJsonHelper.Q.
                sb.AppendFormat("{{\"index\":{0},\"vid\":{1},\"pid\":{2},\"serial\":{3},\"device_path\":{4}}}",
                    d.Index,
                    MiniJsonHelper.Q(d.Vid),
                    MiniJsonHelper.Q(d.Pid),
                    MiniJsonHelper.Q(d.Serial),
                    MiniJsonHelper.Q(d.DevicePath));
            }
            // The array is closed and followed by a comma, because "portas_com" still comes after
            // it in the same object.
            sb.AppendLine("],");
            sb.AppendFormat("    \"portas_com\": {0}\r\n", MiniJsonHelper.StringArray(PortasComDisponiveis));
            sb.AppendLine("  },");

            // Only presence flags and the exe path are written here. The contents of
            // ConfigEstacaoAtual are not included, apart from the server URL below.
            sb.AppendLine("  \"agente_welretec\": {");
            sb.AppendFormat("    \"ja_instalado\": {0},\r\n", MiniJsonHelper.B(AgenteWelreTecJaInstalado));
            sb.AppendFormat("    \"exe_path\": {0},\r\n", MiniJsonHelper.Q(AgenteWelreTecExePath));
            sb.AppendFormat("    \"config_existe\": {0}\r\n", MiniJsonHelper.B(ConfigEstacaoExiste));
            sb.AppendLine("  },");

            sb.AppendLine("  \"rede_lan\": {");
            sb.AppendFormat("    \"hosts_configurado\": {0},\r\n", MiniJsonHelper.B(HostsConfigurado));
            sb.AppendFormat("    \"servidor_url\": {0},\r\n", MiniJsonHelper.Q(ConfigEstacaoAtual != null ? ConfigEstacaoAtual.ServidorUrl : ErgoPCConstants.DefaultServidorUrl));
            sb.AppendFormat("    \"servidor_online\": {0},\r\n", MiniJsonHelper.B(ServidorWelreTecOnline));
            // InvariantCulture keeps a period as the decimal separator on any Windows locale. On a
            // machine using a comma culture, the value would otherwise come out as "12,30", which
            // would break the JSON. With this format, 12.3 is written as 12.30 and 0 as 0.00.
            sb.AppendFormat(CultureInfo.InvariantCulture, "    \"rtt_ms\": {0:0.00},\r\n", ServidorRttMs);
            sb.AppendFormat("    \"erro\": {0}\r\n", MiniJsonHelper.Q(ServidorErro));
            // This is the last section, so it closes without a trailing comma.
            sb.AppendLine("  }");

            // The closing brace is added without a newline, so the returned string ends exactly at
            // "}".
            sb.Append("}");
            return sb.ToString();
        }
    }
}
