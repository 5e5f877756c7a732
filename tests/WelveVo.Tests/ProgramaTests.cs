using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    [Collection("Console")]
    public class ProgramaTests
    {
        internal static string RodarMain(Type program, params string[] args)
        {
            int rc;
            string texto = RodarMain(program, out rc, args);
            Assert.Equal(0, rc);
            return texto;
        }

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
            string texto = RodarMain(typeof(BridgeRunnerEngine).Assembly.GetType("Minedor.WelreTec.ErgoPC13.Program"), "--help");
            Assert.Contains("WelveVo.exe", texto);
            Assert.Contains("--self-test", texto);
            Assert.Contains("--bridge", texto);
        }
    }
}
