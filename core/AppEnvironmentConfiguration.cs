using System.Text.Json;

namespace B3.Configuration.Core;

/// <summary>
/// The configuration the server resolved for one app, environment and tenant.
/// </summary>
public class AppEnvironmentConfiguration
{
    public string AppCode { get; set; } = string.Empty;
    public string EnvironmentName { get; set; } = string.Empty;
    public string TenantCode { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>
    /// Custom sections by name; each value is any JSON value.
    /// </summary>
    public Dictionary<string, JsonElement> Sections { get; set; } = new();
}
