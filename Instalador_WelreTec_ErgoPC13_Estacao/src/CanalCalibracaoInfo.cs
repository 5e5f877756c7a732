/*
 * Holds the 1 mV calibration outcome of one physical lead as plain public fields: DC offset,
 * baseline after zeroing, measured pulse, the delta actually applied, the resulting microvolts per
 * count and whether the channel passed.
 */
namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Resultado da calibração 1 mV de um canal fisico.
    /// </summary>
    public class CanalCalibracaoInfo
    {
        public string Derivacao;
        public int OffsetDc;
        public int BaselinePosZero;
        public int Pulso1mVRaw;
        public int Delta1mVEfetivo;
        public double UvPorLsb;
        public bool Aprovado;
    }
}
