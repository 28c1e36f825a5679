using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json;

namespace jalvitix.Services;

/// <summary>
/// Picks the first backend mirror that answers /mirrors with a JSON string array, adopts the list
/// it returns, and saves both the list and the chosen index in LocalSettings. It uses no locking,
/// so a background refresh can replace _mirrors while a search is running.
/// </summary>
public sealed class NodeManager
{
    private const string MirrorsKey = "mirrors_list";
    private const string ActiveIndexKey = "active_mirror_index";
    private static readonly string[] DefaultMirrors = new[]
    {
        "https://mirror1.example",
        "https://mirror2.example",
        "https://mirror3.example",
        "https://mirror4.example",
        "https://mirror5.example",
        "https://mirror6.example",
        "https://mirror7.example"
    };

    private readonly HttpClient _client;
    private int _activeIndex;
    private List<string> _mirrors = new List<string>();
    /// <summary>
    /// Holds a URL from the current or default list. LoadMirrors keeps it equal to
    /// _mirrors[_activeIndex].
    /// </summary>
    private string _activeUrl = DefaultMirrors[0];

    public NodeManager()
    {
        // Mirror checks bypass the system proxy
        var handler = new HttpClientHandler
        {
            UseProxy = false
        };
        // The 10-second client timeout is an upper bound; each mirror check sets its own, shorter
        // 8-second limit.
        _client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        _client.DefaultRequestHeaders.Add("User-Agent", GetUserAgent());
        LoadMirrors();
    }
    
