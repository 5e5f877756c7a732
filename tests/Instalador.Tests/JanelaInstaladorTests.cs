/*
 * Drives the installer window through its private controls, which are read by field name through
 * reflection. One test checks that an audit finishing before the window handle exists leaves the
 * process alive. The install test shows the form, waits for Instalar to enable, fills in the
 * folder and server, unchecks the optional steps and clicks. A WinForms timer closes each extra
 * window that opens and records its title, which ends the wait. The files left in the chosen
 * folder are checked after the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Minedor.WelreTec.ErgoPC13.Testes
{
    /// <summary>Abre a janela do instalador (Xvfb na CI) e aciona Instalar, como administrador.</summary>
    public class JanelaInstaladorTests
    {
        /// <summary>
        /// GetField returns null for a name that does not match, and the GetValue call then throws,
        /// so these strings must follow the form's field names.
        /// </summary>
        private static T Campo<T>(InstallerMainForm form, string nome)
        {
            return (T)typeof(InstallerMainForm).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Pumps the message loop between polls so that form callbacks and the timer run on this
        /// thread; 1200 tries of 25 ms allow about 30 s before the final assert.
        /// </summary>
        private static void Esperar(Func<bool> condicao)
        {
            for (int i = 0; i < 1200 && !condicao(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(25);
            }
            Assert.True(condicao());
        }

        [Fact]
        public void AuditoriaQueVoltaAntesDaJanelaExistirNaoDerrubaOProcesso()
        {
            // Expects the helper's output to report survival followed by exit code 0.
            Assert.Equal("sobreviveu\nrc=0", JanelaSemHandle.CriarEEsperar("Instalador_WelreTec_ErgoPC13_Estacao.exe", "InstallerMainForm", ""));
        }

        [Fact]
        public void InstalarGravaAgenteEConfigNaPastaDigitada()
        {
            string dir = Path.Combine(Path.GetTempPath(), "janela_" + Guid.NewGuid().ToString("N"));
            var mensagens = new List<string>();
            try
            {
                using (var form = new InstallerMainForm())
                using (var fecharMensagens = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    form.Show();
                    Button instalar = Campo<Button>(form, "_btnInstalar");
                    Esperar(() => instalar.Enabled);
                    Campo<TextBox>(form, "_txtInstallDir").Text = dir;
                    Campo<TextBox>(form, "_txtServidor").Text = "http://127.0.0.1:19";
                    // Unchecking these leaves copying the agent and the config as the steps under
                    // test.
                    foreach (string chk in new[] { "_chkDriverUsb", "_chkDriverC300", "_chkHosts", "_chkAtalho" })
                        Campo<CheckBox>(form, chk).Checked = false;
                    // A mensagem de sucesso e modal: o timer a fecha e guarda o titulo.
                    fecharMensagens.Tick += (s, e) =>
                    {
                        // ToList takes a snapshot of OpenForms before closing anything, because
                        // Close changes the collection being enumerated; the main form is skipped
                        // so the test keeps control of it.
                        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                        {
                            mensagens.Add(f.Text);
                            f.Close();
                        }
                    };
                    fecharMensagens.Start();
                    instalar.PerformClick();
                    // Reauditar no meio da instalacao religaria Instalar ao fim da auditoria.
                    Assert.False(Campo<Button>(form, "_btnReauditar").Enabled);
                    // The success box is the first window to open, so its captured title also
                    // marks the end of the install.
                    Esperar(() => mensagens.Count > 0);
                    Assert.Contains("[CONCLUIDO] Instalacao e auditoria finalizadas com sucesso!", Campo<TextBox>(form, "_txtLog").Text);
                    form.Close();
                }
                Assert.Equal("WelreTec ErgoPC13", mensagens[0]);
                // A first byte of 'M' shows that an executable image, not an empty or text file,
                // was written.
                Assert.Equal((byte)'M', File.ReadAllBytes(Path.Combine(dir, "WelreTecErgoPCBridge.exe"))[0]);
                Assert.Equal("http://127.0.0.1:19", EstacaoLocalConfig.LoadOrDefault(Path.Combine(dir, "estacao_config.json")).ServidorUrl);
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
