/*
 * Three sealed classes with only public fields and no methods, so every field starts at its type's
 * default (null, zero or false) until code elsewhere sets it.
 */
using System.Collections.Generic;

namespace Minedor.WelreTec.ErgoPC13
{
    public sealed class EsteiraProtocolProfile
    {
        public string Codigo;
        public string TipoErgometro;
        public string Nome;
        public string Protocolo;
        public int BaudRate;
        public string Paridade;
        public bool Dtr;
        public bool Rts;
        public int IntervaloCicloMs;
        public double VelocidadeMinMarchaKmh;
        public double VelocidadeMaxKmh;
        public double InclinacaoMaxPct;
        public double CargaMinMarchaWatts;
        public double CargaMaxWatts;
        public double TorqueMaxKgfm;
    }

    public sealed class EsteiraCargaCodificada
    {
        /// <summary>
        /// Starts null, because no list is created here; check it before iterating or adding
        /// frames.
        /// </summary>
        public List<byte[]> Quadros;
        public int NovoInbramedRaw;
        public double VelocidadeQuantizadaKmh;
        public double InclinacaoQuantizadaPct;
    }

    public sealed class CicloRxFrame
    {
        public double Rpm;
        public int ValorRaw;
        public double PotenciaWatts;
        public double TorqueKgfm;
        public string FaixaCadenciaRpm;
        public string FrameAscii;
    }
}
