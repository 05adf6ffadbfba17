/*
 * Carries the outcome of one fetch. Changed holds the configuration and its ETag, NotModified
 * means the server reported no change, and Failed covers everything else; the last two carry no
 * configuration or ETag.
 */
using B3.Configuration.Core;

namespace B3.Configuration.Client;

public enum ConfigurationFetchStatus
{
    Changed,
    NotModified,
    Failed
}

public class ConfigurationFetchResult
{
    public ConfigurationFetchStatus Status { get; init; }
    public AppEnvironmentConfiguration? Configuration { get; init; }
    public string? ETag { get; init; }

    /// <summary>
    /// The ETag may be null when the response had none.
    /// </summary>
    public static ConfigurationFetchResult Changed(AppEnvironmentConfiguration configuration, string? etag)
        => new() { Status = ConfigurationFetchStatus.Changed, Configuration = configuration, ETag = etag };

    public static ConfigurationFetchResult NotModified()
        => new() { Status = ConfigurationFetchStatus.NotModified };

    public static ConfigurationFetchResult Failed()
        => new() { Status = ConfigurationFetchStatus.Failed };
}
