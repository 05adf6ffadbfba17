/*
 * Tests B3.Configuration.Client by building real configuration roots whose HttpClient sends every
 * request into FakeServer, which records the request with its body and returns whatever Respond
 * produces. Polling is driven by hand through Poll, so each test controls exactly how many fetches
 * happen. Tests then read the flattened keys back through the configuration and inspect the
 * recorded requests. xUnit creates a new class instance for each test, so _server and its Requests
 * list start empty every time. Swapping Respond between polls lets one test walk through
 * not-modified, changed and failed answers in turn.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using B3.Configuration.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace B3.Configuration.Client.Tests;

public class B3ConfigurationTests
{
    /// <summary>
    /// Holds nested objects, an array, both booleans, a decimal with a trailing zero and a null, so
    /// the flattening test can check each kind of JSON value.
    /// </summary>
    private const string Answer = """
        {"appCode":"Shop","environmentName":"Dev","tenantCode":"Acme","appVersion":"1.0",
         "sections":{"Database":{"ConnectionString":"db","Pool":{"Max":5}},"Items":["a","b"],
                     "Enabled":true,"Tracing":false,"Price":1.50,"Missing":null}}
        """;

    private readonly FakeServer _server = new();

    // Plays the config server: records each request and gives the answer that Respond makes.
    private sealed class FakeServer : HttpMessageHandler
    {
        /// <summary>
        /// The body is read inside SendAsync, so tests can later parse the JSON the client posted.
        /// </summary>
        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();
        public Func<HttpResponseMessage> Respond { get; set; } = () => Json(Answer, "\"v1\"");

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request, await request.Content!.ReadAsStringAsync(cancellationToken)));
            return Respond();
        }
    }

    /// <summary>
    /// Returns the same fixed result on every call and ignores the ETag, for testing the overload
    /// that takes a fetcher instead of building HTTP from options.
    /// </summary>
    private sealed class OwnFetcher(ConfigurationFetchResult result) : IConfigurationFetcher
    {
        public Task<ConfigurationFetchResult> Fetch(string? currentETag, CancellationToken cancellationToken)
            => Task.FromResult(result);
    }

    /// <summary>
    /// The ETag is added without validation, so values such as W/"v2" reach the client exactly as
    /// written.
    /// </summary>
    private static HttpResponseMessage Json(string body, string? etag = null)
    {
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (etag is not null)
            response.Headers.TryAddWithoutValidation("ETag", etag);
        return response;
    }

    private static HttpResponseMessage Status(HttpStatusCode status) => new(status);

    /// <summary>
    /// Fills the identity fields and a client whose base address ends in "api/", then lets
    /// configure override any of them; building the root runs the initial load, so one request is
    /// already recorded when Build returns.
    /// </summary>
    private ConfigurationRoot Build(Action<B3ConfigurationOptions>? configure = null)
        => (ConfigurationRoot)new ConfigurationBuilder().AddB3Configuration(o =>
        {
            o.AppCode = "Shop";
            o.EnvironmentName = "Dev";
            o.TenantCode = "Acme";
            o.AppVersion = "1.0";
            o.HttpClient = new HttpClient(_server) { BaseAddress = new Uri("https://config.test/api/") };
            configure?.Invoke(o);
        }).Build();

    /// <summary>
    /// Single fails the test if zero or several B3ConfigurationProviders were added.
    /// </summary>
    private static void Poll(ConfigurationRoot configuration)
        => configuration.Providers.OfType<B3ConfigurationProvider>().Single().PollOnce();

    [Fact]
    public void LoadAtStartup_PostsDiscoverAndFlattensTheAnswer()
    {
        using var configuration = Build();

        var request = Assert.Single(_server.Requests).Request;
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://config.test/api/discover", request.RequestUri!.ToString());
        Assert.Equal("Shop", configuration["B3Configuration:AppCode"]);
        Assert.Equal("Acme", configuration["B3Configuration:TenantCode"]);
        Assert.Equal("db", configuration["Database:ConnectionString"]);
        Assert.Equal("5", configuration["Database:Pool:Max"]);
        Assert.Equal("b", configuration["Items:1"]);
        // Booleans come back as "True" and "False", while the number keeps its raw text "1.50"
        // instead of being reformatted.
        Assert.Equal("True", configuration["Enabled"]);
        Assert.Equal("False", configuration["Tracing"]);
        Assert.Equal("1.50", configuration["Price"]);
        // TryGet on the provider tells a key stored with a null value apart from an absent key,
        // which the indexer cannot do.
        Assert.True(configuration.Providers.Single().TryGet("Missing", out var missing));
        Assert.Null(missing);
        // Identity fields appear under the prefix, but sections are not copied under it as well.
        Assert.Null(configuration["B3Configuration:Sections:Enabled"]);
    }

    [Fact]
    public void EmptySectionPrefix_GivesBareKeys()
    {
        using var configuration = Build(o => o.SectionPrefix = "");

        Assert.Equal("Shop", configuration["AppCode"]);
        Assert.Equal("db", configuration["Database:ConnectionString"]);
    }

    [Fact]
    public void DeviceAndSharedGroups_GoInTheRequestBody()
    {
        using var configuration = Build(o => { o.DeviceCode = "Till-7"; o.SharedGroups = ["B3", "Vendor"]; });

        var body = JsonDocument.Parse(_server.Requests.Single().Body).RootElement;
        Assert.Equal("Shop", body.GetProperty("appCode").GetString());
        Assert.Equal("Till-7", body.GetProperty("deviceCode").GetString());
        Assert.Equal(["B3", "Vendor"], body.GetProperty("sharedGroups").EnumerateArray().Select(group => group.GetString()));
    }

    [Fact]
    public void BearerToken_IsAskedOnEveryFetchAndSentOnlyWhenNotEmpty()
    {
        // Three tokens cover three fetches: the initial load and two polls. The empty queue proves
        // the provider is asked on each fetch, and both null and "" must leave out the header.
        var tokens = new Queue<string?>(["abc", null, ""]);
        using var configuration = Build(o => o.BearerTokenProvider = () => Task.FromResult(tokens.Dequeue()));
        Poll(configuration);
        Poll(configuration);

        Assert.Empty(tokens);
        Assert.Equal("Bearer abc", _server.Requests[0].Request.Headers.Authorization?.ToString());
        Assert.All(_server.Requests.Skip(1), r => Assert.Null(r.Request.Headers.Authorization));
    }

    [Fact]
    public void Polling_SendsTheETagAndReplacesDataOnlyOnChange()
    {
        using var configuration = Build();
        var reloads = 0;
        using var _ = ChangeToken.OnChange(configuration.GetReloadToken, () => reloads++);

        _server.Respond = () => Status(HttpStatusCode.NotModified);
        Poll(configuration);
        // Requests[0] is the initial load, so [1] is the first poll, which must send back the "v1"
        // ETag.
        Assert.Equal("\"v1\"", _server.Requests[1].Request.Headers.IfNoneMatch.Single().ToString());
        Assert.Equal("db", configuration["Database:ConnectionString"]);
        Assert.Equal(0, reloads);

        // This answer has no Database section, so its old keys disappear: data is replaced, not
        // merged.
        _server.Respond = () => Json("""{"appCode":"Shop","sections":{"Cache":{"Ttl":30}}}""", "W/\"v2\"");
        Poll(configuration);
        Assert.Equal(1, reloads);
        Assert.Equal("30", configuration["Cache:Ttl"]);
        Assert.Null(configuration["Database:ConnectionString"]);

        _server.Respond = () => Status(HttpStatusCode.InternalServerError);
        Poll(configuration);
        // After the 500, the stored ETag is still the one from the last change, and both data and
        // reload count stay as they were.
        Assert.Equal("W/\"v2\"", _server.Requests[3].Request.Headers.IfNoneMatch.Single().ToString());
        Assert.Equal("30", configuration["Cache:Ttl"]);
        Assert.Equal(1, reloads);

        // Respond still answers 500 here, so FailOnInitialLoadError is turned off to let Build
        // return; polling the disposed root must then not throw.
        var disposed = Build(o => o.FailOnInitialLoadError = false);
        disposed.Dispose();
        Poll(disposed);
    }

    [Fact]
    public void InitialLoadFailure_ThrowsOrStartsEmpty()
    {
        _server.Respond = () => Status(HttpStatusCode.ServiceUnavailable);
        var error = Assert.Throws<InvalidOperationException>(() => Build());
        // The message names the app, environment and tenant joined by slashes.
        Assert.Contains("Shop/Dev/Acme", error.Message);

        using var configuration = Build(o => o.FailOnInitialLoadError = false);
        Assert.Empty(configuration.AsEnumerable());
        _server.Respond = () => Json(Answer, "\"v1\"");
        Poll(configuration);
        Assert.Equal("Shop", configuration["B3Configuration:AppCode"]);
    }

    [Fact]
    public void Transport_RequiresAnHttpsURLUnlessInsecureIsAllowed()
    {
        // With no HttpClient and no base URL the client asks for one. An http URL is refused,
        // whether it comes from options or from a supplied HttpClient, unless
        // AllowInsecureTransport is set.
        Assert.Contains("required", Assert.Throws<InvalidOperationException>(() => Build(o => o.HttpClient = null)).Message);
        Assert.Contains("non-HTTPS", Assert.Throws<InvalidOperationException>(
            () => Build(o => { o.HttpClient = null; o.ConfigurationAPIBaseURL = "http://config.test"; })).Message);
        Assert.Throws<InvalidOperationException>(() => Build(o => o.HttpClient!.BaseAddress = new Uri("http://config.test/")));

        using var configuration = Build(o => { o.HttpClient!.BaseAddress = new Uri("http://config.test/"); o.AllowInsecureTransport = true; });
        Assert.Equal("http://config.test/discover", _server.Requests.Single().Request.RequestUri!.ToString());
    }

    [Fact]
    public async Task BuiltHttpClient_AddsATrailingSlashToTheBaseURL()
    {
        // Binding port 0 and stopping at once yields a free port number for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers the single request with 500, so with FailOnInitialLoadError off Build returns,
        // and the task yields the path the client asked for.
        var path = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = 500;
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });

        using var configuration = Build(o =>
        {
            o.HttpClient = null;
            o.ConfigurationAPIBaseURL = $"http://127.0.0.1:{port}/api";
            o.AllowInsecureTransport = true;
            o.FailOnInitialLoadError = false;
        });

        // Against a base of "/api", the relative "discover" would resolve to "/discover";
        // "/api/discover" shows that the client added the slash.
        Assert.Equal("/api/discover", await path);
    }

    [Fact]
    public void OwnFetcher_IsUsedWithoutHttpClientOrHttpsCheck()
    {
        var fetcher = new OwnFetcher(ConfigurationFetchResult.Changed(new AppEnvironmentConfiguration { AppCode = "Shop" }, null));
        // This http URL would fail the HTTPS check, so the passing test shows that a supplied
        // fetcher skips it.
        var options = new B3ConfigurationOptions { ConfigurationAPIBaseURL = "http://config.test" };

        using var configuration = (ConfigurationRoot)new ConfigurationBuilder().AddB3Configuration(options, fetcher).Build();

        Assert.Equal("Shop", configuration["B3Configuration:AppCode"]);
    }

    /// <summary>
    /// Each entry fails a different way: a non-success status, a JSON null body, malformed JSON,
    /// and a transport exception thrown from the handler.
    /// </summary>
    public static TheoryData<Func<HttpResponseMessage>> FailedAnswers => new()
    {
        () => Status(HttpStatusCode.NotFound),
        () => Json("null"),
        () => Json("{not json"),
        () => throw new HttpRequestException("server down"),
    };

    [Theory]
    [MemberData(nameof(FailedAnswers))]
    public async Task HttpFetcher_ReportsFailed(Func<HttpResponseMessage> answer)
    {
        _server.Respond = answer;
        var fetcher = new HttpConfigurationFetcher(new HttpClient(_server) { BaseAddress = new Uri("https://config.test/") }, new B3ConfigurationOptions());

        // Each failure must come back as a Failed status, not as an exception.
        Assert.Equal(ConfigurationFetchStatus.Failed, (await fetcher.Fetch(null, CancellationToken.None)).Status);
    }
}
