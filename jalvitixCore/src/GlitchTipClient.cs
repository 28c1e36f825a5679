/*
 * Reports errors and messages to a GlitchTip server by building Sentry-protocol JSON events by
 * hand and posting them over HTTP. Init must run first: it parses the DSN into the public key,
 * project id and store URL kept in static fields, and the async capture methods return null while
 * the DSN is unset. Each capture path starts from CreateBaseEvent, adds its own message, level,
 * tags or exception data, and hands the dictionary to SendEventAsync. SendEventAsync returns the
 * event id on a success status and null on any failure. Synchronous wrappers block on the async
 * methods, and background wrappers run them on the thread pool and swallow exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;

namespace jalvitix.Core
{
    /// <summary>
    /// GlitchTip client for error reporting.
    /// Sends events to GlitchTip using native Sentry protocol (without Sentry SDK).
    /// </summary>
    public static class GlitchTipClient
    {
        /// <summary>
        /// _dsn also acts as the enabled flag: Init resets it to null when parsing fails, so
        /// IsEnabled then reports false.
        /// </summary>
        private static string? _dsn;
        /// <summary>
        /// Derived from the DSN by Init; SendEventAsync refuses to send unless both the store URL
        /// and the public key are set.
        /// </summary>
        private static string? _storeUrl;
        private static string? _publicKey;
        private static string? _projectId;
        /// <summary>
        /// Release, environment and user id are optional; CreateBaseEvent adds each one to an event
        /// only when it is non-empty.
        /// </summary>
        private static string? _release;
        private static string? _environment;
        private static string? _userId;
        
        /// <summary>
        /// A single HttpClient is shared by every send for the life of the process.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        
        public static bool IsEnabled => !string.IsNullOrEmpty(_dsn);
        
        /// <summary>
        /// Events built after this call carry the id in their user object; an empty id leaves the
        /// user out.
        /// </summary>
        public static void SetUser(string userId)
        {
            _userId = userId;
        }
        
        /// <summary>
        /// Fields are assigned before the DSN is parsed, so on a bad DSN release and environment
        /// stay set while _dsn is cleared.
        /// </summary>
        public static void Init(string dsn, string? release = null, string? environment = null)
        {
            try
            {
                _dsn = dsn;
                _release = release;
                _environment = environment;
                
                var uri = new Uri(dsn);
                // UserInfo is the text before '@' in the DSN authority, sent later as sentry_key.
                _publicKey = uri.UserInfo;
                // The project id is the last path segment; any path before it prefixes the api
                // segment of the store URL.
                var pathPrefix = uri.AbsolutePath[..uri.AbsolutePath.LastIndexOf('/')];
                _projectId = uri.AbsolutePath[(pathPrefix.Length + 1)..];
                _storeUrl = $"{uri.Scheme}://{uri.Authority}{pathPrefix}/api/{_projectId}/store/";
                
                Trace.WriteLine($"[GlitchTip] Initialized: StoreURL={_storeUrl}, ProjectId={_projectId}");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GlitchTip] Init failed: {ex.Message}");
                // Any exception from Uri parsing or slicing lands here; clearing _dsn makes every
                // later capture a no-op.
                _dsn = null;
            }
        }
        
        /// <summary>
        /// Returns the event id when the post succeeds, or null when reporting is disabled or the
        /// send fails; the level text is passed through unchecked.
        /// </summary>
        public static async Task<string?> CaptureMessageAsync(string message, string level = "info", string? context = null)
        {
            if (!IsEnabled) return null;
            
            // Format "N" gives 32 hex digits without hyphens, used both as event_id and as the
            // return value.
            var eventId = Guid.NewGuid().ToString("N");
            var eventData = CreateBaseEvent(eventId);
            eventData["message"] = message;
            eventData["level"] = level;
            
            if (!string.IsNullOrEmpty(context))
            {
                // The cast holds because CreateBaseEvent always stores tags as a
                // Dictionary<string, object>.
                var tags = (Dictionary<string, object>)eventData["tags"];
                tags["context"] = context;
            }
            
            return await SendEventAsync(eventId, eventData);
        }
        
        /// <summary>
        /// Adds one entry per exception in the InnerException chain, outermost first, each with
        /// frames parsed from its StackTrace text.
        /// </summary>
        public static async Task<string?> CaptureExceptionAsync(Exception ex, string? context = null)
        {
            if (!IsEnabled) return null;
            
            var eventId = Guid.NewGuid().ToString("N");
            var eventData = CreateBaseEvent(eventId);
            eventData["level"] = "error";
            
            if (!string.IsNullOrEmpty(context))
            {
                var tags = (Dictionary<string, object>)eventData["tags"];
                tags["context"] = context;
            }
            
            var exceptions = new List<object>();
            var currentEx = ex;
            while (currentEx != null)
            {
                var exData = new Dictionary<string, object>
                {
                    ["type"] = currentEx.GetType().FullName ?? currentEx.GetType().Name,
                    ["value"] = currentEx.Message
                };
                
                // StackTrace is null for an exception that was never thrown; such an entry carries
                // only type and value.
                if (currentEx.StackTrace != null)
                {
                    var frames = new List<object>();
                    foreach (var line in currentEx.StackTrace.Split('\n'))
                    {
                        var trimmed = line.Trim();
                        // Only lines that start with "at " after trimming become frames; any other
                        // lines in the trace are skipped.
                        if (trimmed.StartsWith("at "))
                        {
                            var frame = new Dictionary<string, object>
                            {
                                ["function"] = trimmed.Substring(3)
                            };
                            int inIdx = trimmed.LastIndexOf(" in ");
                            if (inIdx > 0)
                            {
                                var location = trimmed.Substring(inIdx + 4);
                                int lineIdx = location.LastIndexOf(":line ");
                                if (lineIdx > 0)
                                {
                                    frame["filename"] = location.Substring(0, lineIdx);
                                    // A non-numeric line suffix leaves lineno out but keeps the
                                    // filename.
                                    if (int.TryParse(location.Substring(lineIdx + 6), out int lineNum))
                                        frame["lineno"] = lineNum;
                                }
                                // Runs even without ":line ", so the " in ..." location is always
                                // stripped from the function name.
                                frame["function"] = trimmed.Substring(3, inIdx - 3);
                            }
                            // A .NET trace lists the throwing method first; inserting at index 0
                            // reverses that, putting the throwing frame last as Sentry frames are
                            // ordered.
                            frames.Insert(0, frame);
                        }
                    }
                    // If no line matched, the entry gets no stacktrace key at all.
                    if (frames.Count > 0)
                    {
                        exData["stacktrace"] = new Dictionary<string, object> { ["frames"] = frames };
                    }
                }
                
                exceptions.Add(exData);
                currentEx = currentEx.InnerException;
            }
            
            // Values stay in chain order, with the outermost exception first.
            eventData["exception"] = new Dictionary<string, object> { ["values"] = exceptions };
            
            return await SendEventAsync(eventId, eventData);
        }
        
        /// <summary>
        /// Blocks the caller until the send ends; Task.Run keeps the async work off the caller's
        /// synchronization context, and any exception yields null.
        /// </summary>
        public static string? CaptureMessage(string message, string level = "info", string? context = null)
        {
            try { return Task.Run(() => CaptureMessageAsync(message, level, context)).GetAwaiter().GetResult(); }
            catch { return null; }
        }

        public static string? CaptureException(Exception ex, string? context = null)
        {
            try { return Task.Run(() => CaptureExceptionAsync(ex, context)).GetAwaiter().GetResult(); }
            catch { return null; }
        }
        
        public static void CaptureExceptionInBackground(Exception ex, string? context = null)
        {
            // Fire-and-forget: the task is discarded and its exceptions are swallowed, so the
            // caller never learns the outcome.
            _ = Task.Run(async () => { try { await CaptureExceptionAsync(ex, context); } catch { } });
        }
        
        /// <summary>
        /// Defaults to level error, whereas CaptureMessage defaults to info.
        /// </summary>
        public static void CaptureMessageInBackground(string message, string level = "error", string? context = null)
        {
            _ = Task.Run(async () => { try { await CaptureMessageAsync(message, level, context); } catch { } });
        }
        
        /// <summary>
        /// Puts the whole log under extra along with its length in characters; tags gain context
        /// and feedback_type only when context is non-empty, so passing null drops both.
        /// </summary>
        public static async Task<string?> SendFullLogAsync(string fullLog, string? context = "user_feedback")
        {
            if (!IsEnabled) return null;
            
            var eventId = Guid.NewGuid().ToString("N");
            var eventData = CreateBaseEvent(eventId);
            eventData["level"] = "info";
            eventData["message"] = "User feedback - Full log report";
            
            eventData["extra"] = new Dictionary<string, object>
            {
                ["full_log"] = fullLog,
                ["log_length"] = fullLog.Length
            };
            
            if (!string.IsNullOrEmpty(context))
            {
                var tags = (Dictionary<string, object>)eventData["tags"];
                tags["context"] = context;
                tags["feedback_type"] = "full_log";
            }
            
            return await SendEventAsync(eventId, eventData);
        }
        
        public static void SendFullLogInBackground(string fullLog, string? context = "user_feedback")
        {
            // Works like the other background wrappers, except that failures are written to Trace.
            _ = Task.Run(async () => 
            { 
                try 
                { 
                    await SendFullLogAsync(fullLog, context); 
                } 
                catch (Exception ex) 
                { 
                    Trace.WriteLine($"[GlitchTip] Error sending full log: {ex.Message}"); 
                } 
            });
        }
        
        /// <summary>
        /// Builds a new dictionary on each call with the fields every event shares; the OS name is
        /// the fixed text Windows and only its version is read at runtime.
        /// </summary>
        private static Dictionary<string, object> CreateBaseEvent(string eventId)
        {
            var eventData = new Dictionary<string, object>
            {
                ["event_id"] = eventId,
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                ["platform"] = "csharp",
                ["sdk"] = new Dictionary<string, object>
                {
                    ["name"] = "jalvitix-glitchtip",
                    ["version"] = "1.0.0"
                },
                ["contexts"] = new Dictionary<string, object>
                {
                    ["os"] = new Dictionary<string, object>
                    {
                        ["name"] = "Windows",
                        ["version"] = Environment.OSVersion.Version.ToString()
                    },
                    ["runtime"] = new Dictionary<string, object>
                    {
                        ["name"] = ".NET",
                        ["version"] = Environment.Version.ToString()
                    }
                },
                ["tags"] = new Dictionary<string, object>
                {
                    ["machine_name"] = Environment.MachineName
                }
            };
            
            if (!string.IsNullOrEmpty(_release)) eventData["release"] = _release;
            if (!string.IsNullOrEmpty(_environment)) eventData["environment"] = _environment;
            if (!string.IsNullOrEmpty(_userId)) eventData["user"] = new Dictionary<string, object> { ["id"] = _userId };
            
            return eventData;
        }
        
        private static async Task<string?> SendEventAsync(string eventId, Dictionary<string, object> eventData)
        {
            // Both values come from a successful Init, so this only trips when Init was never
            // called or failed.
            if (string.IsNullOrEmpty(_storeUrl) || string.IsNullOrEmpty(_publicKey))
                return null;
            
            try
            {
                // Nested dictionaries and lists serialize as plain JSON objects and arrays, giving
                // the Sentry event body.
                var json = JsonSerializer.Serialize(eventData, new JsonSerializerOptions { WriteIndented = false });
                
                Trace.WriteLine($"[GlitchTip] Sending event {eventId}");
                
                using var request = new HttpRequestMessage(HttpMethod.Post, _storeUrl);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // The header carries the public key and the current Unix time in seconds; no
                // secret key is sent.
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                request.Headers.Add("X-Sentry-Auth", 
                    $"Sentry sentry_version=7, sentry_client=jalvitix-glitchtip/1.0.0, sentry_timestamp={timestamp}, sentry_key={_publicKey}");
                
                using var response = await _httpClient.SendAsync(request);
                
                if (response.IsSuccessStatusCode)
                {
                    Trace.WriteLine($"[GlitchTip] Event {eventId} sent successfully");
                    return eventId;
                }
                else
                {
                    // The response body is read only for the trace message.
                    var error = await response.Content.ReadAsStringAsync();
                    Trace.WriteLine($"[GlitchTip] Failed to send event {eventId}: {response.StatusCode} - {error}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Network and serialization failures end here and become null, so callers never
                // see an exception from a send.
                Trace.WriteLine($"[GlitchTip] Error sending event: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Returns a completed task at once, so it does not wait for background sends still in
        /// flight.
        /// </summary>
        public static Task FlushAsync(TimeSpan timeout) => Task.CompletedTask;
    }
}
