using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    public class AjudaTests
    {
        [Fact]
        public void Vazio() { }
    }
}
