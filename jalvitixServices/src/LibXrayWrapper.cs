/*
 * Wraps a native Xray library in static managed methods that each make one round trip. Each method
 * serializes a small request to JSON, encodes it as UTF-8 and then base64, and copies it into an
 * unmanaged ANSI buffer. It then calls the matching export and turns the returned native string
 * back into a managed value. Most replies are base64 text of a JSON envelope with success, data
 * and error fields, which ParseResponse decodes; GetXrayState instead compares the raw reply text.
 * The static constructor preloads the DLL and routes DllImport resolution to that handle before
 * any export is called. Request buffers are freed with FreeHGlobal, while returned pointers go
 * back to the library through CGoFreeString.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace jalvitix.Services;

public static class LibXrayWrapper
{
    /// <summary>
    /// The same name is used by every DllImport and by the resolver check, so the file looked for
    /// on disk and the import the loader matches cannot drift apart.
    /// </summary>
    private const string DllName = "libXray.dll";
    /// <summary>
    /// Holds the handle from LoadNativeLibrary. The resolver returns it for every import of
    /// DllName, so all externs bind to this one loaded copy.
    /// </summary>
    private static readonly IntPtr NativeLibraryHandle;

    /// <summary>
    /// Exports that take an IntPtr are given a pointer to ANSI base64 text built by StringToPtr.
    /// Each returns a native string pointer that is read and released only through
    /// PtrToStringAndFree.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoRunXrayFromJSON")]
    private static extern IntPtr CGoRunXrayFromJSON(IntPtr base64Text);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoRunXray")]
    private static extern IntPtr CGoRunXray(IntPtr base64Text);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoStopXray")]
    private static extern IntPtr CGoStopXray(IntPtr base64Text);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoXrayVersion")]
    private static extern IntPtr CGoXrayVersion();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoGetXrayState")]
    private static extern IntPtr CGoGetXrayState(IntPtr base64Text);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoGetXrayStats")]
    private static extern IntPtr CGoGetXrayStats(IntPtr base64Text);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoInitDns")]
    private static extern IntPtr CGoInitDns(IntPtr base64Text);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoResetDns")]
    private static extern IntPtr CGoResetDns();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoPing")]
    private static extern IntPtr CGoPing(IntPtr base64Text);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoPingProxy")]
    private static extern IntPtr CGoPingProxy(IntPtr base64Text);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoQueryStats")]
    private static extern IntPtr CGoQueryStats(IntPtr base64Text);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CGoTestXray")]
    private static extern IntPtr CGoTestXray(IntPtr base64Text);

    /// <summary>
    /// Releases strings allocated by the library and is called only from PtrToStringAndFree.
    /// Buffers from StringToPtr are never passed here; they belong to Marshal's HGlobal allocator
    /// and are released by FreePtr.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CGoFreeString")]
    private static extern void CGoFreeString(IntPtr ptr);

    /// <summary>
    /// Runs once, before the first use of any static member of the class. If loading fails here,
    /// callers see a TypeInitializationException, and the type stays unusable for the rest of the
    /// process.
    /// </summary>
    static LibXrayWrapper()
    {
        NativeLibraryHandle = LoadNativeLibrary();
        // Matches the library name without regard to case, so any casing of DllName binds to the
        // preloaded handle. Returning IntPtr.Zero for other names lets the runtime fall back to
        // its default probing. A resolver can be registered only once per assembly, and the single
        // run of the static constructor respects that.
        NativeLibrary.SetDllImportResolver(
            typeof(LibXrayWrapper).Assembly,
            (libraryName, _, _) => string.Equals(libraryName, DllName, StringComparison.OrdinalIgnoreCase)
                ? NativeLibraryHandle
                : IntPtr.Zero);
    }

    private static IntPtr LoadNativeLibrary()
    {
        // Looks only in the application's base directory, so a copy found elsewhere on the search
        // path is never used by this class.
        var dllPath = Path.Combine(AppContext.BaseDirectory, DllName);
        if (!File.Exists(dllPath))
        {
            throw new DllNotFoundException("Native Xray library was not found next to the application: " + dllPath);
        }

        // NativeLibrary.Load throws when the file exists but cannot be loaded; for example, a
        // wrong-architecture build raises BadImageFormatException.
        var handle = NativeLibrary.Load(dllPath);
        CrashLogger.LogInfo("Preloaded native Xray library: " + dllPath, "LibXrayWrapper");
        return handle;
    }

    /// <summary>
    /// Reads the native reply as an ANSI string and then hands the pointer back through
    /// CGoFreeString, even if reading throws. A null pointer yields an empty string and frees
    /// nothing. The pointer must not be touched again after this returns.
    /// </summary>
    private static string PtrToStringAndFree(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero) return string.Empty;
        try
        {
            return Marshal.PtrToStringAnsi(ptr) ?? string.Empty;
        }
        finally
        {
            CGoFreeString(ptr);
        }
    }

    /// <summary>
    /// Holds the envelope of each decoded reply. Because matching is case-insensitive, keys such as
    /// "success", "data" and "error" fill these properties. T is string for most calls, long for
    /// PingProxy and GetXrayStatsResponse for stats.
    /// </summary>
    private class LibXrayResponse<T>
    {
        public bool Success { get; set; }
        public T? Data { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Never throws: bad base64, bad JSON and a JSON null each come back as a failed response
    /// carrying a message. For example, an empty reply decodes to zero bytes and an empty JSON
    /// text. The deserializer rejects that, so the result is Success false with the exception's
    /// message.
    /// </summary>
    private static LibXrayResponse<T> ParseResponse<T>(string base64Response)
    {
        try
        {
            var jsonBytes = Convert.FromBase64String(base64Response);
            var json = Encoding.UTF8.GetString(jsonBytes);
            // A literal JSON null deserializes to null, which the next line turns into a failure.
            var result = JsonSerializer.Deserialize<LibXrayResponse<T>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return result ?? new LibXrayResponse<T> { Success = false, Error = "Failed to parse response" };
        }
        catch (Exception ex)
        {
            return new LibXrayResponse<T> { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Null or empty input returns IntPtr.Zero without allocating. Anything else is copied into
    /// unmanaged memory in the ANSI code page, which loses nothing here because base64 text is
    /// plain ASCII.
    /// </summary>
    private static IntPtr StringToPtr(string? str)
    {
        if (string.IsNullOrEmpty(str)) return IntPtr.Zero;
        return Marshal.StringToHGlobalAnsi(str);
    }

    /// <summary>
    /// Accepts IntPtr.Zero, so callers can free in a finally block whether or not an allocation
    /// happened.
    /// </summary>
    private static void FreePtr(IntPtr ptr)
    {
        if (ptr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    public static (bool success, string error) RunXrayFromJSON(string datDir, string configJSON)
    {
        return RunXrayFromJSON(datDir, configJSON, "default");
    }

    /// <summary>
    /// Starts Xray from an in-memory config string, sent with keys datDir, config and instanceID,
    /// for example {"datDir":"d","config":"{...}","instanceID":"default"}. A null config is sent as
    /// JSON null. Every failure path, including native faults and a missing or mismatched DLL,
    /// returns (false, message) instead of throwing. On success, the error slot carries whatever
    /// error the envelope held.
    /// </summary>
    public static (bool success, string error) RunXrayFromJSON(string datDir, string configJSON, string instanceID)
    {
        IntPtr ptr = IntPtr.Zero;
        try
        {
            // Logs only the config's length, never its text.
            CrashLogger.LogInfo($"RunXrayFromJSON called: datDir={datDir}, configLength={configJSON?.Length ?? 0}, instanceID={instanceID} (content masked for security)", "LibXrayWrapper");
            
            var request = new { datDir = datDir, config = configJSON, instanceID = instanceID };
            var requestJson = JsonSerializer.Serialize(request);
            ptr = StringToPtr(Convert.ToBase64String(Encoding.UTF8.GetBytes(requestJson)));
            
            // Checked before the call, so this method never passes a null request pointer to the
            // export.
            if (ptr == IntPtr.Zero)
            {
                var error = "Failed to allocate memory for request";
                CrashLogger.LogError(error, "LibXrayWrapper");
                return (false, error);
            }
            
            CrashLogger.LogInfo("Calling CGoRunXrayFromJSON...", "LibXrayWrapper");
            
            // Call DLL with exception handling for native crashes
            IntPtr responsePtr = IntPtr.Zero;
            // The native call has its own try block so that faults raised inside the DLL are
            // logged as critical DLL failures rather than reaching the general handler below.
            try
            {
                responsePtr = CGoRunXrayFromJSON(ptr);
                CrashLogger.LogInfo("CGoRunXrayFromJSON returned successfully", "LibXrayWrapper");
            }
            catch (AccessViolationException aveEx)
            {
                var error = "Access violation in DLL call - possible memory corruption or invalid pointer";
                CrashLogger.LogCriticalException(aveEx, "LibXrayWrapper.RunXrayFromJSON - " + error);
                return (false, error);
            }
            catch (SEHException sehEx)
            {
                var error = "Structured exception in DLL call - possible crash in native code";
                CrashLogger.LogCriticalException(sehEx, "LibXrayWrapper.RunXrayFromJSON - " + error);
                return (false, error);
            }
            catch (Exception ex) when (ex.GetType().Name == "SEHException" || ex is ExternalException)
            {
                var error = "Native exception in DLL call: " + ex.GetType().Name;
                CrashLogger.LogCriticalException(ex, "LibXrayWrapper.RunXrayFromJSON - " + error);
                return (false, error);
            }
            
            // Checked before PtrToStringAndFree, which would otherwise turn a null reply into an
            // empty string and hide the difference between no pointer and empty text.
            if (responsePtr == IntPtr.Zero)
            {
                var error = "DLL returned null pointer";
                CrashLogger.LogError(error, "LibXrayWrapper");
                return (false, error);
            }
            
            var responseBase64 = PtrToStringAndFree(responsePtr);
            CrashLogger.LogInfo($"Response length: {responseBase64?.Length ?? 0}", "LibXrayWrapper");
            
            if (string.IsNullOrEmpty(responseBase64))
            {
                var error = "DLL returned empty response";
                CrashLogger.LogError(error, "LibXrayWrapper");
                return (false, error);
            }
            
            // Only Success and Error are used from the envelope; Data is ignored for this call.
            var response = ParseResponse<string>(responseBase64);
            
            if (!response.Success)
            {
                CrashLogger.LogError($"RunXrayFromJSON failed: {response.Error}", "LibXrayWrapper");
            }
            else
            {
                CrashLogger.LogInfo("RunXrayFromJSON succeeded", "LibXrayWrapper");
            }
            
            return (response.Success, response.Error!);
        }
        catch (DllNotFoundException dllNotFound)
        {
            var error = "DLL not found: libXray.dll. Make sure libXray.dll is in the application directory.";
            CrashLogger.LogCriticalException(dllNotFound, "LibXrayWrapper.RunXrayFromJSON - " + error);
            return (false, error);
        }
        catch (BadImageFormatException badImage)
        {
            var error = "DLL format error: libXray.dll. Architecture mismatch?";
            CrashLogger.LogCriticalException(badImage, "LibXrayWrapper.RunXrayFromJSON - " + error);
            return (false, error);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException(ex, "LibXrayWrapper.RunXrayFromJSON");
            return (false, "Exception: " + ex.Message);
        }
        finally
        {
            // ptr is still zero if serialization or encoding threw before allocation, so the guard
            // skips freeing in that case.
            if (ptr != IntPtr.Zero) FreePtr(ptr);
        }
    }

    public static (bool success, string error) RunXray(string datDir, string configPath)
    {
        return RunXray(datDir, configPath, "default");
    }

    /// <summary>
    /// Starts Xray from a config path, sent under the key mphCachePath along with datDir and
    /// instanceID. There is only a try/finally here, so exceptions from the native call reach the
    /// caller after the request buffer is freed.
    /// </summary>
    public static (bool success, string error) RunXray(string datDir, string configPath, string instanceID)
    {
        CrashLogger.LogInfo($"RunXray: datDir={datDir}, configPath={configPath}, instanceID={instanceID}", "LibXrayWrapper");
        
        var request = new { datDir = datDir, mphCachePath = configPath, instanceID = instanceID };
        var requestJson = JsonSerializer.Serialize(request);
        var ptr = StringToPtr(Convert.ToBase64String(Encoding.UTF8.GetBytes(requestJson)));
        try
        {
            CrashLogger.LogInfo("Calling CGoRunXray...", "LibXrayWrapper");
            var responseBase64 = PtrToStringAndFree(CGoRunXray(ptr));
            CrashLogger.LogInfo($"CGoRunXray returned: success={!string.IsNullOrEmpty(responseBase64)}, length={responseBase64?.Length ?? 0}", "LibXrayWrapper");
            
            // A null or empty reply becomes a failed response through ParseResponse's catch rather
            // than an exception.
            var response = ParseResponse<string>(responseBase64 ?? "");
            
            if (!response.Success)
            {
                CrashLogger.LogError($"RunXray failed: {response.Error}", "LibXrayWrapper");
            }
            
            return (response.Success, response.Error!);
        }
        finally
        {
            FreePtr(ptr);
        }
    }

    public static (bool success, string error) StopXray()
    {
        return StopXray("default");
    }

    /// <summary>
    /// Sends {"instanceID":"..."} and reports the envelope's success and error. A null reply
    /// pointer becomes an empty string and therefore a failed result.
    /// </summary>
    public static (bool success, string error) StopXray(string instanceID)
    {
        var request = new { instanceID = instanceID };
        var requestJson = JsonSerializer.Serialize(request);
        var ptr = StringToPtr(Convert.ToBase64String(Encoding.UTF8.GetBytes(requestJson)));
        try
        {
            var responseBase64 = PtrToStringAndFree(CGoStopXray(ptr));
            var response = ParseResponse<string>(responseBase64);
            return (response.Success, response.Error!);
        }
        finally
        {
            FreePtr(ptr);
        }
    }

    /// <summary>
    /// Sends no request buffer. The version comes from the envelope's data field and is null when
    /// parsing fails.
    /// </summary>
    public static (bool success, string version, string error) GetXrayVersion()
    {
        var responseBase64 = PtrToStringAndFree(CGoXrayVersion());
        var response = ParseResponse<string>(responseBase64);
        return (response.Success, response.Data!, response.Error!);
    }

    public static bool GetXrayState()
    {
        return GetXrayState("default");
    }

    /// <summary>
    /// The reply is compared as raw text, with no base64 or JSON decoding. Only the exact,
    /// case-sensitive string "true" counts; an empty or any other reply gives false.
    /// </summary>
    public static bool GetXrayState(string instanceID)
    {
        var request = new { instanceID = instanceID };
        var requestJson = JsonSerializer.Serialize(request);
        var ptr = StringToPtr(Convert.ToBase64String(Encoding.UTF8.GetBytes(requestJson)));
        try
        {
            var responseBase64 = PtrToStringAndFree(CGoGetXrayState(ptr));
            return responseBase64 == "true";
        }
        finally
        {
            FreePtr(ptr);
        }
    }

    /// <summary>
    /// Filled from the envelope's data object, whose keys rx and tx match regardless of case.
    /// </summary>
    private class GetXrayStatsResponse
    {
        public long Rx { get; set; }
        public long Tx { get; set; }
    }

    public static (bool success, long rx, long tx, string? error) GetXrayStats()
    {
        return GetXrayStats("default");
    }

    /// <summary>
    /// An empty reply is rejected before parsing, with its own message. As an example, a decoded
    /// envelope {"success":true,"data":{"rx":100,"tx":50}} returns (true, 100, 50, null). A success
    /// without data also falls through to (false, 0, 0, error). Envelope failures are only traced,
    /// while thrown exceptions go to CrashLogger.
    /// </summary>
    public static (bool success, long rx, long tx, string? error) GetXrayStats(string instanceID)
    {
        var request = new { instanceID = instanceID };
        var requestJson = JsonSerializer.Serialize(request);
        var ptr = StringToPtr(Convert.ToBase64String(Encoding.UTF8.GetBytes(requestJson)));
        try
        {
            var responseBase64 = PtrToStringAndFree(CGoGetXrayStats(ptr));
            if (string.IsNullOrEmpty(responseBase64))
            {
                return (false, 0, 0, "Empty response from GetXrayStats");
            }
            var response = ParseResponse<GetXrayStatsResponse>(responseBase64);
            if (response.Success && response.Data != null)
            {
                return (true, response.Data.Rx, response.Data.Tx, null);
            }
            else if (!string.IsNullOrEmpty(response.Error))
            {
                System.Diagnostics.Trace.WriteLine($"[LibXrayWrapper] GetXrayStats failed: {response.Error}");
            }
            return (false, 0, 0, response.Error);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException(ex, "LibXrayWrapper.GetXrayStats");
            return (false, 0, 0, ex.Message);
        }
        finally
        {
            FreePtr(ptr);
        }
    }

    /// <summary>
    /// Sends proxy as inboundTag, timeoutSeconds as timeout (default 3), and url, which falls back
    /// to a fixed default. Data is parsed as a long. On failure Data is still returned, so it is 0
    /// unless the envelope supplied a value.
    /// </summary>
    public static (bool success, long latency, string error) PingProxy(string proxy, int timeoutSeconds = 3, string? url = null)
    {
        var request = new {
            inboundTag = proxy,
            timeout = timeoutSeconds,
            url = url ?? "https://www.google.com/generate_204"
        };
        var requestJson = JsonSerializer.Serialize(request);
        var ptr = StringToPtr(Convert.ToBase64String(Encoding.UTF8.GetBytes(requestJson)));
        try
        {
            var responseBase64 = PtrToStringAndFree(CGoPingProxy(ptr));
            var response = ParseResponse<long>(responseBase64);
            if (response.Success)
            {
                return (true, response.Data, null!);
            }
            return (false, response.Data, response.Error!);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException(ex, "LibXrayWrapper.PingProxy");
            return (false, 0, ex.Message);
        }
        finally
        {
            FreePtr(ptr);
        }
    }

    /// <summary>
    /// Blank or whitespace input is rejected before any allocation or native call. Unlike the other
    /// calls, the argument is base64-encoded directly with no JSON wrapper, and the envelope's data
    /// string is returned as result.
    /// </summary>
    public static (bool success, string? result, string error) QueryStats(string server)
    {
        if (string.IsNullOrWhiteSpace(server))
        {
            return (false, null, "Metrics endpoint is empty");
        }

        var ptr = StringToPtr(Convert.ToBase64String(Encoding.UTF8.GetBytes(server)));
        try
        {
            var responseBase64 = PtrToStringAndFree(CGoQueryStats(ptr));
            var response = ParseResponse<string>(responseBase64);
            return (response.Success, response.Data, response.Error!);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException(ex, "LibXrayWrapper.QueryStats");
            return (false, null, ex.Message);
        }
        finally
        {
            FreePtr(ptr);
        }
    }
}
