/*
 * Two plain data holders for audit values read from the legacy configuration file and the
 * registry; they have no behaviour, and other code fills their public fields.
 */
namespace Minedor.WelreTec.ErgoPC13
{
    public class WinEpcIniAuditInfo
    {
        public bool Encontrado;
        public string CaminhoArquivo;
        public int PortaSerialEletroNum;
        public string EcgPortaCom;
        public int VersaoEletroNum;
        public string EcgModoSugerido;
        public int TipoErgometroNum;
        public bool ControleAutomatico;
        public string ModeloEsteiraRaw;
        public string EsteiraModeloSugerido;
        public int PortaSerialEsteiraNum;
        public string EsteiraPortaCom;

        /// <summary>
        /// String fields start empty rather than null, suggested modes start at fixed defaults, and
        /// the two numeric fields start at -1, which no non-negative value can match.
        /// </summary>
        public WinEpcIniAuditInfo()
        {
            CaminhoArquivo = "";
            EcgPortaCom = "";
            VersaoEletroNum = -1;
            EcgModoSugerido = ErgoPCConstants.DefaultEcgModo;
            TipoErgometroNum = -1;
            ControleAutomatico = true;
            ModeloEsteiraRaw = "";
            EsteiraModeloSugerido = ErgoPCConstants.DefaultEsteiraModelo;
            EsteiraPortaCom = "";
        }
    }

    public class ErgoControlRegistryAuditInfo
    {
        public bool Encontrado;
        public string PortaCom;
        public string ErgometroRaw;
        public string BicicletaRaw;
        public string ModeloRaw;
        public string TipoErgometro;
        public string EsteiraModeloSugerido;
        public string ModoCargaSugerido;
        public string MultCarga;

        /// <summary>
        /// Raw strings start empty, and the type, treadmill model, load mode and multiplier start
        /// at fixed suggested defaults until filled from the registry.
        /// </summary>
        public ErgoControlRegistryAuditInfo()
        {
            PortaCom = "";
            ErgometroRaw = "";
            BicicletaRaw = "";
            ModeloRaw = "";
            TipoErgometro = "ESTEIRA";
            EsteiraModeloSugerido = "INBRAMED_CG04";
            ModoCargaSugerido = "CARGA";
            MultCarga = "x5";
        }
    }
}
