/*
 * Runs the installer's Main in process with command-line switches and checks what it seeds, writes
 * and preserves. When no config exists, a silent install fills in ECG and treadmill settings from
 * an INI file named by an environment variable. Without that variable it uses a current-user
 * registry key instead. NoRascunho builds a scratch tree with a shell script and points the
 * working directory, PATH and ProgramFiles(x86) at it, so the hosts and driver tests act on files
 * inside that tree. These tests change process-wide state, which is why the assembly turns off
 * parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    public class SemeaduraHostsTests
    {
        /// <summary>
        /// Main is non-public, so the Program type is looked up by its full name in the installer
        /// assembly.
        /// </summary>
        private static readonly Type Programa = typeof(InstallerEngine).Assembly.GetType("Minedor.WelreTec.ErgoPC13.Program");

        /// <summary>
        /// Returns Main's stdout after asserting exit code 0; the console writer is restored even
        /// if Main throws.
        /// </summary>
        private static string Rodar(params string[] args)
        {
            TextWriter antes = Console.Out;
            var saida = new StringWriter();
            Console.SetOut(saida);
            try
            {
                object rc = Programa.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
                Assert.Equal(0, (int)rc);
            }
            finally { Console.SetOut(antes); }
            return saida.ToString();
        }

        /// <summary>
        /// A silent install with every side step skipped and no station values given, so the saved
        /// config shows only what seeding supplied.
        /// </summary>
        private static EstacaoLocalConfig Silent(string dir)
        {
            Rodar("--silent", "--install-dir", dir, "--servidor", "http://127.0.0.1:9", "--skip-drivers", "--skip-hosts", "--skip-shortcuts");
            return EstacaoLocalConfig.LoadOrDefault(Path.Combine(dir, "estacao_config.json"));
        }

        [Fact]
        public void SilentSemConfigSemeiaDoWinEpcIniOuDoRegistroErgoControl()
        {
            string tmp = Path.Combine(Path.GetTempPath(), "semea_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            string ini = Path.Combine(tmp, "WinEPC.ini");
            // For this INI the asserts below expect SERIAL_V22 on COM5 for the ECG and
            // INBRAMED_SUPER_ATL on COM2 for the ergometer.
            File.WriteAllText(ini, "[GERAL]\r\nPortaSerialEletro=5\r\nVersao_Eletro=0\r\n[ERGOMETRO]\r\nModelo=4\r\nPortaSerial=2\r\n");
            try
            {
                Environment.SetEnvironmentVariable("WELRETEC_WINEPC_INI_OVERRIDE", ini);
                // Each run uses its own subfolder, a and then b, so no earlier config can be
                // preserved instead of seeded.
                EstacaoLocalConfig c = Silent(Path.Combine(tmp, "a"));
                Assert.Equal("SERIAL_V22", c.EcgModo);
                Assert.Equal("COM5", c.EcgPortaCom);
                Assert.Equal("INBRAMED_SUPER_ATL", c.EsteiraModelo);
                Assert.Equal("COM2", c.EsteiraPortaCom);

                // With the override cleared, the second run falls back to the registry key written
                // below; it has port 7 and a bike model but no ECG values, and the expected result
                // is SOMENTE_ERGOMETRO with INBRAMED_CG08 on COM7.
                Environment.SetEnvironmentVariable("WELRETEC_WINEPC_INI_OVERRIDE", null);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("CONF_CONT_ERG"))
                {
                    k.SetValue("Porta", "7");
                    k.SetValue("Ergometro", "Bicicleta");
                    k.SetValue("Bicicleta", "CG-08");
                }
                c = Silent(Path.Combine(tmp, "b"));
                Assert.Equal("SOMENTE_ERGOMETRO", c.EcgModo);
                Assert.Equal("INBRAMED_CG08", c.EsteiraModelo);
                Assert.Equal("COM7", c.EsteiraPortaCom);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WELRETEC_WINEPC_INI_OVERRIDE", null);
                // Errors are swallowed so that cleanup always reaches the folder delete, even if
                // the key is missing.
                try { Registry.CurrentUser.DeleteSubKeyTree("CONF_CONT_ERG"); } catch { }
                Directory.Delete(tmp, true);
            }
        }

        /// <summary>
        /// Roda o corpo numa pasta de rascunho montada por stubs/preparar_rascunho.sh, com o diretorio
        /// atual, o PATH e ProgramFiles(x86) apontados para ela, como no README.
        /// </summary>
        private static void NoRascunho(Action<string> corpo)
        {
            // Walks up from the test output folder to the first ancestor that holds stubs; if no
            // ancestor has it, GetDirectoryName eventually yields null and Path.Combine throws.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            stubs = Path.Combine(stubs, "stubs");
            string tmp = Path.Combine(Path.GetTempPath(), "rascunho_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            string cwd = Environment.CurrentDirectory;
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // The script runs with the scratch folder as its working directory; its exit code
                // is not checked.
                using (Process p = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(stubs, "preparar_rascunho.sh") + "\"") { WorkingDirectory = tmp, UseShellExecute = false }))
                    p.WaitForExit();
                Environment.CurrentDirectory = tmp;
                // The scratch bin goes first in PATH, with ':' as the separator, so its commands
                // are found before system ones.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(tmp, "bin") + ":" + path);
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(tmp, "ProgramFilesX86"));
                corpo(tmp);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
                // O nome literal "C:\Windows" confunde o Directory.Delete do Mono.
                Process.Start("rm", "-rf \"" + tmp + "\"").WaitForExit();
            }
        }

        [Fact]
        public void HostsRecebeEntradaLanUmaUnicaVez()
        {
            NoRascunho(tmp =>
            {
                // ConfigurarHostsLan is private and takes the log callback; calling it twice shows
                // that the second run keeps the existing line instead of adding another.
                MethodInfo hosts = typeof(InstallerEngine).GetMethod("ConfigurarHostsLan", BindingFlags.NonPublic | BindingFlags.Static);
                var log = new List<string>();
                Assert.True((bool)hosts.Invoke(null, new object[] { (Action<string>)log.Add }));
                Assert.Contains(log, l => l.Contains("[OK] Rota LAN ponte-lan.clinica.example"));
                Assert.True((bool)hosts.Invoke(null, new object[] { (Action<string>)log.Add }));
                Assert.Contains(log, l => l.Contains("[PRESERVADO]"));
                // The hosts file sits inside the scratch tree under a literal C:/Windows path, and
                // the regex must find the host name exactly once.
                string texto = File.ReadAllText(Path.Combine(tmp, "C:/Windows/System32/drivers/etc/hosts"));
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(texto, "ponte-lan\\.clinica\\.example"));
                // The auditor, pointed at the scratch root, must also report hosts as configured.
                Assert.True(ErgoPCEnvironmentAuditor.Auditar(tmp, "http://127.0.0.1:9").HostsConfigurado);
            });
        }

        [Fact]
        public void DriversVaoAoDriverStoreEDepoisSaoPreservados()
        {
            NoRascunho(tmp =>
            {
                string dir = Path.Combine(tmp, "estacao");
                // Drivers are not skipped here, so this first run adds both packages to the Driver
                // Store with exit code 0.
                string primeira = Rodar("--silent", "--install-dir", dir, "--servidor", "http://127.0.0.1:9", "--skip-hosts", "--skip-shortcuts");
                Assert.Contains("[OK] Micromed USB ECG (MMDECG.inf) instalado no Windows Driver Store (exit=0)", primeira);
                Assert.Contains("[OK] Micromed Centurion 300 (MMDC300.inf) instalado no Windows Driver Store (exit=0)", primeira);
                // The elevated apply mode with explicit driver flags finds both drivers already
                // present, reports them as preserved and must not install to the Driver Store
                // again.
                string segunda = Rodar("--elevated-apply", "--install-usb-ecg", "--install-c300", "--install-dir", dir, "--servidor", "http://127.0.0.1:9");
                Assert.Contains("[PRESERVADO] Driver USB ECG ja instalado (oem", segunda);
                Assert.Contains("[PRESERVADO] Driver Centurion 300 ja instalado (oem", segunda);
                Assert.DoesNotContain("Driver Store", segunda);
            });
        }
    }
}
