/*
 * Holds one decoded ECG frame as plain public fields: the nine raw ADC samples placed by channel
 * ID, the thirteen output leads in microvolts and the saturation flags, filled by the parsers.
 */
namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Quadro ECG decodificado (USB 20 B ou serial 14 B).
    /// </summary>
    public class DecodedErgoPCFrame
    {
        /// <summary>Amostras ADC 12 bits na ordem de ErgoPCConstants.PhysicalLeads9.</summary>
        public int[] AdcRaw9;
        /// <summary>Saida em µV na ordem de ErgoPCConstants.Leads13Names.</summary>
        public int[] LeadsUv13;
        public bool SaturacaoAtiva;
        public bool[] CanaisSaturados9;
    }
}
