/*
 * Runs the engine's self-test through a line collector and checks its result.
 */
using System.Collections.Generic;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestAprovaAsSeteEtapas()
        {
            var linhas = new List<string>();
            int rc = BridgeRunnerEngine.ExecutarSelfTest(linhas.Add);
            Assert.Equal(0, rc);
            // Leading whitespace is trimmed, so indented step lines still count toward the seven.
            Assert.Equal(7, linhas.FindAll(l => l.TrimStart().StartsWith("[OK]")).Count);
            Assert.StartsWith("[SUCESSO]", linhas[linhas.Count - 1]);
        }
    }
}
