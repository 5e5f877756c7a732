/*
 * Drives the agent's main window under a display. One test checks, in a child process, that
 * building BridgeMainForm without ever showing it does not crash. The other edits a field, clicks
 * Salvar Config and reads the saved estacao_config.json back.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    /// <summary>Abre a janela do agente (Xvfb na CI) e aciona o botao Salvar.</summary>
    public class JanelaTests
    {
        /// <summary>
        /// Depth-first search through nested controls for the first Button whose text matches
        /// exactly; returns null when none is found.
        /// </summary>
        private static Control Achar(Control raiz, string texto)
        {
            foreach (Control c in raiz.Controls)
            {
                if (c is Button && c.Text == texto) return c;
                Control f = Achar(c, texto);
                if (f != null) return f;
            }
            return null;
        }

        [Fact]
        public void AuditoriaQueVoltaAntesDaJanelaExistirNaoDerrubaOProcesso()
        {
            // The child process prints sobreviveu only if it lasts the 2-second wait after the
            // constructor, then exits with 0.
            Assert.Equal("sobreviveu\nrc=0", JanelaSemHandle.CriarEEsperar("WelveVo.exe", "BridgeMainForm", ", false, \"\", true"));
        }

        [Fact]
        public void SalvarGravaConfigDaTela()
        {
            // The form saves to the config beside the test binaries; its original text is restored
            // in finally.
            string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "estacao_config.json");
            string original = File.ReadAllText(cfg);
            try
            {
                using (var form = new BridgeMainForm(false, "", true))
                {
                    form.Show();
                    // Processes pending messages so the shown form finishes loading before the
                    // field is changed.
                    Application.DoEvents();
                    ((TextBox)typeof(BridgeMainForm).GetField("_txtEstacao", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form)).Text = "SALA_JANELA";
                    ((Button)Achar(form, "Salvar Config")).PerformClick();
                    EstacaoLocalConfig salvo = EstacaoLocalConfig.LoadOrDefault(cfg);
                    Assert.Equal("SALA_JANELA", salvo.EstacaoId);
                    // The server URL field was not edited, yet it is written back as well.
                    Assert.Equal("http://127.0.0.1:9", salvo.ServidorUrl);
                    form.Close();
                }
            }
            finally { File.WriteAllText(cfg, original); }
        }
    }
}
