/*
 * Supplies one HttpClient for the whole process, built on first access to Shared; Lazy's default
 * mode gives concurrent first callers the same instance. Every request carries the set User-Agent
 * and the 30-second timeout.
 */
using System;
using System.Net.Http;

namespace MapPhotoExplorer
{
    public static class HttpClientProvider
    {
        private static readonly Lazy<HttpClient> _shared = new Lazy<HttpClient>(() =>
        {
            // Recycling pooled connections every two minutes lets the long-lived client pick up
            // DNS changes.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
                MaxConnectionsPerServer = 10
            };
            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            client.DefaultRequestHeaders.Add("User-Agent", "MapPhotoExplorer/1.0 (contact@mapphoto.example)");
            return client;
        });

        public static HttpClient Shared => _shared.Value;
    }
}
