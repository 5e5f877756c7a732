/*
 * Defines a parser that is fed raw byte chunks and returns decoded frames, keeping buffer state
 * between calls and counting valid frames and resync discards.
 */
using System.Collections.Generic;

namespace Minedor.WelreTec.ErgoPC13
{
    public interface IErgoPCFrameParser
    {
        void ResetBuffer();
        void AplicarCalibracao(Dictionary<string, int> offsets, Dictionary<string, int> deltas);
        List<DecodedErgoPCFrame> AlimentarBytes(byte[] chunk);
        long QuadrosValidos { get; }
        long BytesDescartadosResync { get; }
        bool SaturacaoAtiva { get; }
    }
}
