/*
 * Defines a storage exception and an internal HTTP client for an authentication service. The
 * client fetches server time from a cache-busted endpoint and posts activation requests as JSON,
 * with an optional bearer token. Every posted response must carry a wire field "v" equal to 1, and
 * this is checked before the status code, so error bodies must carry it too. Failures surface as
 * SoftwareAuthException with a code and a message, plus the status code for HTTP errors.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using TortaBex;

namespace TortaBex
{
    /// <summary>
    /// Because it derives from IOException, handlers that catch IOException also catch this type.
    /// </summary>
    public sealed class CredentialStorageException : IOException
    {
        public CredentialStorageException(string message)
            : base(message)
        {
        }
    }
}

namespace Licensing.Serialization
{
    internal sealed class AuthServiceClient : IDisposable
    {
        private readonly HttpClient httpClient;
        private readonly Uri baseUri;

        /// <summary>
        /// With no handler supplied, a new one is built with redirects turned off, so a 3xx
        /// response is returned as it is rather than followed. A supplied handler is used
        /// unchanged. Bodies larger than 64 KiB fail when they are read.
        /// </summary>
        internal AuthServiceClient(Uri baseUrl, HttpMessageHandler? handler = null)
        {
            baseUri = baseUrl;
            var handler2 = handler;
            if (handler2 is null)
            {
                handler2 = new HttpClientHandler();
                ((HttpClientHandler)handler2).AllowAutoRedirect = false;
            }
            httpClient = new HttpClient(handler2)
            {
                Timeout = TimeSpan.FromSeconds(20.0),
                MaxResponseContentBufferSize = 65536L
            };
        }

        internal async Task<DateTimeOffset> GetServerTimeAsync(CancellationToken ct)
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "api/time?_=" + Guid.NewGuid().ToString("N")));
            // The no-cache headers and the random query value stop caches in between from serving
            // a stale time.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            using HttpResponseMessage response = await httpClient.SendAsync(request, ct).ConfigureAwait(continueOnCapturedContext: false);
            response.EnsureSuccessStatusCode();
            string timeText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            decimal seconds;
            // The body must be at most 80 characters and be plain unsigned decimal seconds.
            // 253402300799 is the last second DateTimeOffset can hold. For example, "1700000000.5"
            // becomes 1700000000500 ms, and the cast drops any fraction of a millisecond.
            if (timeText.Length > 80 || !decimal.TryParse(timeText.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out seconds) || seconds < 0m || seconds > 253402300799m)
            {
                throw new SoftwareAuthException("bad_time", "Server time was invalid.");
            }
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000m));
        }

        internal async Task<T> SendAsync<T>(ActivationRequest payload, string? bearer, CancellationToken ct)
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, baseUri);
            request.Content = JsonContent.Create(payload, JsonOptions.A<ActivationRequest>());
            if (bearer is not null)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            }
            using HttpResponseMessage response = await httpClient.SendAsync(request, ct).ConfigureAwait(continueOnCapturedContext: false);
            string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            JsonElement value;
            // A body that is not JSON makes Parse throw. A missing "v" or a value other than 1
            // gives bad_wire, whatever the status code.
            if (!root.TryGetProperty("v", out value) || value.GetInt32() != 1)
            {
                throw new SoftwareAuthException("bad_wire", "Server used an unknown wire format.");
            }
            if (!response.IsSuccessStatusCode)
            {
                JsonElement errorElement;
                // A missing or null "error" or "message" falls back to a generic default.
                string error = (root.TryGetProperty("error", out errorElement) ? (errorElement.GetString() ?? "request_failed") : "request_failed");
                JsonElement messageElement;
                string message = (root.TryGetProperty("message", out messageElement) ? (messageElement.GetString() ?? "StringLink request failed.") : "StringLink request failed.");
                throw new SoftwareAuthException(error, message, (int)response.StatusCode);
            }
            // The text is parsed a second time into T. A null result is reported as bad_wire.
            T val = JsonSerializer.Deserialize(text, JsonOptions.A<T>());
            if (val == null)
            {
                throw new SoftwareAuthException("bad_wire", "Server returned an empty response.");
            }
            return val;
        }

        public void Dispose()
        {
            // This also disposes the handler, including one passed in by the caller.
            httpClient.Dispose();
        }
    }
}
