/*
 * Fetches configuration by posting the discovery request built from options to the discover path.
 * It adds If-None-Match with the last ETag and a Bearer token when the provider returns one. A 304
 * maps to NotModified; other non-success codes, a null body or any exception map to Failed; a
 * parsed body maps to Changed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using B3.Configuration.Core;

namespace B3.Configuration.Client;

public class HttpConfigurationFetcher : IConfigurationFetcher
{
    private readonly HttpClient _httpClient;
    private readonly B3ConfigurationOptions _options;

    public HttpConfigurationFetcher(HttpClient httpClient, B3ConfigurationOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public async Task<ConfigurationFetchResult> Fetch(string? currentETag, CancellationToken cancellationToken)
    {
        try
        {
            // POST + JSON body — no well-meaning proxy caches the response,
            // including the internal group names in the request body.
            using var request = new HttpRequestMessage(HttpMethod.Post, "discover")
            {
                Content = JsonContent.Create(_options.ToDiscoveryRequest())
            };

            // EntityTagHeaderValue.Parse throws on a malformed ETag, and the catch below turns
            // that into Failed.
            if (!string.IsNullOrEmpty(currentETag))
                request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Parse(currentETag));

            if (_options.BearerTokenProvider is not null)
            {
                var token = await _options.BearerTokenProvider();
                // A null or empty token sends the request with no Authorization header.
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            using var response = await _httpClient.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.NotModified)
                return ConfigurationFetchResult.NotModified();

            if (!response.IsSuccessStatusCode)
                return ConfigurationFetchResult.Failed();

            var configuration = await response.Content.ReadFromJsonAsync<AppEnvironmentConfiguration>(cancellationToken);
            // A JSON null body deserialises to null and is treated as a failure.
            if (configuration is null)
                return ConfigurationFetchResult.Failed();

            // Tolerate a missing response ETag: keep it as null rather than
            // throwing on response.Headers.ETag.
            var returnedETag = response.Headers.ETag?.ToString();
            return ConfigurationFetchResult.Changed(configuration, returnedETag);
        }
        catch (Exception)
        {
            // Cancellation triggered by Dispose also lands here and comes back as Failed.
            return ConfigurationFetchResult.Failed();
        }
    }
}