    private static string GetUserAgent()
    {
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            var osVersion = SystemInfoService.GetOSVersion();
            return $"JalviTix/{version} (Windows {osVersion})";
        }
        catch
        {
            return "JalviTix/0.0.0 (Windows)";
        }
    }

    // Returns a tuple of (mirrorUrl, mirrorId) where mirrorId is 1-based index
    public async Task<(string mirrorUrl, int mirrorId)> FindBestMirrorAsync()
    {
        // Use cached mirrors if available, otherwise use defaults
        if (_mirrors.Count == 0)
        {
            _mirrors.AddRange(DefaultMirrors);
        }

        // Use _mirrors list (updated from server) instead of DefaultMirrors
        var mirrorsToCheck = _mirrors.Count > 0 ? _mirrors : new List<string>(DefaultMirrors);
        
        // Save current active URL before checking (in case list changes)
        var savedActiveUrl = _activeUrl;
        
        // First, try the currently active mirror if it exists in the list
        if (_activeIndex >= 0 && _activeIndex < mirrorsToCheck.Count)
        {
            var activeMirror = mirrorsToCheck[_activeIndex];
            var activeResult = await CheckMirrorWithResponseAsync(activeMirror, _activeIndex);
            if (activeResult.HasValue && activeResult.Value.isValid)
            {
                _activeUrl = activeResult.Value.mirror;
                _activeIndex = activeResult.Value.index;
                
                // If we got a mirror list from the response, use it and update active index
                if (activeResult.Value.mirrors != null && activeResult.Value.mirrors.Count > 0)
                {
                    _mirrors = activeResult.Value.mirrors;
                    // Update active index to match the new list position
                    _activeIndex = _mirrors.FindIndex(m => string.Equals(m, _activeUrl, StringComparison.OrdinalIgnoreCase));
                    if (_activeIndex < 0)
                    {
                        _activeIndex = 0; // Fallback
                    }
                }
                
                SaveMirrors();
                // Update mirror list in background for next time (non-blocking)
                _ = UpdateMirrorListInBackground();
                
                return (_activeUrl, _activeIndex + 1);
            }
            // If active mirror check returned a mirror list, update cached list even if check failed
            // This ensures we have the latest mirrors list even if the active one is down
            if (activeResult.HasValue && activeResult.Value.mirrors != null && activeResult.Value.mirrors.Count > 0)
            {
                _mirrors = activeResult.Value.mirrors;
                mirrorsToCheck = _mirrors; // Update mirrorsToCheck to use the new list
            }
        }
        
        // Then try all mirrors in order (skip the one we already tried if it was active)
        // Use the potentially updated _mirrors list from active mirror check if available
        for (int i = 0; i < mirrorsToCheck.Count; i++)
        {
            // Skip if this is the active mirror we already tried
            if (i == _activeIndex && i < mirrorsToCheck.Count && 
                string.Equals(mirrorsToCheck[i], savedActiveUrl, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            
            var mirror = mirrorsToCheck[i];
            var result = await CheckMirrorWithResponseAsync(mirror, i);
            if (result.HasValue && result.Value.isValid)
            {
                _activeUrl = result.Value.mirror;
                _activeIndex = i;
                
                // If we got a mirror list from the response, use it instead of the one we're checking
                if (result.Value.mirrors != null && result.Value.mirrors.Count > 0)
                {
                    // _activeIndex follows the new list, but mirrorsToCheck is not used again
                    // because the method returns right after this.
                    _mirrors = result.Value.mirrors;
                    // Update active index to match the new list position
                    _activeIndex = _mirrors.FindIndex(m => string.Equals(m, _activeUrl, StringComparison.OrdinalIgnoreCase));
                    if (_activeIndex < 0)
                    {
                        _activeIndex = 0; // Fallback
                    }
                }
                
                SaveMirrors();
                // Update mirror list in background for next time (non-blocking)
                _ = UpdateMirrorListInBackground();
                
                return (_activeUrl, _activeIndex + 1);
            }
            // Even if this mirror failed, if it returned a mirror list, use it for subsequent iterations
            if (result.HasValue && result.Value.mirrors != null && result.Value.mirrors.Count > 0)
            {
                // Replacing the list changes what later iterations see. Index i keeps counting, so
                // entries before i in the new list are not checked.
                _mirrors = result.Value.mirrors;
                mirrorsToCheck = _mirrors; // Update mirrorsToCheck to use the new list
            }
        }

        // If all checks failed, fall back to the first default mirror
        _activeIndex = 0;
        _activeUrl = DefaultMirrors[0];
        SaveMirrors();
        return (_activeUrl, _activeIndex + 1);
    }

    /// <summary>
    /// Returns null on any failure: a timeout, a non-success status, a network error, invalid JSON
    /// or a null list. An empty array still counts as valid.
    /// </summary>
    private async Task<(bool isValid, string mirror, int index, List<string>? mirrors)?> CheckMirrorWithResponseAsync(string url, int index)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var response = await _client.GetAsync($"{url}/mirrors", cts.Token);
            if (response.IsSuccessStatusCode && response.Content != null)
            {
                var content = await response.Content.ReadAsStringAsync();
                List<string>? mirrors;
                try
                {
                    mirrors = JsonConvert.DeserializeObject<List<string>>(content);
                }
                catch (JsonException)
                {
                    return null;
                }
                if (mirrors == null)
                {
                    return null;
                }
                return (true, url, index, mirrors);
            }
        }
        catch
        {
        }
        return null;
    }

    private async Task UpdateMirrorListInBackground()
    {
        try
        {
            // Uses only the client's 10-second timeout and the current _activeUrl at the moment it
            // runs.
            using var response = await _client.GetAsync($"{_activeUrl}/mirrors");
            if (!response.IsSuccessStatusCode || response.Content == null)
            {
                return;
            }
            var content = await response.Content.ReadAsStringAsync();
            List<string>? latestMirrors;
            try
            {
                latestMirrors = JsonConvert.DeserializeObject<List<string>>(content);
            }
            catch (JsonException)
            {
                return;
            }
            if (latestMirrors == null || latestMirrors.Count == 0)
            {
                return;
            }
            
            // Update mirror list if it changed
            if (latestMirrors.Count != _mirrors.Count)
            {
                _mirrors = latestMirrors;
            }
            else
            {
                bool different = false;
                for (int i = 0; i < latestMirrors.Count; i++)
                {
                    if (!string.Equals(latestMirrors[i], _mirrors[i], StringComparison.OrdinalIgnoreCase))
                    {
                        different = true;
                        break;
                    }
                }
                if (different)
                {
                    _mirrors = latestMirrors;
                }
            }
            
            // Update active index to match new list position
            var newIndex = _mirrors.FindIndex(m => string.Equals(m, _activeUrl, StringComparison.OrdinalIgnoreCase));
            // Recomputed even when the list has not changed. An active URL that no longer appears
            // drops to index 0 while _activeUrl stays the same.
            _activeIndex = newIndex >= 0 ? newIndex : 0;
            SaveMirrors();
        }
        catch
        {
        }
    }

    private void LoadMirrors()
    {
        try
        {
            var settings = ApplicationData.Current.LocalSettings;
            if (settings.Values.TryGetValue(MirrorsKey, out var storedMirrors))
            {
                // Only a stored string is used. An empty or unreadable list falls back to
                // DefaultMirrors.
                var mirrorText = storedMirrors as string;
                if (mirrorText != null)
                {
                    var mirrors = JsonConvert.DeserializeObject<List<string>>(mirrorText);
                    if (mirrors != null && mirrors.Count > 0)
                    {
                        _mirrors = mirrors;
                    }
                }
            }
            if (_mirrors.Count == 0)
            {
                _mirrors.AddRange(DefaultMirrors);
            }

            if (settings.Values.TryGetValue(ActiveIndexKey, out var storedIndex) && storedIndex is int stored)
            {
                _activeIndex = stored;
            }
            // The stored index is clamped to the loaded list, so a shorter saved list can never
            // index out of range.
            if (_activeIndex < 0 || _activeIndex >= _mirrors.Count)
            {
                _activeIndex = 0;
            }
            _activeUrl = _mirrors[_activeIndex];
        }
        catch
        {
            _mirrors = new List<string>(DefaultMirrors);
            _activeIndex = 0;
            _activeUrl = _mirrors[0];
        }
    }

    /// <summary>
    /// Errors when saving are ignored, so the choice may not persist between runs.
    /// </summary>
    private void SaveMirrors()
    {
        try
        {
            var settings = ApplicationData.Current.LocalSettings;
            settings.Values[MirrorsKey] = JsonConvert.SerializeObject(_mirrors);
            settings.Values[ActiveIndexKey] = _activeIndex;
        }
        catch
        {
        }
    }

    public string GetActiveUrl()
    {
        return _activeUrl;
    }

    // Returns the 1-based mirror ID (index + 1)
    public int GetActiveNodeId()
    {
        return _activeIndex + 1;
    }
}
