/*
 * Hands out HttpClient instances from one process-wide cache, so every TuyaClient that calls the
 * same scheme, host and port with the same request timeout reuses a single client.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using TuyaSmart.Cloud.Config;

namespace TuyaSmart.Cloud.Internal
{
    /// <summary>One HttpClient per endpoint host, shared by every TuyaClient.</summary>
    internal class TuyaHttpClientFactory
    {
        private static readonly TuyaHttpClientFactory instance = new TuyaHttpClientFactory();
        private readonly Dictionary<string, HttpClient> clients = new Dictionary<string, HttpClient>();

        internal static TuyaHttpClientFactory GetInstance() => instance;

        internal HttpClient GetDefaultClient(ClientConfig config, Uri uri)
        {
            var key = uri.GetLeftPart(UriPartial.Authority) + "|" + config.RequestTimeout;
            // The lock guards the shared Dictionary, which concurrent callers could otherwise
            // corrupt, and makes lookup and insert one step so two racing callers cannot create
            // two clients for one key.
            lock (clients)
            {
                if (!clients.TryGetValue(key, out var client))
                {
                    client = new HttpClient { Timeout = config.RequestTimeout };
                    clients[key] = client;
                }
                return client;
            }
        }
    }
}
