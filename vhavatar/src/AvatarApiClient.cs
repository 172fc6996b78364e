/*
 * Sends avatar payloads as JSON POST requests to one endpoint built from a base URL and a path.
 * The constructor parses the base URL once and falls back to a default path when the given one is
 * blank. If the URL does not parse, the client stays inert and every send returns a completed
 * task. Each send serializes the payload with fastJSON and looks up the bearer token again at send
 * time through TokenProvider, then goes out through one static HttpClient. Failures, including
 * exceptions and non-success status codes, are logged and never rethrown, so callers can drop the
 * returned task.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Logging;
using fastJSON;

namespace VhAvatar
{
    public sealed class AvatarApiClient
    {
        /// <summary>
        /// Settings shared by every serialization: no fastJSON type extensions in the output, and
        /// null properties left out. The payload timestamp is already a string, so the date setting
        /// does not affect it.
        /// </summary>
        private static readonly JSONParameters JsonOptions = new JSONParameters
        {
            UseExtensions = false,
            SerializeNullValues = false,
            DateTimeMilliseconds = false,
        };

        // Shared client reused for all uploads.
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Null when the base URL failed to parse; SendAvatarAsync checks this before each send.
        /// </summary>
        private readonly Uri _baseUri;
        private readonly string _path;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Passed to TokenProvider only as its last fallback, after the config files and the token
        /// plugin have been tried.
        /// </summary>
        private readonly string _initialServerToken;

        public AvatarApiClient(string baseUrl, string path, ManualLogSource log, string serverToken = "")
        {
            _log = log;
            _initialServerToken = serverToken;
            _path = string.IsNullOrWhiteSpace(path) ? "/api/vhserver/avatar" : path;
            // Only absolute URLs pass, so an empty string or a bare relative path is rejected
            // here.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out _baseUri))
            {
                _log.LogError($"[vhavatar] Invalid BaseUrl: {baseUrl}");
                _baseUri = null;
            }
        }

        public Task SendAvatarAsync(AvatarPayload payload)
        {
            if (_baseUri == null) return Task.CompletedTask;
            return PostJsonAsync(_path, payload);
        }

        private async Task PostJsonAsync<T>(string relativePath, T payload)
        {
            try
            {
                // A relative path that starts with a slash replaces any path on the base URL and
                // keeps only its scheme, host and port.
                var uri = new Uri(_baseUri, relativePath);
                var json = JSON.ToJSON(payload, JsonOptions);
                using var req = new HttpRequestMessage(HttpMethod.Post, uri)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                // Re-read the token now; vhtoken may have provided it only after this client was built.
                string effectiveToken = TokenProvider.GetServerToken(_initialServerToken, _log);
                // With no token, the request is still sent without an Authorization header, and
                // only a warning is logged.
                if (!string.IsNullOrWhiteSpace(effectiveToken))
                {
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", effectiveToken);
                    _log.LogDebug($"[vhavatar] Authorization header set with token (length: {effectiveToken.Length})");
                }
                else
                {
                    _log.LogWarning("[vhavatar] No server token available - uploading without authentication!");
                }
                // The method is generic, so this cast gives null for any other payload type and
                // the log shows "?".
                string playerName = (payload as AvatarPayload)?.PlayerName ?? "?";
                _log.LogInfo($"[vhavatar] Uploading avatar for {playerName} to {uri}");
                // Nothing after the await needs Unity's main thread, because it only logs.
                using var resp = await Client.SendAsync(req).ConfigureAwait(false);

                // A non-success status is logged and nothing more: there is no retry, and the
                // caller is not told.
                if (!resp.IsSuccessStatusCode)
                {
                    _log.LogWarning($"[vhavatar] API responded {(int)resp.StatusCode} {resp.ReasonPhrase}");
                }
                else
                {
                    _log.LogInfo($"[vhavatar] API responded {(int)resp.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhavatar] Failed to POST avatar: {ex.Message}");
            }
        }
    }
}
