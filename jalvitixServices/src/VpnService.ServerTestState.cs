/*
 * Holds the per-run state objects that VpnService uses to test servers concurrently and report the
 * results. BatchTestState runs each server test under a shared semaphore and collects results in a
 * locked pending dictionary. It sends them to SendServerTestResults in chunks of resultsBatchSize,
 * and FlushPending sends whatever is left over. ReportFlushState sends a ServerTestState's queued
 * reports through ReportSendState, which allows at most four ReportServerTestResultAsync calls at
 * once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using jalvitix.Core;

namespace jalvitix.Services
{
    public partial class VpnService
    {
        private sealed partial class ServerTestState
        {
            /// <summary>
            /// Runs the test for one (server id, inbound tag) pair; the returned task is what the
            /// caller awaits or collects.
            /// </summary>
            internal Task RunServerTest((string Id, string Tag) s)
            {
                return TestServerAsync(s);
            }

            /// <summary>
            /// Picks index floor(Count * p / 100), clamped to the last element: with 10 latencies,
            /// p=95 gives 9.5→9 and p=100 gives 10→9. Returns -1 when no latency has been
            /// collected. The value is a true percentile only if okLatencies is in ascending order.
            /// </summary>
            internal long GetLatencyPercentile(int p)
            {
                if (okLatencies.Count != 0)
                {
                    return okLatencies[Math.Min(okLatencies.Count - 1,
                        (int)(okLatencies.Count * p / 100.0))];
                }

                return -1L;
            }
        }

        // Sends queued server test results to the health report endpoint in the background.
        private sealed class ReportFlushState
        {
            public string? reportKeySnapshot;
            public string? userIpSnapshot;
            public ServerTestState testState;

            internal async Task FlushReportsAsync()
            {
                ReportSendState reportContext = new ReportSendState
                {
                    flushState = this
                };
                Stopwatch stopwatch = Stopwatch.StartNew();
                // Four slots allow at most four reports in flight. The semaphore is stored in
                // reportContext so that every SendReportAsync call shares it.
                reportContext.reportSemaphore = new SemaphoreSlim(4, 4);

                try
                {
                    // Select is lazy, so Task.WhenAll enumerates it and starts one send per queued
                    // report; each send then waits for a semaphore slot.
                    IEnumerable<Task> source = testState.queuedReports.Select(reportContext.SendReportAsync);

                    try
                    {
                        // Cancelling the test token makes waiting WaitAsync calls throw
                        // OperationCanceledException, which ends the flush quietly. The log line
                        // below still reports the full queue length, not the number actually sent.
                        await Task.WhenAll(source).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }

                    CrashLogger.LogInfo(
                        $"Unified server test reports sent (background): {testState.queuedReports.Length} in {stopwatch.ElapsedMilliseconds}ms",
                        "VpnService");
                }
                finally
                {
                    // Disposal happens only after WhenAll has finished, so no send still holds or
                    // waits on the semaphore.
                    if (reportContext.reportSemaphore != null)
                    {
                        reportContext.reportSemaphore.Dispose();
                    }
                }
            }
        }

        // Limits the number of report sends running at the same time.
        private sealed class ReportSendState
        {
            public SemaphoreSlim reportSemaphore;

            public ReportFlushState flushState;

            internal async Task SendReportAsync((string ServerId, long Latency) report)
            {
                // WaitAsync sits outside the try, so Release runs only for a slot that was
                // actually acquired.
                await reportSemaphore.WaitAsync(flushState.testState.cancellationToken).ConfigureAwait(false);
                try
                {
                    try
                    {
                        // A failure of a single report is swallowed, so it does not fault
                        // Task.WhenAll or stop the other sends.
                        await flushState.testState.Service.ReportServerTestResultAsync(flushState.reportKeySnapshot!,
                            report.ServerId, report.Latency, flushState.userIpSnapshot).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    reportSemaphore.Release();
                }
            }
        }

        private sealed class BatchTestState
        {
            public VpnService vpnService;
            public List<(string key, string link)> batch;
            public CancellationToken cancellationToken;
            public string domain;
            public string reportKey;
            public string userIp;
            public object pendingLock;
            public Dictionary<string, object> pending;
            public int resultsBatchSize;
            public SemaphoreSlim semaphore;

            internal void FlushPending()
            {
                lock (pendingLock)
                {
                    if (pending.Count == 0)
                    {
                        return;
                    }

                    // Copying under the lock and then clearing gives the sender its own
                    // dictionary, which later AddResult calls cannot change.
                    Dictionary<string, object> results = new Dictionary<string, object>(pending, StringComparer.Ordinal);
                    pending.Clear();
                    // Sends leftover results, fewer than resultsBatchSize, that AddResult has not
                    // sent yet; no status or progress is attached.
                    vpnService.SendServerTestResults(results, append: false, final: false, null, null);
                }
            }

            internal void AddResult(string resultKey, object serverResult)
            {
                lock (pendingLock)
                {
                    pending[resultKey] = serverResult;
                    // The shared completion counter is incremented with Interlocked, which keeps
                    // it atomic even for code that updates it without holding pendingLock.
                    int value = Interlocked.Increment(ref vpnService._serverTestCompleted);
                    // Maps completed tests onto 12..99. With 50 servers and 25 done, 12 + 25*88/50
                    // = 12 + 44 = 56. At 50 done the value would be 100, so it is capped at 99. An
                    // empty batch gives 0.
                    int progress = ((batch.Count == 0)
                        ? 0
                        : Math.Min(99, 12 + (value * 88) / Math.Max(batch.Count, 1)));

                    // Results are sent only once resultsBatchSize entries have built up. A
                    // duplicate resultKey overwrites its earlier entry instead of adding to the
                    // count.
                    if (pending.Count < resultsBatchSize)
                    {
                        return;
                    }

                    Dictionary<string, object> results = new Dictionary<string, object>(pending, StringComparer.Ordinal);
                    pending.Clear();
                    vpnService.SendServerTestResults(results, append: false, final: false, "testing", progress);
                }
            }

            internal async Task TestServerInBatch((string Key, string Link, int Port) serverInfo)
            {
                // The semaphore limits how many servers are tested at once. The cancellation check
                // after acquiring a slot skips the test if the run was cancelled while it was
                // waiting.
                await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var (serverName, serverId, latency, error) = await vpnService.TestSingleServerAsync(serverInfo.Key, serverInfo.Link, domain, serverInfo.Port, cancellationToken).ConfigureAwait(false);
                    // Results are keyed by server id, falling back to the server name when the id
                    // is empty.
                    string resultKey = (!string.IsNullOrEmpty(serverId) ? serverId : serverName);
                    // A test counts as successful only when there is no error and the latency is
                    // not negative. Otherwise it is recorded as -1 with the error text, or "Test
                    // failed" if none was given.
                    if (string.IsNullOrEmpty(error) && latency >= 0)
                    {
                        vpnService.UpdateServerDescriptorPing(serverId, latency);
                        AddResult(resultKey, vpnService.CreateServerTestResultWithMetadata(latency, null, serverId));
                        if (!string.IsNullOrEmpty(reportKey))
                        {
                            // The report task is not awaited, so the semaphore slot is freed
                            // without waiting for the report to finish.
                            vpnService.ReportServerTestResultAsync(reportKey, serverId ?? "", latency, userIp);
                        }
                    }
                    else
                    {
                        AddResult(resultKey, vpnService.CreateServerTestResultWithMetadata(-1L, error ?? "Test failed", serverId));
                        if (!string.IsNullOrEmpty(reportKey))
                        {
                            vpnService.ReportServerTestResultAsync(reportKey, serverId ?? "", -1L, userIp);
                        }
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }
        }
    }
}
