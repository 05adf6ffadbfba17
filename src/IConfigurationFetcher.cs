namespace B3.Configuration.Client;

/// <summary>
/// Load does not catch exceptions from Fetch, so errors should come back as Failed.
/// </summary>
public interface IConfigurationFetcher
{
    Task<ConfigurationFetchResult> Fetch(string? currentETag, CancellationToken cancellationToken);
}
