/*
 * Runs the agent's command-line entry point in-process and checks its help output, the --audit
 * JSON built from a WinEPC ini and the test server, and the --apply-swap-from-temp helper that
 * copies itself over a target and relaunches it. RodarMain captures everything Main writes to the
 * console and is also used by AutoUpdateTests.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    /// <summary>
    /// Shares a collection with AutoUpdateTests so runs that redirect Console.Out never overlap.
    /// </summary>
    [Collection("Console")]
    public class ProgramaTests
    {
        private static readonly Type Programa = typeof(BridgeRunnerEngine).Assembly.GetType("Minedor.WelreTec.ErgoPC13.Program");

        /// <summary>
        /// Overload for commands expected to succeed: the test fails unless Main returns 0.
        /// </summary>
        internal static string RodarMain(Type program, params string[] args)
        {
            int rc;
            string texto = RodarMain(program, out rc, args);
            Assert.Equal(0, rc);
            return texto;
        }

        /// <summary>
        /// Main is non-public, so it is found and invoked by reflection. Console.Out is restored in
        /// finally even when Main throws; otherwise later tests would write into this StringWriter.
        /// </summary>
        internal static string RodarMain(Type program, out int rc, params string[] args)
        {
            TextWriter antes = Console.Out;
            var saida = new StringWriter();
            Console.SetOut(saida);
            try
            {
                MethodInfo main = program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                rc = (int)main.Invoke(null, new object[] { args });
            }
            finally { Console.SetOut(antes); }
            return saida.ToString();
        }

        [Fact]
        public void AjudaImprimeUsoDoAgente()
        {
            string texto = RodarMain(Programa, "--help");
            Assert.Contains("WelveVo.exe", texto);
            Assert.Contains("--self-test", texto);
            Assert.Contains("--bridge", texto);
        }
    
        [Fact]
        public void AuditJsonLeWinEpcIniDadoEServidorDaLinhaDeComando()
        {
            string ini = Path.Combine(Path.GetTempPath(), "winepc_" + Guid.NewGuid().ToString("N") + ".ini");
            // Values from this ini map as asserted below: ECG port 6 to COM6, version 2 to
            // USB_DIRETO, model 4 to INBRAMED_SUPER_ATL and treadmill port 3 to COM3.
            File.WriteAllText(ini, "[GERAL]\r\nPortaSerialEletro=6\r\nVersao_Eletro=2\r\n[ERGOMETRO]\r\nModelo=4\r\nPortaSerial=3\r\n");
            try
            {
                using (var srv = new ServidorTeste((rota, corpo) => "{\"ok\":true}"))
                {
                    string json = RodarMain(Programa, "--audit", "--json", "--winepc-ini", ini, "--servidor", srv.Url);
                    Assert.Contains("\"caminho_arquivo\": \"" + ini + "\"", json);
                    Assert.Contains("\"ecg_porta_com\": \"COM6\"", json);
                    Assert.Contains("\"ecg_modo_sugerido\": \"USB_DIRETO\"", json);
                    Assert.Contains("\"esteira_modelo_sugerido\": \"INBRAMED_SUPER_ATL\"", json);
                    Assert.Contains("\"esteira_porta_com\": \"COM3\"", json);
                    Assert.Contains("\"servidor_url\": \"" + srv.Url + "\"", json);
                    // The server answers any route, so it is reported online.
                    Assert.Contains("\"servidor_online\": true", json);
                }
            }
            finally { File.Delete(ini); }
        }

        [Fact]
        public void AjudanteDeTrocaCopiaSobreOAlvoERelancaComOsArgumentos()
        {
            int rc;
            // Without --target the helper refuses and returns 1.
            RodarMain(Programa, out rc, "--apply-swap-from-temp", "--wait-pid", "0");
            Assert.Equal(1, rc);
            string dir = Path.Combine(Path.GetTempPath(), "ajudante_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string alvo = Path.Combine(dir, "WelveVo.exe");
                File.WriteAllText(alvo, "velho");
                using (var srv = new ServidorTeste((rota, corpo) => "{\"versao\":\"1.0.134\",\"agente_disponivel\":false}"))
                {
                    // Relaunch arguments travel as Base64 of their UTF-8 text.
                    string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("--check-update --json --servidor " + srv.Url));
                    RodarMain(Programa, "--apply-swap-from-temp", "--target", alvo, "--wait-pid", "0", "--relaunch-b64", b64);
                    // The target now holds the running assembly's own bytes.
                    Assert.Equal(File.ReadAllBytes(Programa.Assembly.Location), File.ReadAllBytes(alvo));
                    // O alvo relancado com os argumentos decodificados consulta o servidor de teste.
                    for (int i = 0; i < 600 && srv.Corpos.Count == 0; i++) Thread.Sleep(50);
                    Assert.NotEmpty(srv.Corpos);
                }
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
