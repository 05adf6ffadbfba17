namespace B3.Configuration.Core;

/// <summary>
/// The identity a client sends to the config server's discover endpoint.
/// </summary>
public class EnvironmentDiscoveryRequest
{
    public string EnvironmentName { get; set; } = string.Empty;
    public string TenantCode { get; set; } = string.Empty;
    public string AppCode { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string? DeviceCode { get; set; }
    public string[]? SharedGroups { get; set; }
}
