/*
 * Wraps Layer4Stack's TCP client for the link to one device, with a config that also carries a
 * cancellation token. The data processor buffers received bytes and cuts them into whole Tuya
 * frames. A frame is a 16-byte header (prefix, sequence, command, length) followed by as many
 * bytes as the length field gives, which is the payload plus 8 for CRC and suffix. On a bad prefix
 * or length it drops one byte at a time until it finds the next frame.
 */
using System.Collections.Generic;
using System.Threading;
using Layer4Stack.DataProcessors;
using Layer4Stack.Handlers.Interfaces;
using Layer4Stack.Models;
using Layer4Stack.Services;

namespace TuyaSmart.Device
{
    /// <summary>The TCP link to one device, on the device's command port.</summary>
    public class TuyaDeviceTcpClientService : TcpClientService
    {
        public TuyaDeviceTcpClientService(IDataProcessorProvider dataProcessorProvider, IClientEventHandler handler, TuyaDeviceClientConfig config, CancellationToken cancellationToken)
            : base(dataProcessorProvider, handler, config, cancellationToken)
        {
        }
    }

    public class TuyaDeviceClientConfig : ClientConfig
    {
        public TuyaDeviceClientConfig(string ipAddress, int port, CancellationToken cancellationToken)
            : base(ipAddress, port)
        {
            CancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken { get; }
    }

    public class TuyaDeviceMessageDataProcessorConfig
    {
        /// <summary>A frame that claims to be longer is taken as noise.</summary>
        public int MaxMessageLength { get; set; } = 65536;
    }

    /// <summary>Cuts the TCP stream into whole Tuya frames (prefix, header, length bytes, suffix).</summary>
    public class TuyaDeviceDataProcessor : IDataProcessor
    {
        private readonly TuyaDeviceMessageDataProcessorConfig config;
        /// <summary>
        /// Partial frames stay in this buffer between calls, so one processor instance must see
        /// exactly one byte stream.
        /// </summary>
        private readonly List<byte> buffer = new List<byte>();

        public TuyaDeviceDataProcessor(TuyaDeviceMessageDataProcessorConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Example: a 10-byte payload gives a length field of 18 and a whole frame of 34 bytes;
        /// with only 20 bytes buffered, the loop stops and keeps them for the next call.
        /// </summary>
        public IEnumerable<byte[]> ProcessReceivedRawData(byte[] data, int count)
        {
            for (var i = 0; i < count; i++)
                buffer.Add(data[i]);
            var frames = new List<byte[]>();
            while (buffer.Count >= 16)
            {
                // Without the prefix, one byte is dropped so the scan resyncs at the next offset.
                if (ReadInt(0) != TuyaNetwork.Prefix)
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                var length = ReadInt(12);
                // A length under 8 cannot hold the CRC and suffix, and a length over the maximum
                // counts as noise; either way one byte is dropped rather than waiting for a frame
                // that would never be whole.
                if (length < 8 || length > config.MaxMessageLength)
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                // Not enough bytes yet; the rest arrives in a later call.
                if (buffer.Count < 16 + length)
                    break;
                frames.Add(buffer.GetRange(0, 16 + length).ToArray());
                buffer.RemoveRange(0, 16 + length);
            }
            return frames;
        }

        private int ReadInt(int offset)
        {
            // Big-endian, the same byte order TuyaNetwork writes.
            return buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3];
        }
    }
}
