using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    /// <summary>
    /// Cria uma janela num exe a parte, ao lado do estacao_config.json dos testes, e nunca a mostra:
    /// a auditoria do construtor volta sem handle. A parte porque o host de testes engole as
    /// excecoes das threads do pool. Tambem compilado em Instalador.Tests.
    /// </summary>
    internal static class JanelaSemHandle
    {
        private static string Rodar(string dir, string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                string saida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return saida + "rc=" + p.ExitCode;
            }
        }

        /// <summary>Devolve o que o exe imprimiu e o seu codigo de saida.</summary>
        internal static string CriarEEsperar(string assembly, string tipo, string argsConstrutor)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllText(Path.Combine(dir, "sem_janela.cs"), "class SemJanela { static void Main() {\n"
                + "System.Activator.CreateInstance(System.Reflection.Assembly.LoadFrom(\"" + assembly + "\").GetType(\"Minedor.WelreTec.ErgoPC13." + tipo + "\")" + argsConstrutor + ");\n"
                + "System.Threading.Thread.Sleep(2000);\nSystem.Console.WriteLine(\"sobreviveu\");\n} }");
            Assert.EndsWith("rc=0", Rodar(dir, "mcs", "-r:System.Windows.Forms sem_janela.cs"));
            return Rodar(dir, "mono", "sem_janela.exe");
        }
    }
}
