/*
 * Calls the installer's non-public static Main through reflection with --help and captures the
 * console in a StringWriter. It then checks for exit code 0 and for usage text that names the
 * station executable and the --silent switch.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    public class AjudaTests
    {
        [Fact]
        public void AjudaImprimeUsoDoInstalador()
        {
            // Console.Out is restored in finally, so a Main that throws cannot leave later tests
            // writing into this buffer.
            TextWriter antes = Console.Out;
            var saida = new StringWriter();
            Console.SetOut(saida);
            try
            {
                MethodInfo main = typeof(InstallerEngine).Assembly.GetType("Minedor.WelreTec.ErgoPC13.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal(0, (int)main.Invoke(null, new object[] { new[] { "--help" } }));
            }
            finally { Console.SetOut(antes); }
            Assert.Contains("Instalador_WelreTec_ErgoPC13_Estacao.exe", saida.ToString());
            Assert.Contains("--silent", saida.ToString());
        }
    }
}
