using B3.Configuration.Core;

namespace B3.Configuration.Client;

public class B3ConfigurationOptions
{
    /// <summary>
    /// Required unless HttpClient is set. A trailing slash is added later, so the relative
    /// "discover" path appends to it instead of replacing its last segment.
    /// </summary>
    public string ConfigurationAPIBaseURL { get; set; } = string.Empty;
    public string EnvironmentName { get; set; } = string.Empty;
    public string TenantCode { get; set; } = string.Empty;
    public string AppCode { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    /// <summary>
    /// Properties other than Sections become keys under this prefix, e.g. B3Configuration:Foo.
    /// </summary>
    public string SectionPrefix { get; set; } = "B3Configuration";
    /// <summary>
    /// Zero or negative disables polling. Otherwise the first poll fires one interval after the
    /// initial load.
    /// </summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// When false, a failed initial load leaves Data empty, startup continues and polling still
    /// begins.
    /// </summary>
    public bool FailOnInitialLoadError { get; set; } = true;

    /// <summary>
    /// Optional device identification. The server uses it to select the most specific
    /// device/customer/group overlays that apply. Leave null for app-level-only config.
    /// </summary>
    public string? DeviceCode { get; set; }

    /// <summary>Optional shared-group codes to overlay (e.g. B3, ThirdPartyVendor).</summary>
    public string[]? SharedGroups { get; set; }

    /// <summary>
    /// Optional callback that supplies a Bearer access token on each config fetch
    /// (e.g. an MSAL/Entra token getter). Return null to send the request anonymously.
    /// </summary>
    public Func<Task<string?>>? BearerTokenProvider { get; set; }

    /// <summary>Optional pre-configured HttpClient. If null, a client will be built from ConfigurationAPIBaseURL.</summary>
    public HttpClient? HttpClient { get; set; }

    // Opt-in escape hatch — by default a non-HTTPS config-server URL is
    // rejected, because the Bearer token and the vault $secretRef paths would travel
    // in cleartext.
    /// <summary>Allow a non-HTTPS ConfigurationAPIBaseURL / HttpClient base address. Dev/loopback only — off by default and unsafe in production.</summary>
    public bool AllowInsecureTransport { get; set; }

    /// <summary>
    /// Only these identity fields go to the server. The URL, token provider and transport settings
    /// stay local.
    /// </summary>
    internal EnvironmentDiscoveryRequest ToDiscoveryRequest() => new()
    {
        EnvironmentName = EnvironmentName,
        TenantCode = TenantCode,
        AppCode = AppCode,
        AppVersion = AppVersion,
        DeviceCode = DeviceCode,
        SharedGroups = SharedGroups
    };
}
