/*
 * Builds and runs the updater as a Windows service that logs through Serilog, binds the "SellaVo"
 * configuration section to AppOptions and registers three named HttpClients plus the singleton
 * services and the Worker hosted service. Startup reads the options once, turns the TLS setting
 * into SslProtocols and, when validation is enabled, loads extra CA certificates from a PEM file.
 * Every client's primary handler is a SocketsHttpHandler whose certificate callback passes the
 * client name and those certificates to TlsValidationLogger.LogAndDecide. Each client is wrapped
 * in a Polly retry policy with exponential backoff.
 */
using SellaVo.Configuration;
using SellaVo.Infrastructure.Security;
using SellaVo.Logging;
using SellaVo.Services.Core;
using SellaVo.Services.Diagnostics;
using SellaVo.Services.Updates;
using SellaVo.Utilities;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Resources;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Polly;
using Polly.Extensions.Http;
using Serilog;

namespace SellaVo
{
    public class Program
    {
        // Cache parsed certs to avoid repeated Base64+PEM parsing per request
        private static readonly ConcurrentDictionary<string, X509Certificate2[]> _pemCache = new();

        public static void Main(string[] args)
        {
            // Logging is configured before the try block so that startup failures and the final
            // shutdown message can still be logged.
            LoggingConfigurator.Configure();

            try
            {
                Log.Information("=======================================");
                Log.Information("TeamCare Updater v4.0 - SubDirectories fixed");
                Log.Information("=======================================");
                // Run blocks until the host shuts down; exceptions from building or running are
                // logged as fatal and not rethrown, and the finally block flushes Serilog on both
                // paths.
                CreateHostBuilder(args).Build().Run();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Updater Service terminated unexpectedly");
            }
            finally
            {
                Log.Information("Updater Service stopped");
                Log.CloseAndFlush();
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(options => { options.ServiceName = "TeamCareUpdater"; })
                .UseSerilog()
                .ConfigureServices((hostContext, services) =>
                {
                    // Configure registers AppOptions for injection into services, while the
                    // separate Get call below binds a snapshot right away because the client setup
                    // needs the values now; a missing section yields default AppOptions instead of
                    // null.
                    var configuration = hostContext.Configuration;

                    services.Configure<AppOptions>(configuration.GetSection("SellaVo"));

                    var appOptions = configuration.GetSection("SellaVo").Get<AppOptions>() ?? new AppOptions();
                    var tlsProtocols = ParseTlsProtocols(appOptions.TlsVersion);

                    // ========================================
                    // Load Certificate for SSL/TLS Validation
                    // ========================================
                    X509Certificate2[] extraCAs = Array.Empty<X509Certificate2>();

                    // extraCAs stays empty when validation is disabled, when the file is missing
                    // or when loading fails, and every client's certificate callback receives that
                    // same array.
                    if (appOptions.EnableCertificateValidation)
                    {
                        // Path.Combine returns CertificatePath unchanged when it is already
                        // absolute; a relative path is resolved against the application folder,
                        // not the working directory.
                        var fullCertPath = Path.Combine(AppContext.BaseDirectory, appOptions.CertificatePath);

                        if (System.IO.File.Exists(fullCertPath))
                        {
                            extraCAs = LoadCertificatesFromPemFile(fullCertPath);
                        }
                        else
                        {
                            Log.Warning("Certificate file not found: {Path}", fullCertPath);
                        }
                    }
                    else
                    {
                        Log.Warning("Certificate validation is DISABLED - not recommended for production!");
                    }

                    // ========================================
                    // HTTP Clients WITH SSL/TLS Validation
                    // ========================================
                    services.AddHttpClient("VersionClient", client =>
                        {
                            // Ten seconds suits small version lookups, while FileDownloader below
                            // allows five minutes for file transfers from the same base URL.
                            client.BaseAddress = new Uri(appOptions.AwsS3BaseUrl);
                            client.Timeout = TimeSpan.FromSeconds(10);
                            client.DefaultRequestHeaders.Add("User-Agent", "SellaVo/4.0");
                            client.DefaultRequestHeaders.Add("Accept", "text/plain");
                        })
                        .ConfigurePrimaryHttpMessageHandler(() =>
                            CreateSecureHttpHandler("VersionClient", extraCAs, tlsProtocols, appOptions))
                        .AddPolicyHandler(GetRetryPolicy(3));

                    services.AddHttpClient("FileDownloader", client =>
                        {
                            client.BaseAddress = new Uri(appOptions.AwsS3BaseUrl);
                            client.Timeout = TimeSpan.FromMinutes(5);
                            client.DefaultRequestHeaders.Add("User-Agent", "SellaVo/4.0");
                            client.DefaultRequestHeaders.Add("Accept", "*/*");
                        })
                        .ConfigurePrimaryHttpMessageHandler(() =>
                            CreateSecureHttpHandler("FileDownloader", extraCAs, tlsProtocols, appOptions))
                        .AddPolicyHandler(GetRetryPolicy(3));

                    services.AddHttpClient("TeamCareApi", client =>
                        {
                            client.BaseAddress = new Uri(appOptions.TeamCareApiBaseUrl);
                            // Timeout and retry count come from configuration for this client
                            // only; the other two are fixed at three retries.
                            client.Timeout = TimeSpan.FromSeconds(appOptions.ApiTimeoutSeconds);
                            client.DefaultRequestHeaders.Add("User-Agent", "SellaVo/4.0");
                        })
                        .ConfigurePrimaryHttpMessageHandler(() =>
                        {
                            return CreateSecureHttpHandler("TeamCareApi", extraCAs, tlsProtocols, appOptions, false);
                        })
                        .AddPolicyHandler(GetRetryPolicy(appOptions.ApiRetryCount));

                    // ========================================
                    // Services
                    // ========================================
                    services.AddSingleton<TeamCareTokenProvider>();
                    services.AddSingleton<TeamCareApiClient>();
                    services.AddSingleton<SystemDiagnosticsCollector>();
                    services.AddSingleton<SystemInformationCollector>();
                    services.AddSingleton<ServiceMonitoringService>();
                    services.AddSingleton<HealthMonitoringService>();
                    services.AddSingleton<PatchUpdateService>();
                    services.AddSingleton<SelfUpdateService>();
                    // Registers the static Serilog logger instance so services can take Serilog's
                    // ILogger as a constructor dependency.
                    services.AddSingleton(Log.Logger);

                    // The Worker is the only hosted service, so the singletons above are created
                    // only when it or something it resolves asks for them.
                    services.AddHostedService<Worker>();
                });

        // ========================================
        // HELPER METHODS WITH DETAILED LOGGING
        // ========================================
        private static SocketsHttpHandler CreateSecureHttpHandler(string clientName,
            X509Certificate2[] extraCAs,
            SslProtocols tlsProtocols,
            AppOptions options,
            bool enableCompression = false)
        {
            // None of the three registrations asks for compression, so AutomaticDecompression is
            // None for every client built here.
            return new SocketsHttpHandler
            {
                MaxConnectionsPerServer = options.HttpClientMaxConnectionsPerServer,
                PooledConnectionLifetime = TimeSpan.FromMinutes(options.HttpClientConnectionLifetimeMinutes),
                AutomaticDecompression = enableCompression
                    ? DecompressionMethods.GZip | DecompressionMethods.Deflate
                    : DecompressionMethods.None,
                SslOptions = new SslClientAuthenticationOptions
                {
                    EnabledSslProtocols = tlsProtocols,
                    RemoteCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                        TlsValidationLogger.LogAndDecide(
                            sender,
                            cert,
                            chain,
                            sslPolicyErrors,
                            clientName,
                            extraCAs)
                }
            };
        }

        /// <summary>
        /// Accepts SslProtocols names separated by comma, semicolon or pipe, case-insensitively;
        /// for example "tls12; Tls13" yields Tls12 | Tls13, and unrecognised parts are skipped
        /// silently.
        /// </summary>
        private static SslProtocols ParseTlsProtocols(string tlsVersion)
        {
            try
            {
                var protocols = SslProtocols.None;
                var parts = tlsVersion.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var part in parts)
                {
                    var trimmed = part.Trim();
                    if (Enum.TryParse<SslProtocols>(trimmed, true, out var protocol))
                    {
                        protocols |= protocol;
                    }
                }

                // Reached when nothing parsed, for example "1.2" or an empty string; the fallback
                // is the same pair as in the catch block.
                if (protocols == SslProtocols.None)
                {
                    Log.Warning("Invalid TLS version '{Version}', defaulting to TLS 1.2 and 1.3", tlsVersion);
                    protocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                }

                return protocols;
            }
            catch
            {
                // A null setting makes Split throw and lands here, returning TLS 1.2 and 1.3
                // without the warning logged above.
                return SslProtocols.Tls12 | SslProtocols.Tls13;
            }
        }

        /// <summary>
        /// Certificate loading: supports multiple certs & full PEM format
        /// </summary>
        private static X509Certificate2[] LoadCertificatesFromPemFile(string path)
        {
            try
            {
                // Check file existence before cache so path-change is handled correctly
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                    return Array.Empty<X509Certificate2>();

                var absolutePath = Path.GetFullPath(path);

                // Return cached result and avoid recomputing for every request
                if (_pemCache.TryGetValue(absolutePath, out var cached))
                {
                    Log.Debug("Using cached certificates from {Path}", path);
                    return cached;
                }

                // The regex captures only the text between each BEGIN and END CERTIFICATE marker,
                // lazily, so a bundle yields one match per certificate and other PEM blocks such
                // as keys are ignored.
                var content = System.IO.File.ReadAllText(path);
                var matches = Regex.Matches(
                    content,
                    "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----",
                    RegexOptions.Singleline
                );

                var certs = new List<X509Certificate2>();
                foreach (Match m in matches)
                {
                    // PEM bodies are wrapped across lines, so all whitespace is removed before
                    // Base64 decoding.
                    var base64 = Regex.Replace(m.Groups[1].Value, @"\s+", "");
                    // Malformed Base64 throws FormatException, which discards the certificates
                    // already parsed from the file; nothing is cached on failure, so a later call
                    // parses the file again.
                    var bytes = Convert.FromBase64String(base64);
                    certs.Add(new X509Certificate2(bytes));
                }

                // A file with no certificate blocks produces an empty array, and that empty result
                // is cached too.
                var result = certs.ToArray();
                // Store under normalized key so changes to path produce new entries
                _pemCache[absolutePath] = result;
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load certificates from {Path}", path);
                return Array.Empty<X509Certificate2>();
            }
        }

        /// <summary>
        /// Handles HttpRequestException, 408 and 5xx responses; the extra 500-or-above check
        /// overlaps the built-in 5xx handling.
        /// </summary>
        private static IAsyncPolicy<HttpResponseMessage> GetRetryPolicy(int retryCount = 3)
        {
            return HttpPolicyExtensions
                .HandleTransientHttpError()
                .OrResult(r => (int)r.StatusCode >= 500)
                .WaitAndRetryAsync(
                    retryCount,
                    retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
                    onRetry: (outcome, timespan, retryAttempt, context) =>
                    {
                        // When the attempt failed with an exception instead of a response, Result
                        // is null and the status code is logged as null.
                        Log.Warning(
                            "HTTP retry {RetryAttempt}/{MaxRetries} after {Delay}s due to {StatusCode}",
                            retryAttempt,
                            retryCount,
                            timespan.TotalSeconds,
                            outcome.Result?.StatusCode);
                    });
        }
    }
}
