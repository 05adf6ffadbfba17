// A stand-in for the config server, for trying B3.Configuration.Client here. It answers POST /discover
// from a JSON file of configurations (setting ConfigurationsFile, default configurations.json beside this
// file), read again on every request. With the setting Token, only "Authorization: Bearer <Token>" passes.
using System.Security.Cryptography;
using System.Text.Json;
using B3.Configuration.Core;

var app = WebApplication.CreateBuilder(args).Build();
var file = app.Configuration["ConfigurationsFile"] ?? Path.Combine(app.Environment.ContentRootPath, "configurations.json");
var token = app.Configuration["Token"];

app.MapPost("/discover", (EnvironmentDiscoveryRequest request, HttpContext context) =>
{
    if (!string.IsNullOrEmpty(token) && context.Request.Headers.Authorization != $"Bearer {token}")
        return Results.Unauthorized();

    var entries = JsonSerializer.Deserialize<List<ConfigurationEntry>>(File.ReadAllText(file), JsonSerializerOptions.Web)!
        .Where(e => e.AppCode == request.AppCode && e.EnvironmentName == request.EnvironmentName && e.TenantCode == request.TenantCode)
        .ToList();
    var baseEntry = entries.FirstOrDefault(e => e.DeviceCode is null && e.SharedGroup is null);
    if (baseEntry is null)
        return Results.NotFound();

    // Shared groups in the order given, then the device, the most specific, each replacing whole sections.
    var overlays = (request.SharedGroups ?? []).Select(group => entries.FirstOrDefault(e => e.SharedGroup == group))
        .Append(entries.FirstOrDefault(e => e.DeviceCode is not null && e.DeviceCode == request.DeviceCode));
    var sections = new Dictionary<string, JsonElement>(baseEntry.Sections);
    foreach (var overlay in overlays.OfType<ConfigurationEntry>())
        foreach (var (name, value) in overlay.Sections)
            sections[name] = value;

    var answer = JsonSerializer.SerializeToUtf8Bytes(new AppEnvironmentConfiguration
    {
        AppCode = request.AppCode,
        EnvironmentName = request.EnvironmentName,
        TenantCode = request.TenantCode,
        AppVersion = request.AppVersion,
        Sections = sections
    }, JsonSerializerOptions.Web);
    var etag = $"\"{Convert.ToHexString(SHA256.HashData(answer))}\"";
    context.Response.Headers.ETag = etag;
    return context.Request.Headers.IfNoneMatch == etag
        ? Results.StatusCode(StatusCodes.Status304NotModified)
        : Results.Bytes(answer, "application/json");
});

app.Run();

record ConfigurationEntry(
    string AppCode, string EnvironmentName, string TenantCode, string? DeviceCode, string? SharedGroup,
    Dictionary<string, JsonElement> Sections);
