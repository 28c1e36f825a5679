using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace jalvitix.Services
{
    public partial class VpnService
    {
        // Server names of the current test run by server id.
        private Dictionary<string, string> _serverTestNames = new(StringComparer.Ordinal);

        private sealed partial class ServerTestState
        {
            /// <summary>
            /// Set once by RunServerTestAsync before any ping starts.
            /// </summary>
            public VpnService Service = null!;
            public CancellationToken cancellationToken;
            /// <summary>
            /// Also serves as the lock for queuedReports.
            /// </summary>
            public List<long> okLatencies = new();
            public (string ServerId, long Latency)[] queuedReports = Array.Empty<(string, long)>();
            public string? probeUrl;
            // Buffers results and sends them to the page in frames.
            public BatchTestState output = null!;

            /// <summary>
            /// Pings one server through its inbound of the unified instance; s is (server id,
            /// inbound tag). The result goes to the page and a report is queued.
            /// </summary>
            private async Task TestServerAsync((string Id, string Tag) s)
            {
                // PingProxy blocks, so it runs on the thread pool.
                var (ok, latency, error) = await Task.Run(() =>
                    LibXrayWrapper.PingProxy(s.Tag, ServerTestConnectTimeoutSeconds, probeUrl)).ConfigureAwait(false);
                // A result that arrives after cancellation is dropped: no frame, no report, no
                // descriptor update.
                cancellationToken.ThrowIfCancellationRequested();
                // Every failure is stored as latency -1 from here on.
                if (!ok || latency < 0)
                {
                    latency = -1L;
                }

                // Pings run concurrently, so both lists change under this one lock.
                lock (okLatencies)
                {
                    if (latency >= 0)
                    {
                        okLatencies.Add(latency);
                    }
                    // The array is replaced rather than changed in place, so a reader holding the
                    // old array sees a consistent copy.
                    queuedReports = [.. queuedReports, (s.Id, latency)];
                }

                if (latency >= 0)
                {
                    Service.UpdateServerDescriptorPing(s.Id, latency);
                }
                // An error is attached only to a failed result, with "Test failed" when the core
                // gave none.
                output.AddResult(s.Id, Service.CreateServerTestResultWithMetadata(latency, latency >= 0 ? null : error ?? "Test failed", s.Id));
            }
        }

        /// <summary>
        /// Starts a test of the given servers in the background. Only one run at a time: returns
        /// false when a run is already in progress. domain is the probe host or URL.
        /// </summary>
        public bool StartServerTest(IReadOnlyList<(string Id, string Name, string Link)> servers, string? domain, string triggeredBy)
        {
            // This is the single-run gate. It is cleared only in RunServerTestAsync's finally
            // block.
            if (Interlocked.CompareExchange(ref _serverTestInProgress, 1, 0) != 0)
            {
                Trace.WriteLine("[VpnService] Server test already running; request ignored");
                return false;
            }

            // The new id is taken before any frame is sent, because SendServerTestResults stamps
            // every frame with it.
            var runId = Interlocked.Increment(ref _serverTestRunId);
            _serverTestTriggeredBy = triggeredBy;
            Interlocked.Exchange(ref _serverTestCompleted, 0);
            // Cleared so the previous run's abort does not silence this run's frames.
            Interlocked.Exchange(ref _serverTestAbortNotified, 0);
            var cancellation = new CancellationTokenSource();
            _serverTestCancellation = cancellation;
            // The map is built whole and then swapped in, so readers never see it half filled.
            // When ids repeat, the last name wins.
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var s in servers)
            {
                names[s.Id] = s.Name;
            }
            _serverTestNames = names;

            var probeUrl = string.IsNullOrWhiteSpace(domain) ? null
                : domain.Contains("://") ? domain.Trim() : "https://" + domain.Trim();
            CrashLogger.LogInfo($"Server test {runId} started by {triggeredBy}: {servers.Count} servers", "VpnService");
            // Not awaited. RunServerTestAsync catches its own exceptions and releases the gate.
            _ = Task.Run(() => RunServerTestAsync(servers, probeUrl, cancellation.Token));
            return true;
        }

        /// <summary>
        /// Tests all servers on one "unified" instance, or each on its own instance when the
        /// unified one can't start, then sends the final frame.
        /// </summary>
        private async Task RunServerTestAsync(IReadOnlyList<(string Id, string Name, string Link)> servers, string? probeUrl, CancellationToken ct)
        {
            var stopwatch = Stopwatch.StartNew();
            var configPath = Path.Combine(GetAppDataPath(), "server_test", "unified.json");
            var unifiedStarted = false;
            var output = new BatchTestState
            {
                vpnService = this,
                batch = servers.Select(s => (s.Id, s.Link)).ToList(),
                cancellationToken = ct,
                domain = probeUrl!,
                reportKey = _jalvitixKey!,
                userIp = _lastKnownUserIp!,
                pendingLock = new object(),
                pending = new Dictionary<string, object>(StringComparer.Ordinal),
                resultsBatchSize = ServerTestFrameBatchSize,
                semaphore = new SemaphoreSlim(3, 3)
            };

            try
            {
                SendServerTestResults(new Dictionary<string, object>(), append: false, final: false, "testing", 5);

                // One inbound per server from ServerTestStartPort; a link that does not parse
                // fails only its own server.
                var config = NewServerTestConfig();
                var tags = new List<(string, string)>();
                var failed = new List<(string Id, string Error)>();
                // Ports follow the list index, so a server whose link fails still uses up its port
                // and the remaining ports stay aligned.
                for (var i = 0; i < servers.Count; i++)
                {
                    try
                    {
                        AddServerTestRoute(config, servers[i].Link, ServerTestStartPort + i);
                        // The tag must equal the inbound tag that AddServerTestRoute builds for
                        // the same port.
                        tags.Add((servers[i].Id, "in_" + (ServerTestStartPort + i)));
                    }
                    catch (Exception ex)
                    {
                        failed.Add((servers[i].Id, ex.Message));
                    }
                }

                var json = config.ToString(Formatting.None);
                Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
                File.WriteAllText(configPath, json);
                var (ok, error) = LibXrayWrapper.RunXrayFromJSON(_datDir ?? GetAppDataPath(), json, "unified");
                // Recorded so the finally block stops the instance only if it was started.
                unifiedStarted = ok;
                if (ok)
                {
                    var state = new ServerTestState { Service = this, cancellationToken = ct, probeUrl = probeUrl, output = output };
                    // Links that did not parse are reported as failures at once and are queued for
                    // reporting with the rest.
                    foreach (var (id, message) in failed)
                    {
                        output.AddResult(id, CreateServerTestResultWithMetadata(-1L, message, id));
                        state.queuedReports = [.. state.queuedReports, (id, -1L)];
                    }

                    await Task.Delay(ServerTestWarmupMs, ct).ConfigureAwait(false);
                    // WaitAsync ends the wait on cancellation. Pings already under way keep
                    // running until the instance is stopped.
                    await Task.WhenAll(tags.Select(state.RunServerTest)).WaitAsync(ct).ConfigureAwait(false);
                    // Sorted ascending once all pings are done, so no writer still touches the
                    // list.
                    state.okLatencies.Sort();
                    CrashLogger.LogInfo($"Unified server test: {state.okLatencies.Count}/{tags.Count} ok, p50={state.GetLatencyPercentile(50)}ms, p95={state.GetLatencyPercentile(95)}ms", "VpnService");
                    // Reports go out only with a report key and at least one result. The flush
                    // runs in the background so it does not delay the final frame.
                    if (!string.IsNullOrEmpty(output.reportKey) && state.queuedReports.Length > 0)
                    {
                        var flush = new ReportFlushState { reportKeySnapshot = output.reportKey, userIpSnapshot = output.userIp, testState = state };
                        _ = Task.Run(flush.FlushReportsAsync);
                    }
                }
                else
                {
                    // Each server on its own instance, on ports after the unified range.
                    CrashLogger.LogError($"Unified server test instance failed: {error}; testing servers one by one", "VpnService");
                    // The fallback ports start after the unified range. With 3 servers, the
                    // unified instance uses start+0 to start+2 and the fallback uses start+3 to
                    // start+5.
                    await Task.WhenAll(output.batch.Select((s, i) =>
                        output.TestServerInBatch((s.key, s.link, ServerTestStartPort + servers.Count + i)))).WaitAsync(ct).ConfigureAwait(false);
                }

                // Buffered results are flushed first so they reach the page before the "completed"
                // frame.
                output.FlushPending();
                SendServerTestResults(new Dictionary<string, object>(), append: false, final: true, "completed", 100);
                CrashLogger.LogInfo($"Server test finished in {stopwatch.ElapsedMilliseconds}ms (unified={unifiedStarted})", "VpnService");
            }
            catch (OperationCanceledException)
            {
                // No frame is sent here. An aborted run gets no further frames.
                Trace.WriteLine("[VpnService] Server test cancelled");
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "VpnService.RunServerTestAsync");
                SendServerTestResults(new Dictionary<string, object>(), append: false, final: true, "error", 100);
            }
            finally
            {
                if (unifiedStarted)
                {
                    LibXrayWrapper.StopXray("unified");
                }
                try { File.Delete(configPath); } catch { }
                // The gate is released last, after the "unified" instance and its config file are
                // gone. A new run reuses both names.
                Volatile.Write(ref _serverTestInProgress, 0);
            }
        }

        private static JObject NewServerTestConfig() => new JObject
        {
            ["log"] = new JObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JArray(),
            ["outbounds"] = new JArray(),
            ["routing"] = new JObject { ["rules"] = new JArray() }
        };

        /// <summary>
        /// Adds a socks inbound on 127.0.0.1:port routed to the link's proxy outbound. Throws when
        /// the link does not parse.
        /// </summary>
        private static void AddServerTestRoute(JObject config, string link, int port)
        {
            var outbounds = JObject.Parse(VpnConfigParser.Parse(link))["outbounds"] as JArray;
            // The outbound tagged "proxy" is preferred, otherwise the first one is used. A config
            // with no outbounds throws, and that fails only this server.
            var outbound = (JObject)(outbounds?.FirstOrDefault(o => (string?)o["tag"] == "proxy") ?? outbounds?.FirstOrDefault()
                ?? throw new InvalidOperationException("No outbound in config")).DeepClone();
            // The outbound is renamed per port so outbounds from several links do not collide in
            // one config.
            outbound["tag"] = "out_" + port;
            ((JArray)config["inbounds"]!).Add(new JObject
            {
                ["tag"] = "in_" + port,
                ["listen"] = "127.0.0.1",
                ["port"] = port,
                ["protocol"] = "socks",
                ["settings"] = new JObject { ["udp"] = false }
            });
            ((JArray)config["outbounds"]!).Add(outbound);
            ((JArray)config["routing"]!["rules"]!).Add(new JObject
            {
                ["type"] = "field",
                ["inboundTag"] = new JArray("in_" + port),
                ["outboundTag"] = "out_" + port
            });
        }

        /// <summary>
        /// Tests one server on its own core instance ("test_" + port), started from a config file
        /// that is removed afterwards.
        /// </summary>
        private async Task<(string Name, string? ServerId, long Latency, string? Error)> TestSingleServerAsync(string key, string link, string domain, int port, CancellationToken cancellationToken)
        {
            // If no name is known, the server id is used as the name.
            var name = _serverTestNames.TryGetValue(key, out var n) ? n : key;
            var instanceId = "test_" + port;
            // The file name includes the port, so concurrent single tests do not overwrite each
            // other's config.
            var configPath = Path.Combine(GetAppDataPath(), $"test_{port}.json");
            var started = false;
            try
            {
                var config = NewServerTestConfig();
                AddServerTestRoute(config, link, port);
                Directory.CreateDirectory(GetAppDataPath());
                File.WriteAllText(configPath, config.ToString(Formatting.None));
                var (ok, error) = LibXrayWrapper.RunXray(_datDir ?? GetAppDataPath(), configPath, instanceId);
                if (!ok)
                {
                    // started stays false, so the finally block does not stop an instance that
                    // never ran.
                    return (name, key, -1L, error ?? "Core start failed");
                }

                started = true;
                var ping = await Task.Run(() => LibXrayWrapper.PingProxy("in_" + port, ServerTestConnectTimeoutSeconds, domain))
                    .WaitAsync(cancellationToken).ConfigureAwait(false);
                return ping.success ? (name, key, ping.latency, null) : (name, key, -1L, ping.error ?? "Test failed");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other error becomes a failed result. Cancellation still propagates to the
                // caller.
                return (name, key, -1L, ex.Message);
            }
            finally
            {
                if (started)
                {
                    LibXrayWrapper.StopXray(instanceId);
                }
                try { File.Delete(configPath); } catch { }
            }
        }

        /// <summary>
        /// Sends one frame: the results keyed by server id plus status, progress, finished, the
        /// run id and the source. Nothing is sent once the run was aborted, whose cancelled frame
        /// CancelServerTest has sent.
        /// </summary>
        private void SendServerTestResults(Dictionary<string, object> results, bool append, bool final, string? status, int? progress)
        {
            if (Volatile.Read(ref _serverTestAbortNotified) == 1)
            {
                return;
            }

            var payload = new Dictionary<string, object?>(StringComparer.Ordinal);
            // The fixed keys below are written after the results, so they override a server id
            // with the same name.
            foreach (var result in results)
            {
                payload[result.Key] = result.Value;
            }
            if (status != null)
            {
                payload["status"] = status;
            }
            if (progress != null)
            {
                payload["progress"] = progress;
            }
            if (append)
            {
                payload["append"] = true;
            }
            payload["finished"] = final;
            payload["test_run_id"] = _serverTestRunId;
            payload["source"] = "windows";

            // When there is no messenger, the frame is dropped.
            _messenger?.SendToWeb("WebApp", new { action = "VPN", type = "server_test_results", payload });
        }

        private object CreateServerTestResultWithMetadata(long latency, string? error, string? serverId)
        {
            // latency and ping carry the same value. success needs both no error and a latency of
            // 0 or more.
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["latency"] = latency,
                ["ping"] = latency,
                ["success"] = error == null && latency >= 0,
                ["error"] = error,
                ["server_id"] = serverId,
                ["name"] = serverId != null && _serverTestNames.TryGetValue(serverId, out var name) ? name : serverId,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["triggered_by"] = _serverTestTriggeredBy
            };
        }

        /// <summary>Records a successful latency on the stored descriptors whose Id or ServerId match.</summary>
        private void UpdateServerDescriptorPing(string? serverId, long latency)
        {
            if (string.IsNullOrEmpty(serverId))
            {
                return;
            }

            lock (_serverDescriptorsLock)
            {
                // A descriptor matches on either its Id or its ServerId, and every match is
                // updated.
                foreach (var d in _serverDescriptors.Where(d => d.Id == serverId || d.ServerId == serverId))
                {
                    d.Ping = latency;
                }
            }
        }

        /// <summary>
        /// Posts one result as JSON to the active mirror's /report. Failures are logged only.
        /// </summary>
        private async Task ReportServerTestResultAsync(string key, string serverId, long latency, string? userIp)
        {
            try
            {
                var baseUrl = _nodeManager?.GetActiveUrl();
                // Without an active mirror or a key, nothing is sent.
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrEmpty(key))
                {
                    return;
                }

                var body = new JObject
                {
                    ["key"] = key,
                    ["server_id"] = serverId,
                    ["latency"] = latency,
                    ["success"] = latency >= 0,
                    ["user_ip"] = userIp,
                    ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                using var client = CreateReportHttpClient();
                using var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using var response = await client.PostAsync(baseUrl.TrimEnd('/') + "/report", content).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Trace.WriteLine($"[VpnService] Server test report for {serverId} failed: HTTP {(int)response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[VpnService] Server test report for {serverId} failed: {ex.Message}");
            }
        }
    }
}
