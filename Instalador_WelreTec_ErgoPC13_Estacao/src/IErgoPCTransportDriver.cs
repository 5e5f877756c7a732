/*
 * Defines a device byte transport with open state, buffer flushing, receive-queue polling, timed
 * reads and writes, and closing.
 */
using System;

namespace Minedor.WelreTec.ErgoPC13
{
    public interface IErgoPCTransportDriver : IDisposable
    {
        bool IsOpen { get; }
        void FlushBuffers(bool flushTx, bool flushRx);
        int CheckRxQueue(out int status);
        byte[] Read(int maxBytes, int timeoutMs);
        int Write(byte[] data, int timeoutMs);
        void Close(bool sendStop);
        string TransportDescription { get; }
    }
}
