/*
 * Gathers a read-only snapshot of an exercise-test workstation into one ErgoPCAuditReport and can
 * format it as text. Auditar is the entry point: it probes the uninstall registry, known folders,
 * running processes, INF files, driver files and services, USB ECG units and serial ports, then
 * reads WinEPC.ini and the ErgoControl user key through LerWinEpcIni and LerErgoControlRegistry.
 * When no station config file exists yet, it seeds the loaded default config from those two
 * sources, then checks the hosts file and times a GET to the server's health endpoint. Nearly
 * every probe swallows its own exceptions, so a failed check leaves its field at the default
 * instead of aborting the audit. FormatarTextoResumo only reads a finished report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Holds no state: each method works only on its arguments, the machine and the report it
    /// fills, so calls need no setup and can be repeated.
    /// </summary>
    public static class ErgoPCEnvironmentAuditor
    {
        /// <summary>
        /// Returns true as soon as any registry view has the service key. A 64-bit process
        /// (IntPtr.Size 8) tries the 64-bit view and then the 32-bit view; a 32-bit process tries
        /// only the default view. An error opening a view counts as not found.
        /// </summary>
        private static bool ServiceKeyExists(string serviceName)
        {
            RegistryView[] views = IntPtr.Size == 8
                ? new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new RegistryView[] { RegistryView.Default };
            foreach (RegistryView v in views)
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, v))
                    using (RegistryKey k = hklm.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName))
                    {
                        if (k != null) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Matches the uninstall key name exactly, trying the plain and the WOW6432Node path in
        /// each view: up to four lookups in a 64-bit process and two in a 32-bit one. The first hit
        /// returns true, and any error counts as a miss.
        /// </summary>
        private static bool UninstallKeyExists(string keyName)
        {
            RegistryView[] views = IntPtr.Size == 8
                ? new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new RegistryView[] { RegistryView.Default };
            string[] paths = new string[]
            {
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + keyName,
                "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + keyName
            };
            foreach (RegistryView v in views)
            {
                foreach (string p in paths)
                {
                    try
                    {
                        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, v))
                        using (RegistryKey k = hklm.OpenSubKey(p))
                        {
                            if (k != null) return true;
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks every uninstall entry in each view and picks those whose DisplayName contains
        /// ErgoPC in any case. Each match overwrites the display name and version, so the report
        /// keeps the last match, and the 32-bit view is scanned after the 64-bit one.
        /// </summary>
        private static void ScanUninstallErgoPC(ErgoPCAuditReport rep)
        {
            RegistryView[] views = IntPtr.Size == 8
                ? new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new RegistryView[] { RegistryView.Default };
            foreach (RegistryView v in views)
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, v))
                    using (RegistryKey uninst = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                    {
                        if (uninst == null) continue;
                        string[] subKeys = uninst.GetSubKeyNames();
                        for (int i = 0; i < subKeys.Length; i++)
                        {
                            // The try is per entry, so one unreadable subkey does not stop the
                            // scan of the rest.
                            try
                            {
                                using (RegistryKey k = uninst.OpenSubKey(subKeys[i]))
                                {
                                    if (k == null) continue;
                                    // A missing DisplayName becomes an empty string, which never
                                    // matches.
                                    string display = Convert.ToString(k.GetValue("DisplayName") ?? "");
                                    if (display.IndexOf("ErgoPC", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        rep.ErgoPCRegistryDisplayName = display;
                                        rep.ErgoPCRegistryVersion = Convert.ToString(k.GetValue("DisplayVersion") ?? "");
                                        string loc = Convert.ToString(k.GetValue("InstallLocation") ?? "").Trim();
                                        // A location is listed only if the folder exists.
                                        // List.Contains compares exact text, so the same folder
                                        // written in another case would be added twice.
                                        if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc) && !rep.PastasErgoPCEncontradas.Contains(loc))
                                        {
                                            rep.PastasErgoPCEncontradas.Add(loc);
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads every oem*.inf in the Windows INF folder as text and records the bare file name in
        /// the ECG list or the Centurion list when the text holds any of that list's three markers.
        /// One file can land in both lists, and each name appears at most once per list. Unreadable
        /// files are skipped one at a time; a failure listing the folder ends the scan quietly.
        /// </summary>
        private static void ScanWindowsOemInfs(ErgoPCAuditReport rep, string winDir)
        {
            string infDir = Path.Combine(winDir, "INF");
            if (!Directory.Exists(infDir)) return;
            try
            {
                string[] files = Directory.GetFiles(infDir, "oem*.inf");
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        string txt = File.ReadAllText(files[i], Encoding.Default);
                        string onlyName = Path.GetFileName(files[i]);
                        if (txt.IndexOf("VID_14E6&PID_0004", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            txt.IndexOf("MMDECG", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            txt.IndexOf("Micromed USB ECG", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (!rep.DriverUsbEcgOemInfs.Contains(onlyName)) rep.DriverUsbEcgOemInfs.Add(onlyName);
                        }
                        if (txt.IndexOf("VID_14E6&PID_0005", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            txt.IndexOf("MMDC300", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            txt.IndexOf("Centurion 300 Treadmill", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (!rep.DriverCenturionOemInfs.Contains(onlyName)) rep.DriverCenturionOemInfs.Add(onlyName);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// True only when a single non-comment line holds both the server name and the address,
        /// found by substring in either order after any trailing # comment is cut off. A missing
        /// file or a read error gives false.
        /// </summary>
        private static bool CheckHostsConfigured(string winDir)
        {
            try
            {
                string hostsPath = Path.Combine(winDir, "System32\\drivers\\etc\\hosts");
                if (!File.Exists(hostsPath)) return false;
                string[] lines = File.ReadAllLines(hostsPath, Encoding.Default);
                for (int i = 0; i < lines.Length; i++)
                {
                    string lin = lines[i].Trim();
                    // Whole-line comments are skipped before the inline cut, so a line starting
                    // with # never counts even if it holds both values.
                    if (lin.Length == 0 || lin.StartsWith("#")) continue;
                    int posHash = lin.IndexOf('#');
                    if (posHash >= 0) lin = lin.Substring(0, posHash);
                    if (lin.IndexOf("ponte-lan.clinica.example", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        lin.IndexOf(ErgoPCConstants.HostsIpLan, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Lê o WinEPC.ini legado, com override opcional do caminho (útil para teste local).
        /// </summary>
        public static WinEpcIniAuditInfo LerWinEpcIni(string ergopcInstallPath, string customOverridePath)
        {
            // Candidate order sets priority: the explicit argument, then
            // WELRETEC_WINEPC_INI_OVERRIDE, then the Public and ProgramData folders, the fixed
            // ProgramData path and finally the install folder. The first file that exists wins,
            // and later candidates are never read.
            var info = new WinEpcIniAuditInfo();
            var caminhosCandidatos = new List<string>();
            if (!string.IsNullOrEmpty(customOverridePath))
            {
                caminhosCandidatos.Add(customOverridePath);
            }
            string overrideEnv = Environment.GetEnvironmentVariable("WELRETEC_WINEPC_INI_OVERRIDE");
            if (!string.IsNullOrEmpty(overrideEnv))
            {
                caminhosCandidatos.Add(overrideEnv);
            }
            // When PUBLIC or ALLUSERSPROFILE is unset, fixed defaults are used, so the literal
            // ProgramData entry can repeat the one before it and only costs one more existence
            // check.
            string commonPublic = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
            string progData = Environment.GetEnvironmentVariable("ALLUSERSPROFILE") ?? @"C:\ProgramData";
            caminhosCandidatos.Add(Path.Combine(commonPublic, "Micromed\\ErgoPC\\WinEPC.ini"));
            caminhosCandidatos.Add(Path.Combine(progData, "Micromed\\ErgoPC\\WinEPC.ini"));
            caminhosCandidatos.Add("C:\\ProgramData\\Micromed\\ErgoPC\\WinEPC.ini");
            if (!string.IsNullOrEmpty(ergopcInstallPath))
            {
                caminhosCandidatos.Add(Path.Combine(ergopcInstallPath, "WinEPC.ini"));
            }

            string fileFound = "";
            for (int i = 0; i < caminhosCandidatos.Count; i++)
            {
                if (!string.IsNullOrEmpty(caminhosCandidatos[i]) && File.Exists(caminhosCandidatos[i]))
                {
                    fileFound = caminhosCandidatos[i];
                    break;
                }
            }

            // With no file found, the returned info has Encontrado false and every other field at
            // its default.
            if (string.IsNullOrEmpty(fileFound))
            {
                return info;
            }

            // Encontrado and the path are set before reading, so a file that exists but fails to
            // read still reports as found, holding only the fields parsed before the error.
            info.Encontrado = true;
            info.CaminhoArquivo = fileFound;
            try
            {
                string[] linhas = File.ReadAllLines(fileFound, Encoding.Default);
                // Section names and keys are upper-cased, so their matching ignores case; values
                // keep their case. Keys before any section header fall in an empty section and are
                // ignored, and a repeated key overwrites the earlier value.
                string secaoAtual = "";
                for (int l = 0; l < linhas.Length; l++)
                {
                    string ln = linhas[l] ?? "";
                    string t = ln.Trim();
                    if (t.Length == 0 || t.StartsWith(";") || t.StartsWith("#")) continue;
                    if (t.StartsWith("[") && t.EndsWith("]"))
                    {
                        // The brackets are stripped and the inner text trimmed, e.g. "[ geral ]"
                        // becomes GERAL.
                        secaoAtual = t.Substring(1, t.Length - 2).Trim().ToUpperInvariant();
                        continue;
                    }
                    int e = t.IndexOf('=');
                    // An index of 0 or less skips lines with no '=' and lines with an empty key.
                    if (e <= 0) continue;
                    string chave = t.Substring(0, e).Trim().ToUpperInvariant();
                    // The value is everything after the first '=', so "MODELO=A=B" gives "A=B".
                    string valor = t.Substring(e + 1).Trim();

                    if (secaoAtual == "GERAL")
                    {
                        int numVal;
                        // Only a positive integer is taken: PORTASERIALELETRO=3 stores 3 and
                        // passes "3" to NormalizePortaCom, while 0 or a non-number leaves both
                        // fields unchanged.
                        if (chave == "PORTASERIALELETRO" && int.TryParse(valor, out numVal) && numVal > 0)
                        {
                            info.PortaSerialEletroNum = numVal;
                            info.EcgPortaCom = ErgoPCConstants.NormalizePortaCom(valor);
                        }
                        else if (chave == "VERSAO_ELETRO" && int.TryParse(valor, out numVal))
                        {
                            info.VersaoEletroNum = numVal;
                            // Only 0, 1 and 2 choose a mode; any other integer is still stored in
                            // VersaoEletroNum but leaves EcgModoSugerido at its default.
                            if (numVal == 2) info.EcgModoSugerido = "USB_DIRETO";
                            else if (numVal == 1) info.EcgModoSugerido = "SERIAL_V30";
                            else if (numVal == 0) info.EcgModoSugerido = "SERIAL_V22";
                        }
                    }
                    else if (secaoAtual == "ERGOMETRO")
                    {
                        int numVal;
                        if (chave == "TIPOERGOMETRO" && int.TryParse(valor, out numVal))
                        {
                            info.TipoErgometroNum = numVal;
                        }
                        else if (chave == "CONTROLEAUTOMATICO")
                        {
                            // Every value except "0", "false" or "nao" (the words in any case)
                            // counts as on, so an empty value or "00" turns it on.
                            info.ControleAutomatico = (valor != "0" && !string.Equals(valor, "false", StringComparison.OrdinalIgnoreCase) && !string.Equals(valor, "nao", StringComparison.OrdinalIgnoreCase));
                        }
                        else if (chave == "MODELO")
                        {
                            info.ModeloEsteiraRaw = valor;
                            info.EsteiraModeloSugerido = ErgoPCConstants.MapearModeloEsteiraWinEpc(valor);
                        }
                        else if (chave == "PORTASERIAL" && int.TryParse(valor, out numVal) && numVal > 0)
                        {
                            // Same positive-integer rule as the ECG port key.
                            info.PortaSerialEsteiraNum = numVal;
                            info.EsteiraPortaCom = ErgoPCConstants.NormalizePortaCom(valor);
                        }
                    }
                }
            }
            catch { }

            return info;
        }

        /// <summary>
        /// Lê o registro do usuário atual (CurrentUser\CONF_CONT_ERG) do ErgoControl legado para obter o ergômetro principal.
        /// </summary>
        public static ErgoControlRegistryAuditInfo LerErgoControlRegistry()
        {
            // Opens HKEY_CURRENT_USER\CONF_CONT_ERG read-only, so the result depends on the user
            // who runs the audit. A missing key returns Encontrado false; an exception after
            // Encontrado is set leaves it true with partly filled fields.
            var info = new ErgoControlRegistryAuditInfo();
            try
            {
                using (RegistryKey hkcu = Registry.CurrentUser.OpenSubKey(@"CONF_CONT_ERG", false))
                {
                    if (hkcu == null) return info;
                    info.Encontrado = true;
                    // Porta is normalized even when missing, in which case NormalizePortaCom
                    // receives an empty string.
                    info.PortaCom = ErgoPCConstants.NormalizePortaCom(Convert.ToString(hkcu.GetValue("Porta") ?? ""));
                    info.ErgometroRaw = Convert.ToString(hkcu.GetValue("Ergometro") ?? "").Trim();
                    info.BicicletaRaw = Convert.ToString(hkcu.GetValue("Bicicleta") ?? "").Trim();
                    info.ModeloRaw = Convert.ToString(hkcu.GetValue("Modelo") ?? "").Trim();
                    
                    string tipoInc = Convert.ToString(hkcu.GetValue("TipoIncremento") ?? "").Trim();
                    // Any TipoIncremento containing "torq" in any case selects TORQUE; anything
                    // else, including a missing value, selects CARGA.
                    info.ModoCargaSugerido = (tipoInc.IndexOf("torq", StringComparison.OrdinalIgnoreCase) >= 0) ? "TORQUE" : "CARGA";
                    string multCarga = Convert.ToString(hkcu.GetValue("MultCarga") ?? "").Trim();
                    // A missing or empty MultCarga becomes x5.
                    info.MultCarga = string.IsNullOrEmpty(multCarga) ? "x5" : multCarga;

                    // Se o campo Ergometro contem Bicicleta ou é o tipo cicloergômetro
                    bool isCiclo = info.ErgometroRaw.IndexOf("bicic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   info.ErgometroRaw.IndexOf("ciclo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   (string.IsNullOrEmpty(info.ErgometroRaw) && !string.IsNullOrEmpty(info.BicicletaRaw));

                    // It is a bike when Ergometro mentions "bicic" or "ciclo", or when Ergometro
                    // is empty but Bicicleta is set. An empty Ergometro with a Bicicleta value
                    // normalizes that value; Ergometro "Bicicleta" with no Bicicleta value falls
                    // back to CG400.
                    if (isCiclo)
                    {
                        info.TipoErgometro = "CICLOERGOMETRO";
                        info.EsteiraModeloSugerido = ErgoPCConstants.NormalizeEsteiraModelo(string.IsNullOrEmpty(info.BicicletaRaw) ? "CG400" : info.BicicletaRaw);
                    }
                    else
                    {
                        info.TipoErgometro = "ESTEIRA";
                        // Mapeia o modelo do ErgoControl:
                        string mRaw = info.ModeloRaw.ToUpperInvariant();
                        // Tests run in order on the upper-cased model, and the first hit wins.
                        // C100, C150 or C200 anywhere give CENTURION_200; exact 30 or SUPER give
                        // INBRAMED_SUPER_ATL before ATL is tested, so "SUPER ATL" never yields
                        // INBRAMED_ATL. Unmatched text is normalized as it stands, or INBRAMED_ATL
                        // is normalized when the model is empty.
                        if (mRaw.Contains("C100") || mRaw.Contains("C150") || mRaw.Contains("C200")) info.EsteiraModeloSugerido = "CENTURION_200";
                        else if (mRaw == "30" || mRaw.Contains("SUPER")) info.EsteiraModeloSugerido = "INBRAMED_SUPER_ATL";
                        else if (mRaw == "18" || mRaw == "24" || mRaw.Contains("ATL")) info.EsteiraModeloSugerido = "INBRAMED_ATL";
                        else if (mRaw == "16" || mRaw.Contains("KT")) info.EsteiraModeloSugerido = "INBRAMED_KT";
                        else info.EsteiraModeloSugerido = ErgoPCConstants.NormalizeEsteiraModelo(string.IsNullOrEmpty(info.ModeloRaw) ? "INBRAMED_ATL" : info.ModeloRaw);
                    }
                }
            }
            catch { }
            return info;
        }

        /// <summary>
        /// Same audit with no WinEPC.ini path argument, so only the environment variable and the
        /// standard locations are searched.
        /// </summary>
        public static ErgoPCAuditReport Auditar(string installDir, string servidorOverride)
        {
            return Auditar(installDir, servidorOverride, null);
        }

        public static ErgoPCAuditReport Auditar(string installDir, string servidorOverride, string winEpcIniOverride)
        {
            // Runs before any network access in this method.
            ErgoPCConstants.ConfigureTlsSecurity();
            // A null or empty install dir falls back to the default folder; otherwise it is
            // trimmed. This folder decides where ergopc_support, the agent exe and
            // estacao_config.json are looked for.
            string targetInstall = string.IsNullOrEmpty(installDir) ? ErgoPCConstants.DefaultInstallDir : installDir.Trim();

            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(winDir)) winDir = @"C:\Windows";

            var rep = new ErgoPCAuditReport();
            rep.MachineName = Environment.MachineName;
            rep.OsVersion = Environment.OSVersion.VersionString;
            // Reflects the bitness of this process, not of Windows: a 32-bit process on 64-bit
            // Windows reports x86.
            rep.ArchBits = IntPtr.Size == 8 ? "x64 (64-bit)" : "x86 (32-bit)";
            rep.IsAdmin = ErgoPCConstants.IsAdministrator();
            rep.InstallDirAlvo = targetInstall;

            // (1) ErgoPC Legado via Registro
            ScanUninstallErgoPC(rep);

            // (2) Varredura física de pastas conhecidas
            string[] knownLocations = new string[]
            {
                @"C:\Program Files (x86)\Micromed\ErgoPC",
                @"C:\Program Files\Micromed\ErgoPC",
                @"C:\Arquivos de Programas\Micromed\ErgoPC",
                @"C:\Micromed\ErgoPC",
                @"D:\Micromed\ErgoPC"
            };
            // Known folders are added after the registry scan, so a registry InstallLocation stays
            // ahead of them in the list, and a folder already listed in the same spelling is not
            // repeated.
            for (int k = 0; k < knownLocations.Length; k++)
            {
                if (Directory.Exists(knownLocations[k]))
                {
                    if (!rep.PastasErgoPCEncontradas.Contains(knownLocations[k]))
                    {
                        rep.PastasErgoPCEncontradas.Add(knownLocations[k]);
                    }
                }
            }

            // Every listed folder is checked and later hits overwrite ErgoPCInstallPath, so the
            // last folder holding ErgoPC.exe becomes the install path. The two support-file flags
            // are set on their own and may come from different folders.
            for (int i = 0; i < rep.PastasErgoPCEncontradas.Count; i++)
            {
                string dir = rep.PastasErgoPCEncontradas[i];
                if (File.Exists(Path.Combine(dir, "ErgoPC.exe")))
                {
                    rep.ErgoPCExeExiste = true;
                    rep.ErgoPCInstallPath = dir;
                }
                if (File.Exists(Path.Combine(dir, "SiUSBXp.dll")))
                {
                    rep.SiUsbXpDllErgoPCExiste = true;
                }
                if (File.Exists(Path.Combine(dir, "ConfigEletro\\ConfigWin.exe")) ||
                    File.Exists(Path.Combine(dir, "ConfigWin.exe")))
                {
                    rep.ConfigWinExeErgoPCExiste = true;
                }
            }

            // With no ErgoPC.exe anywhere, the first listed folder becomes the install path, which
            // LerWinEpcIni later searches for WinEPC.ini.
            if (string.IsNullOrEmpty(rep.ErgoPCInstallPath) && rep.PastasErgoPCEncontradas.Count > 0)
            {
                rep.ErgoPCInstallPath = rep.PastasErgoPCEncontradas[0];
            }

            // Either the exe or a matching uninstall entry is enough to count as installed.
            rep.ErgoPCJaInstalado = rep.ErgoPCExeExiste || !string.IsNullOrEmpty(rep.ErgoPCRegistryDisplayName);

            // (2.5) Verificação de execução em tempo real (bloqueios cruzados de porta)
            try
            {
                // Only presence is recorded; the name is given without .exe, and an error is
                // treated as not running.
                Process[] pEp = Process.GetProcessesByName("ErgoPC");
                rep.ErgoPCEmExecucao = (pEp != null && pEp.Length > 0);
            }
            catch { rep.ErgoPCEmExecucao = false; }

            try
            {
                Process[] pEc = Process.GetProcessesByName("ErgoControl");
                rep.ErgoControlEmExecucao = (pEc != null && pEc.Length > 0);
            }
            catch { rep.ErgoControlEmExecucao = false; }

            // (3) Drivers e OEMs no Windows
            ScanWindowsOemInfs(rep, winDir);

            string sys32Drv = Path.Combine(winDir, "System32\\drivers");
            rep.DriverUsbEcgSiUsbXpSysExiste = File.Exists(Path.Combine(sys32Drv, "SiUSBXp.sys"));
            rep.DriverUsbEcgSiLibSysExiste = File.Exists(Path.Combine(sys32Drv, "SiLib.sys"));
            rep.DriverUsbEcgServicoRegistrado = ServiceKeyExists("SIUSBXP");
            bool uninstMmdEcg = UninstallKeyExists("MMDECG&14E6&0004");

            string progX86 = ErgoPCConstants.GetProgramFilesX86Dir();
            string folderMmd = Path.Combine(progX86, "Micromed\\Drivers\\ECGUSB");
            if (File.Exists(Path.Combine(folderMmd, "MMDECG.inf")))
            {
                rep.DriverUsbEcgPastaProgramFiles = folderMmd;
            }

            // The ECG driver counts as installed if a matching OEM INF was found, or if both
            // SiUSBXp.sys and the SIUSBXP service exist, or if the uninstall entry exists.
            // SiLib.sys and the Program Files folder are reported but never affect this flag.
            rep.DriverUsbEcgJaInstalado = rep.DriverUsbEcgOemInfs.Count > 0 ||
                                          (rep.DriverUsbEcgSiUsbXpSysExiste && rep.DriverUsbEcgServicoRegistrado) ||
                                          uninstMmdEcg;

            rep.DriverCenturionSilabserSysExiste = File.Exists(Path.Combine(sys32Drv, "silabser.sys"));
            rep.DriverCenturionServicoRegistrado = ServiceKeyExists("silabser");
            bool uninstMmdCen = UninstallKeyExists("MMDCCOMM&14E6&0005");

            string folderC300 = Path.Combine(progX86, "Micromed\\Drivers\\Centurion 300");
            if (File.Exists(Path.Combine(folderC300, "MMDC300.inf")))
            {
                // Set only when the INF itself is in that folder; otherwise the field keeps its
                // default, as with the ECG folder above.
                rep.DriverCenturionPastaProgramFiles = folderC300;
            }

            // Same three-way rule as the ECG driver, using silabser.sys, the silabser service and
            // the Centurion uninstall entry.
            rep.DriverCenturion300JaInstalado = rep.DriverCenturionOemInfs.Count > 0 ||
                                                (rep.DriverCenturionSilabserSysExiste && rep.DriverCenturionServicoRegistrado) ||
                                                uninstMmdCen;

            // (4) Arquivos de suporte
            string controlSupportLocal = Path.Combine(targetInstall, "ergopc_support");
            rep.SiUsbXpDllLocalExiste = File.Exists(Path.Combine(controlSupportLocal, "SiUSBXp.dll"));
            rep.ConfigWinExeLocalExiste = File.Exists(Path.Combine(controlSupportLocal, "ConfigEletro\\ConfigWin.exe"));

            // Support files count only when both are found in the same kind of place: both among
            // the ErgoPC folders, or both in the local ergopc_support folder. One file in each
            // does not count.
            rep.ArquivosSuporteErgoPCEncontrados = (rep.SiUsbXpDllErgoPCExiste && rep.ConfigWinExeErgoPCExiste) ||
                                                   (rep.SiUsbXpDllLocalExiste && rep.ConfigWinExeLocalExiste);

            // (5) Dispositivos USB ECG pelo SiUSBXp nativo
            try
            {
                // On failure the field keeps the value the report was created with;
                // FormatarTextoResumo and the seeding step below read its Count.
                rep.DispositivosUsbEcgConectados = SiUsbXpNativeDriver.ListarDispositivos(true);
            }
            catch { }

            try
            {
                string[] ports = System.IO.Ports.SerialPort.GetPortNames();
                var cleaned = new List<string>();
                for (int i = 0; i < ports.Length; i++)
                {
                    // Names are trimmed, upper-cased and de-duplicated, then sorted by their
                    // number, so COM10 comes after COM9 rather than between COM1 and COM2.
                    string p = (ports[i] ?? "").Trim().ToUpperInvariant();
                    if (!string.IsNullOrEmpty(p) && !cleaned.Contains(p)) cleaned.Add(p);
                }
                cleaned.Sort(delegate(string a, string b) {
                    int na = 999, nb = 999;
                    int.TryParse(a.Replace("COM", ""), out na);
                    int.TryParse(b.Replace("COM", ""), out nb);
                    return na.CompareTo(nb);
                });
                rep.PortasComDisponiveis = cleaned;
            }
            catch { }

            // Lê o WinEPC.ini e ErgoControl CurrentUser
            rep.WinEpcIni = LerWinEpcIni(rep.ErgoPCInstallPath, winEpcIniOverride);
            // Read whether or not WinEPC.ini was found, so the seeding step can use it as a full
            // or a partial fallback.
            rep.ErgoControlRegistry = LerErgoControlRegistry();

            // Configuração WelreTec Agent Local
            string agentExe = Path.Combine(targetInstall, "WelreTecErgoPCBridge.exe");
            string configJson = Path.Combine(targetInstall, "estacao_config.json");

            rep.AgenteWelreTecExePath = agentExe;
            rep.AgenteWelreTecJaInstalado = File.Exists(agentExe);
            rep.ConfigEstacaoExiste = File.Exists(configJson);
            // The path is passed even when the file is missing. Only ConfigEstacaoExiste decides
            // whether the values below are seeded, so an existing file's values are never replaced
            // here except for the server URL.
            rep.ConfigEstacaoAtual = EstacaoLocalConfig.LoadOrDefault(configJson);

            // Inteligência da Auditoria: inicializar porta e ergômetro com dados reais da estação (WinEPC.ini prioridade, depois ErgoControl Registry)
            if (!rep.ConfigEstacaoExiste)
            {
                // WinEPC.ini takes priority: its ECG mode is copied unconditionally, while the
                // ports and the treadmill model are copied only when non-empty.
                if (rep.WinEpcIni != null && rep.WinEpcIni.Encontrado)
                {
                    rep.ConfigEstacaoAtual.EcgModo = rep.WinEpcIni.EcgModoSugerido;
                    if (!string.IsNullOrEmpty(rep.WinEpcIni.EcgPortaCom))
                    {
                        rep.ConfigEstacaoAtual.EcgPortaCom = rep.WinEpcIni.EcgPortaCom;
                    }
                    if (!string.IsNullOrEmpty(rep.WinEpcIni.EsteiraModeloSugerido))
                    {
                        rep.ConfigEstacaoAtual.EsteiraModelo = rep.WinEpcIni.EsteiraModeloSugerido;
                    }
                    if (!string.IsNullOrEmpty(rep.WinEpcIni.EsteiraPortaCom))
                    {
                        rep.ConfigEstacaoAtual.EsteiraPortaCom = rep.WinEpcIni.EsteiraPortaCom;
                    }
                    
                    // Fallback secundário: campos faltantes obtidos diretamente do registro CurrentUser do ErgoControl
                    if (string.IsNullOrEmpty(rep.ConfigEstacaoAtual.EsteiraPortaCom) && rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado)
                    {
                        // Reached only when neither the ini nor the loaded default gave a
                        // treadmill port; it then replaces both model and port with the
                        // ErgoControl values, overriding any model taken from the ini.
                        rep.ConfigEstacaoAtual.EsteiraModelo = rep.ErgoControlRegistry.EsteiraModeloSugerido;
                        rep.ConfigEstacaoAtual.EsteiraPortaCom = rep.ErgoControlRegistry.PortaCom;
                    }
                }
                else if (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado)
                {
                    // Fallback principal: se WinEPC.ini estiver ausente, usa integralmente os dados do ErgoControl
                    rep.ConfigEstacaoAtual.EsteiraModelo = rep.ErgoControlRegistry.EsteiraModeloSugerido;
                    // The ErgoControl values are copied even when empty.
                    rep.ConfigEstacaoAtual.EsteiraPortaCom = rep.ErgoControlRegistry.PortaCom;
                    // The ECG mode changes only when no USB ECG unit was listed; otherwise the
                    // loaded default mode stays.
                    if (rep.DispositivosUsbEcgConectados.Count == 0)
                    {
                        rep.ConfigEstacaoAtual.EcgModo = "SOMENTE_ERGOMETRO";
                    }
                }
            }

            // Applied after seeding and even when a config file exists, so the argument always
            // beats the stored URL.
            if (!string.IsNullOrEmpty(servidorOverride))
            {
                rep.ConfigEstacaoAtual.ServidorUrl = servidorOverride.Trim();
            }

            // Testes de rede Hosts LAN e Servidor
            rep.HostsConfigurado = CheckHostsConfigured(winDir);

            string serverUrl = (rep.ConfigEstacaoAtual.ServidorUrl ?? ErgoPCConstants.DefaultServidorUrl).TrimEnd('/') + "/api/health";
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(serverUrl);
                req.Method = "GET";
                // The request and each read are limited to 1800 ms.
                req.Timeout = 1800;
                req.ReadWriteTimeout = 1800;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    sw.Stop();
                    // GetResponse throws for error statuses, so those end in the catch with their
                    // message. The RTT, rounded to two decimals, covers the time from request
                    // creation to the response and is set only on success.
                    rep.ServidorWelreTecOnline = (resp.StatusCode == HttpStatusCode.OK);
                    rep.ServidorRttMs = Math.Round(sw.Elapsed.TotalMilliseconds, 2);
                }
            }
            catch (Exception ex)
            {
                // On failure ServidorRttMs keeps its default, and the summary still prints it.
                rep.ServidorWelreTecOnline = false;
                rep.ServidorErro = ex.Message;
            }

            return rep;
        }

        /// <summary>
        /// Builds a six-section text with CRLF line endings; the WinEPC.ini and ErgoControl lines
        /// appear only when those sources were found. It reads the report's lists without null
        /// checks, so the report and its lists must not be null.
        /// </summary>
        public static string FormatarTextoResumo(ErgoPCAuditReport rep)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("=== AUDITORIA ESTACAO ERGOMETRIA ({0} | {1}) ===\r\n", rep.MachineName, rep.ArchBits);
            sb.AppendFormat("1. ErgoPC Legado       : {0} ({1})\r\n",
                rep.ErgoPCJaInstalado ? "JA INSTALADO [PRESERVADO]" : "NAO INSTALADO",
                string.IsNullOrEmpty(rep.ErgoPCInstallPath) ? "--" : rep.ErgoPCInstallPath);
            sb.AppendFormat("   ErgoPC.exe em uso   : {0}\r\n", rep.ErgoPCEmExecucao ? "SIM (feche antes de usar WelreTec)" : "NAO (canal livre)");
            sb.AppendFormat("   ErgoControl em uso  : {0}\r\n", rep.ErgoControlEmExecucao ? "SIM (feche antes de abrir Ciclomaca/Esteira)" : "NAO (canal livre)");

            if (rep.WinEpcIni != null && rep.WinEpcIni.Encontrado)
            {
                sb.AppendFormat("   WinEPC.ini lido     : ECG={0} ({1}) | Esteira={2} ({3})\r\n",
                    string.IsNullOrEmpty(rep.WinEpcIni.EcgPortaCom) ? "--" : rep.WinEpcIni.EcgPortaCom,
                    rep.WinEpcIni.EcgModoSugerido,
                    rep.WinEpcIni.EsteiraModeloSugerido,
                    string.IsNullOrEmpty(rep.WinEpcIni.EsteiraPortaCom) ? "--" : rep.WinEpcIni.EsteiraPortaCom);
            }

            if (rep.ErgoControlRegistry != null && rep.ErgoControlRegistry.Encontrado)
            {
                sb.AppendFormat("   ErgoControl Reg     : Erg={0} | Modelo={1} | Porta={2} | Modo={3}\r\n",
                    string.IsNullOrEmpty(rep.ErgoControlRegistry.ErgometroRaw) ? "--" : rep.ErgoControlRegistry.ErgometroRaw,
                    rep.ErgoControlRegistry.EsteiraModeloSugerido,
                    string.IsNullOrEmpty(rep.ErgoControlRegistry.PortaCom) ? "--" : rep.ErgoControlRegistry.PortaCom,
                    rep.ErgoControlRegistry.ModoCargaSugerido);
            }

            sb.AppendFormat("2. Driver USB ECG 13D  : {0} (INF={1}, SiUSBXp.sys={2}, Servico={3})\r\n",
                rep.DriverUsbEcgJaInstalado ? "JA INSTALADO [PRESERVADO]" : "NAO INSTALADO [INSTALACAO NECESSARIA]",
                rep.DriverUsbEcgOemInfs.Count > 0 ? string.Join(",", rep.DriverUsbEcgOemInfs.ToArray()) : "--",
                rep.DriverUsbEcgSiUsbXpSysExiste ? "OK" : "AUSENTE",
                rep.DriverUsbEcgServicoRegistrado ? "OK" : "AUSENTE");
            sb.AppendFormat("3. Driver Centurion 300: {0} (INF={1}, silabser.sys={2})\r\n",
                rep.DriverCenturion300JaInstalado ? "JA INSTALADO [PRESERVADO]" : "NAO INSTALADO",
                rep.DriverCenturionOemInfs.Count > 0 ? string.Join(",", rep.DriverCenturionOemInfs.ToArray()) : "--",
                rep.DriverCenturionSilabserSysExiste ? "OK" : "AUSENTE");
            // ErgoPC and Local show OK only when both support files were found in that place.
            sb.AppendFormat("4. Suporte Hardware    : {0} (ErgoPC={1}, Local={2})\r\n",
                rep.ArquivosSuporteErgoPCEncontrados ? "DISPONIVEL" : "AUSENTE",
                (rep.SiUsbXpDllErgoPCExiste && rep.ConfigWinExeErgoPCExiste) ? "OK" : "NO",
                (rep.SiUsbXpDllLocalExiste && rep.ConfigWinExeLocalExiste) ? "OK" : "NO");
            sb.AppendFormat("5. Hardware Plugado    : {0} ECG USB Micromed | Portas COM: {1}\r\n",
                rep.DispositivosUsbEcgConectados.Count,
                rep.PortasComDisponiveis.Count > 0 ? string.Join(", ", rep.PortasComDisponiveis.ToArray()) : "Nenhuma");
            // {4:0.0} prints one decimal, e.g. an RTT of 12.34 ms shows as 12.3. When offline, the
            // stored error message is shown in parentheses.
            sb.AppendFormat("6. Agente WelreTec LAN : {0} ({1}) | hosts LAN={2} | Servidor 198={3} ({4:0.0} ms)\r\n",
                rep.AgenteWelreTecJaInstalado ? "JA INSTALADO" : "NAO INSTALADO",
                rep.AgenteWelreTecExePath,
                rep.HostsConfigurado ? "OK" : "PENDENTE",
                rep.ServidorWelreTecOnline ? "ONLINE" : "OFFLINE (" + rep.ServidorErro + ")",
                rep.ServidorRttMs);
            return sb.ToString();
        }
    }
}
