using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SellaVo.Services
{
    /// <summary>
    /// Gathers recent Application and System events, writes a filtered report to a file and returns
    /// a short summary. Failures other than cancellation never throw.
    /// </summary>
    internal class EventLogCollector
    {
        private readonly Serilog.ILogger _log;

        public EventLogCollector(Serilog.ILogger log) => _log = log;

        /// <summary>
        /// Collect filtered summary of recent events from Application and System logs.
        /// Writes full filtered details to outPath and returns (outPath, summaryShort).
        /// Parameters:
        ///  - outPath: path to write the filtered log file (optional; if empty a file in the temp folder is used)
        ///  - minutes: only include events from the last N minutes (default 5)
        ///  - maxEntriesToCollect: maximum number of events to write into the output (default 500)
        ///  - maxTotalScanned: safety cap on how many event records we will scan overall (default 5000)
        /// </summary>
        public (string OutputPath, string Summary) CollectFilteredRecent(string outPath = "", int minutes = 5,
            int maxEntriesToCollect = 500, int maxTotalScanned = 5000, IEnumerable<string> additionalKeywords = null,
            CancellationToken? cancellationToken = null)
        {
            // default outPath if caller didn't supply one
            if (string.IsNullOrWhiteSpace(outPath))
            {
                // File names carry a one-second timestamp and a unique suffix, so two calls within
                // the same second write to different files.
                outPath = Path.Combine(Path.GetTempPath(), $"Selnevik_EventLog_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}.txt");
            }

            // XPath TimeCreated condition: timediff is in milliseconds
            int minutesMs = Math.Max(1, minutes) * 60 * 1000;
            // timediff measures in milliseconds against the current time. For example, minutes = 5
            // gives 300000, and minutes <= 0 is raised to 1 minute. The header lines still print
            // the raw minutes value.
            string xpath = $"*[System[TimeCreated[timediff(@SystemTime) <= {minutesMs}]]]";

            // logs we care about
            var logs = new[] { "Application", "System" };

            // Broad keyword list used to catch many common update-failure causes.
            var defaultKeywords = new[] {
                "access denied", "permission", "denied", "msi", "windows installer", "installer", "package", "open package",
                "2203", "1619", "error_install_package_open_failed", "error", "blocked", "quarantine", "edr", "av", "antivirus",
                "applocker", "application control", "wua", "wuauserv", "service control manager", "service", "signature", "hash", "authenticode",
                "file is in use", "lock violation", "io error", "i/o error"
            };

            var keywords = new List<string>(defaultKeywords);
            // Blank extra keywords are dropped, and all keywords are lower-cased and deduplicated
            // so the matching is case-insensitive.
            if (additionalKeywords != null) keywords.AddRange(additionalKeywords.Where(k => !string.IsNullOrWhiteSpace(k)));
            var keywordsArr = keywords.Select(k => k.ToLowerInvariant()).Distinct().ToArray();

            // counters and output
            var counts = new Dictionary<string, int>() { { "Application", 0 }, { "System", 0 } };
            var collected = new List<string>();
            int totalScanned = 0;

            try
            {
                var outSb = new StringBuilder();
                outSb.AppendLine($"Event Log Snippet (filtered, last {minutes} minutes) - Collected at {DateTime.UtcNow:O}");
                outSb.AppendLine($"TimeWindow: since {DateTime.UtcNow.AddMinutes(-minutes):O}");
                outSb.AppendLine();

                foreach (var logName in logs)
                {
                    cancellationToken?.ThrowIfCancellationRequested();
                    // The entry cap is shared across both logs; once it is reached, later logs
                    // are not read.
                    if (collected.Count >= maxEntriesToCollect) break;

                    outSb.AppendLine(new string('=', 80));
                    outSb.AppendLine($"Log: {logName}");
                    outSb.AppendLine(new string('-', 80));

                    // Reading newest first means the caps keep the most recent events.
                    var eventsQuery = new EventLogQuery(logName, PathType.LogName, xpath) { ReverseDirection = true };
                    using var reader = new EventLogReader(eventsQuery);

                    EventRecord? rec;
                    while ((rec = reader.ReadEvent()) != null)
                    {
                        using (rec)
                        {
                            // check cancel every record
                            cancellationToken?.ThrowIfCancellationRequested();

                            totalScanned++;
                            // This counter is shared across both logs, so a busy Application log
                            // can use up the budget and System is then barely scanned.
                            if (totalScanned > maxTotalScanned)
                            {
                                outSb.AppendLine("Truncated scanning due to safety limit (maxTotalScanned).");
                                break;
                            }

                            string src = rec.ProviderName ?? "(unknown)";
                            string time = rec.TimeCreated?.ToString("O") ?? "(no-time)";
                            string level = rec.LevelDisplayName ?? "(level?)";
                            int? eventId = rec.Id;

                            string? message;
                            try
                            {
                                message = rec.FormatDescription() ?? "";
                            }
                            catch
                            {
                                try
                                {
                                    var xml = rec.ToXml();
                                    // When formatting fails, only the first 300 characters of the
                                    // raw XML are kept.
                                    message = "(failed to FormatDescription) RawXmlSnippet: " + xml?.Substring(0, Math.Min(300, xml.Length));
                                }
                                catch
                                {
                                    message = "(failed to read message)";
                                }
                            }

                            // Build a one-line summary we will store for samples
                            string oneLine = $"{time} | {level} | {src} | EventID:{eventId} | {message}";

                            // Decide whether to include this event:
                            bool include = false;

                            // 1) If it's a critical, error or warning level — include (by number,
                            // since the display names are localized)
                            if (rec.Level is 1 or 2 or 3)
                            {
                                include = true;
                            }
                            else
                            {
                                // 2) Otherwise check keywords in source and message
                                string hay = (src + " " + message).ToLowerInvariant();
                                foreach (var kw in keywordsArr)
                                {
                                    // Plain substring matching means short keywords such as "av"
                                    // or "error" match inside longer words, so the filter is
                                    // deliberately broad.
                                    if (hay.Contains(kw)) { include = true; break; }
                                }
                            }

                            if (include)
                            {
                                counts[logName] = counts.TryGetValue(logName, out var c) ? c + 1 : 1;

                                collected.Add(oneLine);

                                // write to detailed file (full text)
                                outSb.AppendLine(oneLine);
                                outSb.AppendLine(new string('-', 40));

                                // The entry cap is also shared across both logs, so reaching it
                                // during Application ends the collection.
                                if (collected.Count >= maxEntriesToCollect)
                                {
                                    outSb.AppendLine($"Reached max entries cap ({maxEntriesToCollect}); truncating further matches.");
                                    break;
                                }
                            }
                        } // using rec
                    } // while
                    outSb.AppendLine();
                } // foreach logs

                // Build summary text: counts + few representative samples
                var sum = new StringBuilder();
                sum.AppendLine("Event Log Summary (filtered):");
                sum.AppendLine($"Application matches: {counts["Application"]}");
                sum.AppendLine($"System matches: {counts["System"]}");
                sum.AppendLine($"Total filtered entries: {collected.Count}");
                sum.AppendLine();

                // choose up to 3 samples from collected to show in summary
                var samples = collected.Take(3).Select(s => s.Length > 250 ? s.Substring(0, 250) + "..." : s).ToArray();
                sum.AppendLine("Top samples:");
                if (samples.Length == 0)
                    sum.AppendLine("  (no relevant events found in the chosen time window)");
                else
                {
                    for (int i = 0; i < samples.Length; i++)
                        sum.AppendLine($"  {i + 1}. {samples[i]}");
                }

                // combine and write to outPath
                var combined = new StringBuilder();
                combined.AppendLine(sum.ToString());
                combined.AppendLine(new string('=', 120));
                combined.AppendLine(outSb.ToString());

                File.WriteAllText(outPath, combined.ToString(), Encoding.UTF8);
                _log.Information("Wrote filtered event log snippet to {Path}", outPath);

                // short summary string for inline attachment (keep compact)
                string shortSummary = $"EventLogSummary: App={counts["Application"]} Sys={counts["System"]} Total={collected.Count}. Samples: " +
                                      string.Join(" ; ", samples);

                return (outPath, shortSummary);
            }
            catch (OperationCanceledException)
            {
                _log.Information("Event log collection was cancelled.");
                // Cancellation is the only exception that propagates. Anything else is turned into
                // a summary with a path, possibly empty.
                throw; // let caller handle (or swallow depending on pipeline)
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Failed to gather filtered event logs");
                try
                {
                    var tmp = Path.Combine(Path.GetTempPath(), $"eventlog_error_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}.txt");
                    File.WriteAllText(tmp, $"Failed to gather event logs: {ex}\n", Encoding.UTF8);
                    return (tmp, $"EventLogSummary: failed to collect logs: {ex.Message}");
                }
                catch
                {
                    // even fallback failed — return empty path and message
                    return (string.Empty, $"EventLogSummary: failed to collect logs: {ex.Message}");
                }
            }
        }
    }
}
