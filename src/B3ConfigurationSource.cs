/*
 * Creates the provider for the builder. It uses the supplied fetcher or else an HTTP fetcher whose
 * client comes from options or is built from ConfigurationAPIBaseURL. Before either client is
 * used, its base address must be HTTPS unless AllowInsecureTransport is set.
 */
using Microsoft.Extensions.Configuration;

namespace B3.Configuration.Client;

public class B3ConfigurationSource : IConfigurationSource
{
    private readonly B3ConfigurationOptions _options;
    private readonly IConfigurationFetcher? _fetcher;

    public B3ConfigurationSource(B3ConfigurationOptions options, IConfigurationFetcher? fetcher = null)
    {
        _options = options;
        _fetcher = fetcher;
    }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        var fetcher = _fetcher ?? new HttpConfigurationFetcher(BuildHttpClient(), _options);
        return new B3ConfigurationProvider(fetcher, _options);
    }

    private HttpClient BuildHttpClient()
    {
        if (_options.HttpClient is not null)
        {
            RejectInsecureBaseURL(_options.HttpClient.BaseAddress);
            return _options.HttpClient;
        }

        if (string.IsNullOrWhiteSpace(_options.ConfigurationAPIBaseURL))
            throw new InvalidOperationException("B3ConfigurationOptions.ConfigurationAPIBaseURL is required when no HttpClient is supplied.");

        // A trailing slash is added so the fetcher's relative path extends the base path: a base
        // ending in /api becomes /api/, and discover then resolves to /api/discover instead of
        // replacing the api segment.
        var baseURL = _options.ConfigurationAPIBaseURL.EndsWith('/')
            ? _options.ConfigurationAPIBaseURL
            : _options.ConfigurationAPIBaseURL + "/";

        var baseURI = new Uri(baseURL);
        RejectInsecureBaseURL(baseURI);
        return new HttpClient { BaseAddress = baseURI };
    }

    // The Bearer JWT and vault $secretRef paths must not travel in cleartext.
    private void RejectInsecureBaseURL(Uri? baseURL)
    {
        // A supplied client with no BaseAddress passes this check.
        if (_options.AllowInsecureTransport || baseURL is null)
            return;

        // Any other scheme, such as http, falls through to the exception.
        if (string.Equals(baseURL.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return;

        throw new InvalidOperationException(
            $"B3.Configuration.Client refuses a non-HTTPS config-server URL ('{baseURL.Scheme}://...'): the bearer token and vault $secretRef paths would travel in cleartext. Use an https:// URL, or set B3ConfigurationOptions.AllowInsecureTransport=true for a trusted local/dev loopback.");
    }
}
