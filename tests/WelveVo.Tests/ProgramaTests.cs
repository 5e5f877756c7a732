using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    public class ProgramaTests
    {
        internal static string RodarMain(Type program, params string[] args)
        {
            TextWriter antes = Console.Out;
            var saida = new StringWriter();
            Console.SetOut(saida);
            try
            {
                MethodInfo main = program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                object rc = main.Invoke(null, new object[] { args });
                Assert.Equal(0, (int)rc);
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
