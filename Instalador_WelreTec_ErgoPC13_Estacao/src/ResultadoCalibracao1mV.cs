/*
 * Holds the outcome of one 1 mV calibration run as plain public fields: handshake and success
 * flags, the error text of an early exit, frame counts of the three captures, the offsets and
 * deltas handed to the parser keyed by lead name, and one CanalCalibracaoInfo per channel.
 */
using System.Collections.Generic;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Resultado da calibração 1 mV (USB ou serial).
    /// </summary>
    public class ResultadoCalibracao1mV
    {
        public bool Sucesso;
        public bool PingOk;
        public string Erro;
        public int QuadrosZero;
        public int QuadrosBase;
        public int Quadros1mV;
        /// <summary>Null until the calibration reaches its per-channel step.</summary>
        public Dictionary<string, int> OffsetsDc;
        public Dictionary<string, int> Deltas1mV;
        public bool CalibracaoFallbackNominal;
        public readonly List<CanalCalibracaoInfo> Canais = new List<CanalCalibracaoInfo>();
    }
}
