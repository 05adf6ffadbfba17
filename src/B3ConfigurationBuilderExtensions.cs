/*
 * Adds a B3ConfigurationSource to a configuration builder, using options filled in by a callback
 * or a supplied options object.
 */
using Microsoft.Extensions.Configuration;

namespace B3.Configuration.Client;

public static class B3ConfigurationBuilderExtensions
{
    public static IConfigurationBuilder AddB3Configuration(
        this IConfigurationBuilder builder,
        Action<B3ConfigurationOptions> configure)
    {
        var options = new B3ConfigurationOptions();
        configure(options);
        return builder.Add(new B3ConfigurationSource(options));
    }

    /// <summary>
    /// Passing a fetcher means no HTTP client is built, so the base URL and HTTPS checks in
    /// B3ConfigurationSource do not run.
    /// </summary>
    public static IConfigurationBuilder AddB3Configuration(
        this IConfigurationBuilder builder,
        B3ConfigurationOptions options,
        IConfigurationFetcher? fetcher = null)
    {
        return builder.Add(new B3ConfigurationSource(options, fetcher));
    }
}
