using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Serilog;

namespace SellaVo.Utilities
{
    /// <summary>
    /// Server certificate validation callback that logs the details and decides whether to accept.
    /// It accepts only a clean result, or a chain error alone whose chain builds successfully
    /// through app-supplied CAs.
    /// </summary>
    internal static class TlsValidationLogger
    {
        private static readonly ILogger Log = Serilog.Log.ForContext(typeof(TlsValidationLogger));

        // keep a very small, thread-safe cache to avoid spamming identical warnings
        private static readonly ConcurrentDictionary<string, DateTime> _recent = new();
        /// <summary>
        /// An identical error key within this window gets only a short line instead of the full
        /// detail. The dictionary is never pruned, so each distinct key stays for the life of the
        /// process.
        /// </summary>
        private static readonly TimeSpan _suppressWindow = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Returns true only when there are no policy errors, or when the only error is the chain
        /// and the custom chain below builds and includes one of extraCAs. A host name mismatch is
        /// never accepted. Every other path returns false, including exceptions.
        /// </summary>
        public static bool LogAndDecide(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors, string clientName, X509Certificate2[] extraCAs)
        {
            // If there are no TLS errors, accept
            if (sslPolicyErrors == SslPolicyErrors.None) return true;

            // Always write an Error-level top line so ops and CloudWatch alarms catch it.
            Log.Error("TLS validation error detected for client={Client}", clientName);

            try
            {
                // Try to extract a host/name from sender (SslStream or HttpRequestMessage)
                string? host = TryGetHostFromSender(sender) ?? "unknown-host";

                // Compute cert identity fingerprint (thumbprint) — safe fallback
                string? thumb = (cert as X509Certificate2)?.Thumbprint ?? cert?.GetCertHashString() ?? "no-thumb";

                // simple dedupe key: client|host|policyErrors|thumb
                var key = $"{clientName}|{host}|{(int)sslPolicyErrors}|{thumb}";
                var now = DateTime.UtcNow;
                // Each suppressed hit refreshes the timestamp, so a steady stream of the same
                // error under five minutes apart stays suppressed indefinitely.
                var suppressed = _recent.TryGetValue(key, out var last) && (now - last) < _suppressWindow;
                if (suppressed)
                {
                    // Only the detailed warnings are suppressed; the extra-CA check below still
                    // decides, as it did for the first occurrence.
                    Log.Information("Suppressing repeated TLS validation error log for client={Client} host={Host} errors={Errors}", clientName, host, sslPolicyErrors);
                }

                // Record this occurrence
                _recent[key] = now;

                // Detailed human-friendly log lines (keeps a single concise high-level line + details below)
                var certSubject = cert?.Subject ?? "<null>";
                var certIssuer = cert?.Issuer ?? "<null>";
                var certNotBefore = (cert is X509Certificate2 c2) ? c2.NotBefore.ToString("o") : "n/a";
                var certNotAfter = (cert is X509Certificate2 c3) ? c3.NotAfter.ToString("o") : "n/a";

                // concise warning (one short line) for the quick view
                if (!suppressed) Log.Warning("TLS validation error: client={Client} host={Host} sslPolicyErrors={Errors}; leaf-subject=\"{Subject}\" issuer=\"{Issuer}\" thumb=\"{Thumb}\" valid={NotBefore}..{NotAfter}",
                    clientName,
                    host,
                    sslPolicyErrors,
                    certSubject,
                    certIssuer,
                    thumb,
                    certNotBefore,
                    certNotAfter);

                // Log chain statuses (friendly)
                if (chain != null && !suppressed)
                {
                    foreach (var st in chain.ChainStatus ?? Array.Empty<X509ChainStatus>())
                    {
                        Log.Warning(" → chain status: {Status} - {Info}", st.Status, (st.StatusInformation ?? string.Empty).Trim());
                    }

                    for (int idx = 0; idx < chain.ChainElements.Count; idx++)
                    {
                        var el = chain.ChainElements[idx];
                        var statuses = el.ChainElementStatus?.Select(s => s.Status.ToString() + (string.IsNullOrWhiteSpace(s.StatusInformation) ? "" : (":" + s.StatusInformation.Trim())));
                        Log.Warning(" → chain element #{Index}: subject={ElemSubject} issuer={ElemIssuer} statuses={Statuses}",
                            idx,
                            el.Certificate?.Subject,
                            el.Certificate?.Issuer,
                            string.Join("|", statuses ?? Enumerable.Empty<string>()));
                    }
                }

                // Optional: test whether supplied extra CAs could produce an 'ok' custom chain. Only
                // a chain error can be cured that way; a name mismatch stays a rejection.
                if (extraCAs != null && extraCAs.Length > 0 && sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    // Any exception while building the chain falls through to rejection.
                    try
                    {
                        // convert cert to X509Certificate2 (no ownership transfer)
                        X509Certificate2 leaf = cert is X509Certificate2 existingLeaf
                            ? existingLeaf
                            : new X509Certificate2(cert);

                        using var ch = new X509Chain();
                        ch.ChainPolicy.ExtraStore.AddRange(extraCAs);
                        // Online revocation checking can make network calls inside the TLS
                        // callback and can fail the build when the revocation servers are
                        // unreachable.
                        ch.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                        ch.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                        bool ok = ch.Build(leaf);
                        if (ok)
                        {
                            // A successful build is not enough on its own. Some element of the
                            // chain must match an extraCA thumbprint, so a chain trusted only by
                            // the system store is still rejected here.
                            var trustedByOurExtras = ch.ChainElements
                                .OfType<X509ChainElement>()
                                .Any(e => extraCAs.Any(ca => string.Equals(ca.Thumbprint, e.Certificate.Thumbprint, StringComparison.OrdinalIgnoreCase)));

                            Log.Information("Custom chain build result for client={Client} host={Host}: ok={Ok} trustedByExtra={Trusted}",
                                clientName, host, ok, trustedByOurExtras);

                            // Here ok is always true, so only trustedByOurExtras decides the
                            // result.
                            if (ok && trustedByOurExtras)
                            {
                                Log.Information("Accepting certificate based on app-bundled CA chain for client={Client} host={Host}", clientName, host);
                                return true;
                            }
                        }
                        else
                        {
                            foreach (var st in ch.ChainStatus)
                                Log.Warning(" → custom chain status: {Status} - {Info}", st.Status, (st.StatusInformation ?? string.Empty).Trim());
                        }
                    }
                    catch (Exception exChain)
                    {
                        Log.Error(exChain, "Error while building custom chain for client={Client}", clientName);
                    }
                }
            }
            catch (Exception exOuter)
            {
                Log.Error(exOuter, "Unexpected error inside TLS validation logger for client={Client}", clientName);
            }

            // default: reject because errors existed
            return false;
        }

        // helper to extract host/name from sender (best-effort)
        private static string? TryGetHostFromSender(object sender)
        {
            try
            {
                // For SslStream, sender is often the HostName string or an SslStream instance
                if (sender == null) return null;

                // If it's an http request (HttpRequestMessage) sender may be HttpRequestMessage
                var t = sender.GetType();
                // common patterns: sender.GetType().GetProperty("Host") or HostName, or RequestUri
                var p = t.GetProperty("Host") ?? t.GetProperty("ServerName") ?? t.GetProperty("TargetHost");
                // Reflection looks for the first of Host, ServerName or TargetHost that exists. A
                // null value yields null, and the caller substitutes unknown-host.
                if (p != null) return p.GetValue(sender)?.ToString();
            }
            catch { /* ignore */ }

            return null;
        }
    }
}
