// Stand-in for the Layer4Stack library (not served by any package registry): only the members
// that TuyaSmart calls, written from those callers. A real TCP client over System.Net.Sockets.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Layer4Stack.DataProcessors;
using Layer4Stack.Handlers.Interfaces;
using Layer4Stack.Models;
using Layer4Stack.Services.Interfaces;

namespace Layer4Stack.Models
{
    public class ClientConfig
    {
        public ClientConfig(string ipAddress, int port)
        {
            IpAddress = ipAddress;
            Port = port;
        }

        public string IpAddress { get; }

        public int Port { get; }
    }

    public class ClientInfo
    {
        public ClientInfo(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken { get; }
    }

    public class DataContainer
    {
        public byte[] Payload { get; set; }
    }
}

namespace Layer4Stack.DataProcessors
{
    /// <summary>Cuts a received byte stream into whole messages.</summary>
    public interface IDataProcessor
    {
        IEnumerable<byte[]> ProcessReceivedRawData(byte[] buffer, int count);
    }

    public interface IDataProcessorProvider
    {
        IDataProcessor GetProcessor();
    }

    /// <summary>Creates one data processor per connection, each built from the same config.</summary>
    public class DataProcessorProvider<TProcessor, TConfig> : IDataProcessorProvider where TProcessor : IDataProcessor
    {
        private readonly TConfig config;

        public DataProcessorProvider(TConfig config)
        {
            this.config = config;
        }

        public IDataProcessor GetProcessor()
        {
            return (IDataProcessor)Activator.CreateInstance(typeof(TProcessor), config);
        }
    }
}

namespace Layer4Stack.Services.Interfaces
{
    public interface IClientService
    {
        bool Connected { get; }
    }
}

namespace Layer4Stack.Handlers.Interfaces
{
    public interface IClientEventHandler
    {
        void HandleClientConnected(IClientService senderObj, ClientInfo info);

        void HandleClientConnectionFailure(IClientService senderObj, ClientInfo info);

        void HandleClientDisconnected(IClientService senderObj, ClientInfo info);

        void HandleReceivedData(IClientService senderObj, DataContainer data);

        void HandleSentData(IClientService senderObj, DataContainer data);
    }
}

namespace Layer4Stack.Services
{
    /// <summary>
    /// TCP client: Connect works in the background and reports to the handler; each whole message
    /// that the data processor cuts from the stream goes to HandleReceivedData.
    /// </summary>
    public class TcpClientService : IClientService
    {
        private readonly IDataProcessorProvider dataProcessorProvider;
        private readonly IClientEventHandler handler;
        private readonly ClientInfo clientInfo;
        private TcpClient tcpClient;

        public TcpClientService(IDataProcessorProvider dataProcessorProvider, IClientEventHandler handler, ClientConfig config, CancellationToken cancellationToken)
        {
            this.dataProcessorProvider = dataProcessorProvider;
            this.handler = handler;
            Config = config;
            clientInfo = new ClientInfo(cancellationToken);
        }

        public ClientConfig Config { get; }

        public bool Connected => tcpClient?.Connected == true;

        public void Connect()
        {
            Task.Run(async () =>
            {
                var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(Config.IpAddress, Config.Port, clientInfo.CancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    client.Dispose();
                    handler.HandleClientConnectionFailure(this, clientInfo);
                    return;
                }
                tcpClient = client;
                handler.HandleClientConnected(this, clientInfo);
                await Receive(client).ConfigureAwait(false);
            });
        }

        private async Task Receive(TcpClient client)
        {
            var processor = dataProcessorProvider.GetProcessor();
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = await client.GetStream().ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    foreach (var message in processor.ProcessReceivedRawData(buffer, count))
                        handler.HandleReceivedData(this, new DataContainer { Payload = message });
                }
            }
            catch (Exception)
            {
                // a reset or a closed socket ends the connection like an orderly close
            }
            client.Dispose();
            if (Interlocked.CompareExchange(ref tcpClient, null, client) == client)
                handler.HandleClientDisconnected(this, clientInfo);
        }

        public bool Send(byte[] data)
        {
            try
            {
                tcpClient.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception)
            {
                return false;
            }
            handler.HandleSentData(this, new DataContainer { Payload = data });
            return true;
        }

        public void Disconnect()
        {
            // Closing the socket ends Receive, which reports the disconnection.
            var client = tcpClient;
            try
            {
                client?.Client?.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // already closed by the peer
            }
            client?.Close();
        }
    }
}
