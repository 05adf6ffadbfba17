// Loads configuration with B3.Configuration.Client, every option taken from the command line
// (e.g. --AppCode Shop --PollInterval 00:00:05), and prints it again each time it reloads.
using B3.Configuration.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

var settings = new ConfigurationBuilder().AddCommandLine(args).Build();
using var configuration = (ConfigurationRoot)new ConfigurationBuilder()
    .AddB3Configuration(o =>
    {
        settings.Bind(o);
        o.BearerTokenProvider = () => Task.FromResult(Environment.GetEnvironmentVariable("B3_TOKEN"));
    })
    .Build();

void Print()
{
    foreach (var (key, value) in configuration.AsEnumerable().OrderBy(pair => pair.Key, StringComparer.Ordinal))
        if (!configuration.GetSection(key).GetChildren().Any())
            Console.WriteLine($"{key} = {value}");
}

Print();
using var reloads = ChangeToken.OnChange(configuration.GetReloadToken, () =>
{
    Console.WriteLine("-- configuration reloaded --");
    Print();
});
Console.ReadLine();
