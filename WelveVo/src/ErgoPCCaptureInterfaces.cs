/*
 * Declares the two contracts for device capture: a transport that reads and writes the device
 * link, and a parser that turns raw bytes into decoded frames while counting valid frames and
 * bytes discarded during resynchronization.
 */
using System;
using System.Collections.Generic;

namespace Minedor.WelreTec.ErgoPC13
{
    public interface IErgoPCFrameParser
    {
        long QuadrosValidos { get; }
        long BytesDescartadosResync { get; }
        bool SaturacaoAtiva { get; }

        void ResetBuffer();

        void AplicarCalibracao(Dictionary<string, int> offsets, Dictionary<string, int> deltas);

        List<DecodedErgoPCFrame> AlimentarBytes(byte[] chunk);
    }

    public interface IErgoPCTransportDriver : IDisposable
    {
        bool IsOpen { get; }
        string TransportDescription { get; }

        void FlushBuffers(bool flushTx, bool flushRx);

        int CheckRxQueue(out int status);

        byte[] Read(int maxBytes, int timeoutMs);

        int Write(byte[] data, int timeoutMs);

        void Close(bool sendStop);
    }
}
