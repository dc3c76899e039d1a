using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace WelriDor
{
    /// <summary>
    /// Shared PN validation service.
    /// Checks whether a System PN is in the blacklist (standard product)
    /// or the customized allowlist (third-party/custom product).
    /// </summary>
    public class PNValidationService
    {
        // The recovery media server; the environment variable GRMU_SERVER replaces it when set.
        public static readonly string ServerUrl = Environment.GetEnvironmentVariable("GRMU_SERVER") ?? "https://recovery-media.example";

        // API endpoints on the recovery media server
        private static readonly string BLACKLIST_API = ServerUrl + "/grmu-blacklist.aspx";
        private static readonly string CUSTOMIZED_ALLOWLIST_API = ServerUrl + "/grmu-customized-allowlist.aspx";

        // Static cache for performance
        private static List<string> _blacklistCache = null;
        private static List<string> _customizedAllowlistCache = null;
        // Each list has its own fetch time, so one list's fetch never makes the other look fresh.
        private static DateTime _blacklistCacheTime = DateTime.MinValue;
        private static DateTime _customizedAllowlistCacheTime = DateTime.MinValue;
        private static readonly TimeSpan CACHE_DURATION = TimeSpan.FromMinutes(5); // Cache for 5 minutes

        // HttpClient for API calls
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Check if PN is in blacklist (Standard product).
        /// </summary>
        public static async Task<bool> IsInBlacklistAsync(string systemPN)
        {
            if (string.IsNullOrWhiteSpace(systemPN))
                return false;

            // Errors are logged and reported as "not in blacklist", so callers cannot tell a
            // failure apart from a miss.
            try
            {
                var blacklist = await GetBlacklistAsync();
                if (blacklist == null || blacklist.Count == 0)
                    return false;

                // Both sides are trimmed and upper-cased with the invariant culture, so the
                // comparison ignores case and surrounding spaces.
                string pn = systemPN.Trim().ToUpperInvariant();
                foreach (string entry in blacklist)
                {
                    // This is an exact match on the first column only, so wildcard entries such as
                    // "EX15*" never match here; use IsPrefixInBlacklistAsync for those.
                    string blacklistedPN = entry.Split(',')[0].Trim().ToUpperInvariant();
                    if (blacklistedPN == pn)
                    {
                        DebugConfig.Log($"PNValidationService: System PN '{systemPN}' found in blacklist");
                        return true;
                    }
                }

                DebugConfig.Log($"PNValidationService: System PN '{systemPN}' not in blacklist");
                return false;
            }
            catch (Exception ex)
            {
                DebugConfig.Log($"PNValidationService: Error checking blacklist - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Check if PN matches any blacklist prefix.
        /// Returns true when the PN starts with a blacklist entry (wildcards ignored).
        /// Returns false when the blacklist is empty or no entry matches.
        /// </summary>
        public static async Task<bool> IsPrefixInBlacklistAsync(string systemPN)
        {
            if (string.IsNullOrWhiteSpace(systemPN))
                return false;

            try
            {
                var blacklist = await GetBlacklistAsync();
                if (blacklist == null || blacklist.Count == 0)
                {
                    DebugConfig.Log($"PNValidationService: Blacklist is empty, PN '{systemPN}' treated as standard product");
                    return false;
                }

                string pn = systemPN.Trim().ToUpperInvariant();
                foreach (string entry in blacklist)
                {
                    // Unlike IsInBlacklistAsync, an entry without a wildcard also matches by
                    // prefix here. For example, entry "AB12" matches PN "AB123".
                    string pnPrefix = entry.Split(',')[0].Trim().Replace("*", "").ToUpperInvariant();
                    // An empty prefix would make StartsWith true for every PN, so blank or
                    // "*"-only entries are skipped.
                    if (!string.IsNullOrWhiteSpace(pnPrefix) && pn.StartsWith(pnPrefix))
                    {
                        DebugConfig.Log($"PNValidationService: System PN '{systemPN}' matches blacklist prefix '{entry}'");
                        return true;
                    }
                }

                DebugConfig.Log($"PNValidationService: System PN '{systemPN}' does not match any blacklist prefix");
                return false;
            }
            catch (Exception ex)
            {
                DebugConfig.Log($"PNValidationService: Error checking blacklist prefix - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Find matching allowlist entry for the given PN.
        /// Returns the matching line's split columns, or null if not found.
        /// </summary>
        private static async Task<string[]> FindAllowlistEntryAsync(string systemPN)
        {
            if (string.IsNullOrWhiteSpace(systemPN))
                return null;

            var allowlist = await GetCustomizedAllowlistAsync();
            if (allowlist == null || allowlist.Count == 0)
                return null;

            // Strip wildcard for prefix comparison
            string pn = systemPN.Trim().Replace("*", "").ToUpperInvariant();

            foreach (string entry in allowlist)
            {
                var columns = entry.Split(',');
                string entryPN = columns[0].Trim().ToUpperInvariant();

                if (string.IsNullOrWhiteSpace(entryPN))
                    continue;

                bool match;
                // Entries with "*" match by prefix and those without match exactly. For example,
                // "EX15*" matches "EX1500" but "EX15" matches only "EX15". Every "*" is removed,
                // not only a trailing one.
                if (entryPN.Contains("*"))
                {
                    // Prefix match for wildcard entries (e.g., EX15*)
                    string prefix = entryPN.Replace("*", "");
                    // An entry that is only "*" becomes an empty prefix; it is skipped so it
                    // cannot match every PN.
                    match = !string.IsNullOrWhiteSpace(prefix) && pn.StartsWith(prefix);
                }
                else
                {
                    match = entryPN == pn;
                }

                // The first matching line wins, so the order of the server's list decides which
                // HDI version column is used when several entries match.
                if (match)
                    return columns;
            }

            return null;
        }

        /// <summary>
        /// Check if PN is in customized allowlist (Third-party product).
        /// </summary>
        public static async Task<bool> IsInCustomizedAllowlistAsync(string systemPN)
        {
            try
            {
                // FindAllowlistEntryAsync has no try block of its own; errors from it are caught
                // by each caller.
                string[] entry = await FindAllowlistEntryAsync(systemPN);
                if (entry != null)
                {
                    DebugConfig.Log($"PNValidationService: System PN '{systemPN}' matches customized allowlist entry '{string.Join(",", entry)}'");
                    return true;
                }

                DebugConfig.Log($"PNValidationService: System PN '{systemPN}' not in customized allowlist");
                return false;
            }
            catch (Exception ex)
            {
                DebugConfig.Log($"PNValidationService: Error checking customized allowlist - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get customized HDI Version override for a specific PN.
        /// Checks second column of the allowlist.
        /// </summary>
        public static async Task<string> GetCustomizedHdiVersionAsync(string systemPN)
        {
            try
            {
                string[] entry = await FindAllowlistEntryAsync(systemPN);
                // Lines without a second column, or with a blank one, give no override, and null
                // is returned.
                if (entry != null && entry.Length >= 2 && !string.IsNullOrWhiteSpace(entry[1]))
                {
                    string hdiVersion = entry[1].Trim();
                    DebugConfig.Log($"PNValidationService: HDI Version override for '{systemPN}': {hdiVersion}");
                    return hdiVersion;
                }

                return null;
            }
            catch (Exception ex)
            {
                DebugConfig.Log($"PNValidationService: Error getting HDI version override - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get HDI Version override from blacklist for a specific PN.
        /// Checks second column of the blacklist.
        /// </summary>
        public static async Task<string> GetBlacklistHdiVersionAsync(string systemPN)
        {
            if (string.IsNullOrWhiteSpace(systemPN))
                return null;

            try
            {
                // Get blacklist
                var blacklist = await GetBlacklistAsync();
                if (blacklist == null || blacklist.Count == 0)
                    return null;

                string pn = systemPN.Trim().ToUpperInvariant();
                foreach (string entry in blacklist)
                {
                    var columns = entry.Split(',');
                    // Prefix matching is used here as in IsPrefixInBlacklistAsync, so the version
                    // comes from the first prefix entry that has a non-blank second column;
                    // matching entries with no version are passed over.
                    string entryPN = columns[0].Trim().Replace("*", "").ToUpperInvariant();

                    if (!string.IsNullOrWhiteSpace(entryPN) && pn.StartsWith(entryPN))
                    {
                        if (columns.Length >= 2 && !string.IsNullOrWhiteSpace(columns[1]))
                        {
                            string hdiVersion = columns[1].Trim();
                            DebugConfig.Log($"PNValidationService: Blacklist HDI Version override for '{systemPN}': {hdiVersion}");
                            return hdiVersion;
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                DebugConfig.Log($"PNValidationService: Error getting blacklist HDI version override - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get blacklist from API or cache.
        /// </summary>
        private static async Task<List<string>> GetBlacklistAsync()
        {
            // Return cached data if still valid
            if (_blacklistCache != null && (DateTime.Now - _blacklistCacheTime) < CACHE_DURATION)
            {
                return _blacklistCache;
            }

            try
            {
                DebugConfig.Log($"PNValidationService: Fetching blacklist from {BLACKLIST_API}");
                
                string response = await _httpClient.GetStringAsync(BLACKLIST_API);
                var blacklist = ParsePNList(response);
                
                // Update cache
                _blacklistCache = blacklist;
                _blacklistCacheTime = DateTime.Now;
                
                DebugConfig.Log($"PNValidationService: Loaded {blacklist.Count} entries from blacklist");
                return blacklist;
            }
            catch (Exception ex)
            {
                // On failure the timestamp is left unchanged, so every later call while the server
                // is unreachable tries the request again, waiting up to the 10 second timeout,
                // before falling back.
                DebugConfig.Log($"PNValidationService: Failed to fetch blacklist - {ex.Message}");
                
                // Return cached data if available (even if stale)
                if (_blacklistCache != null)
                {
                    return _blacklistCache;
                }
                
                // With nothing cached, a failed fetch yields an empty list, and every public check
                // then reports "no match" rather than an error.
                return new List<string>();
            }
        }

        /// <summary>
        /// Get customized allowlist from API or cache.
        /// </summary>
        private static async Task<List<string>> GetCustomizedAllowlistAsync()
        {
            // Return cached data if still valid
            if (_customizedAllowlistCache != null && (DateTime.Now - _customizedAllowlistCacheTime) < CACHE_DURATION)
            {
                return _customizedAllowlistCache;
            }

            try
            {
                DebugConfig.Log($"PNValidationService: Fetching customized allowlist from {CUSTOMIZED_ALLOWLIST_API}");
                
                string response = await _httpClient.GetStringAsync(CUSTOMIZED_ALLOWLIST_API);
                var allowlist = ParsePNList(response);
                
                // Update cache
                _customizedAllowlistCache = allowlist;
                _customizedAllowlistCacheTime = DateTime.Now;
                
                DebugConfig.Log($"PNValidationService: Loaded {allowlist.Count} entries from customized allowlist");
                return allowlist;
            }
            catch (Exception ex)
            {
                DebugConfig.Log($"PNValidationService: Failed to fetch customized allowlist - {ex.Message}");
                
                // Return cached data if available (even if stale)
                if (_customizedAllowlistCache != null)
                {
                    // Stale data wins over an empty list, so an unreachable server does not turn
                    // known custom products into unknown ones.
                    return _customizedAllowlistCache;
                }
                
                return new List<string>();
            }
        }

        /// <summary>
        /// Parse PN list from API response.
        /// Supports newline-separated format, with optional comma-separated metadata on each line.
        /// </summary>
        private static List<string> ParsePNList(string response)
        {
            var result = new List<string>();
            
            if (string.IsNullOrWhiteSpace(response))
                return result;

            // Split by newlines (supports both \r\n and \n)
            var lines = response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    result.Add(trimmed);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Clear the cache (useful for testing or forcing refresh).
        /// </summary>
        public static void ClearCache()
        {
            _blacklistCache = null;
            _customizedAllowlistCache = null;
            DebugConfig.Log("PNValidationService: Cache cleared");
        }

        /// <summary>
        /// Preload cache (call this at application startup for better performance).
        /// </summary>
        public static async Task PreloadAsync()
        {
            try
            {
                DebugConfig.Log("PNValidationService: Preloading blacklist and allowlist...");
                // Both fetches run at once, each setting its own cache time. Their own catch blocks
                // handle failures, so this outer catch rarely runs.
                await Task.WhenAll(
                    GetBlacklistAsync(),
                    GetCustomizedAllowlistAsync()
                );
                DebugConfig.Log("PNValidationService: Preload completed");
            }
            catch (Exception ex)
            {
                DebugConfig.Log($"PNValidationService: Preload failed - {ex.Message}");
            }
        }
    }
}
