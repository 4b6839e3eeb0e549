/*
 * Hands out one shared HttpClient, rebuilding it under a lock when none exists yet or the current
 * one is over five minutes old. Each rebuild creates a fresh handler limited to TLS 1.2 and 1.3,
 * without a proxy or cookies. It also sets the User-Agent and AUTH-TOKEN headers from values read
 * at that moment, so a changed token is only sent after the next rebuild. The replaced client is
 * disposed in the background after the request timeout rather than at once.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using ZenleRix.Properties;

namespace ZenleRix.Model.Utilities;

using Selnevik.Model;
using System;
using System.Threading;

public static class HttpClientFactory
{
    private static HttpClient? _httpClient;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ConnectionLifetime = TimeSpan.FromMinutes(4);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(3);

    private static readonly object LockObj = new();
    /// <summary>
    /// MinValue forces a build on the first access. The age check uses UtcNow, so daylight saving
    /// shifts do not affect it.
    /// </summary>
    private static DateTime _lastRefresh = DateTime.MinValue;

    public static HttpClient Instance
    {
        get
        {
            lock (LockObj)
            {
                if (_httpClient == null || DateTime.UtcNow - _lastRefresh > RefreshInterval)
                {
                    // Dispose old client if exists, once any request still using it has had its
                    // full timeout to finish
                    var oldClient = _httpClient;
                    // The disposal runs as an unawaited continuation, so the lock is released
                    // without waiting the three minutes.
                    if (oldClient != null) _ = Task.Delay(RequestTimeout).ContinueWith(_ => oldClient.Dispose());

                    var handler = new SocketsHttpHandler
                    {
                        SslOptions = new SslClientAuthenticationOptions
                        {
                            EnabledSslProtocols =
                                SslProtocols.Tls12 | SslProtocols.Tls13, // TLS 1.2 + TLS 1.3
                        },
                        PooledConnectionLifetime = ConnectionLifetime,
                        UseProxy = false,
                        UseCookies = false
                    };

                    var client = new HttpClient(handler)
                    {
                        Timeout = RequestTimeout
                    };

                    client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent",
                        $"Selnevik/{Details.version()}, {Environment.OSVersion}");

                    // A null setting value still sends the header, with an empty value.
                    client.DefaultRequestHeaders.TryAddWithoutValidation("AUTH-TOKEN", 
                        Settings.Default["authToken"]?.ToString() ?? string.Empty);

                    _httpClient = client;
                    _lastRefresh = DateTime.UtcNow;
                }

                return _httpClient;
            }
        }
    }
}
