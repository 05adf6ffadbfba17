/*
 * Keeps flattened configuration in Data and refreshes it. Load fetches once synchronously and then
 * starts a timer that calls PollOnce every PollInterval with the last ETag. Only a Changed result
 * that carries a configuration replaces Data, and a poll then also calls OnReload. Dispose cancels
 * in-flight fetches and stops the timer.
 */
using Microsoft.Extensions.Configuration;

namespace B3.Configuration.Client;

public class B3ConfigurationProvider : ConfigurationProvider, IDisposable
{
    private readonly IConfigurationFetcher _fetcher;
    private readonly B3ConfigurationOptions _options;
    private readonly CancellationTokenSource _pollCancellation = new();
    private Timer? _pollTimer;
    private string? _currentETag;
    private int _polling;

    public B3ConfigurationProvider(IConfigurationFetcher fetcher, B3ConfigurationOptions options)
    {
        _fetcher = fetcher;
        _options = options;
    }

    public override void Load()
    {
        // A null ETag forces a full fetch, and the call blocks on the async fetch because Load is
        // synchronous.
        var result = _fetcher.Fetch(currentETag: null, _pollCancellation.Token).GetAwaiter().GetResult();

        if (result.Status == ConfigurationFetchStatus.Changed && result.Configuration is not null)
        {
            Data = AppEnvironmentConfigurationFlattener.Flatten(result.Configuration, _options.SectionPrefix);
            _currentETag = result.ETag;
        }
        else if (_options.FailOnInitialLoadError && result.Status == ConfigurationFetchStatus.Failed)
        {
            throw new InvalidOperationException(
                $"B3.Configuration: initial load failed for {_options.AppCode}/{_options.EnvironmentName}/{_options.TenantCode}. Set FailOnInitialLoadError=false to start with empty config.");
        }

        // This point is also reached after NotModified, or after Failed with
        // FailOnInitialLoadError false, so later polls can fill the still-empty Data.
        StartPolling();
    }

    private void StartPolling()
    {
        // A zero or negative interval disables polling, and a second Load call does not create a
        // second timer.
        if (_options.PollInterval <= TimeSpan.Zero || _pollTimer is not null)
            return;

        _pollTimer = new Timer(
            _ => PollOnce(),
            state: null,
            dueTime: _options.PollInterval,
            period: _options.PollInterval);
    }

    // Public so unit tests drive the same code path the background timer uses.
    public void PollOnce()
    {
        // The flag is set and its old value read in one step, so a tick that fires while a slow
        // fetch is still running returns at once instead of overlapping it.
        if (Interlocked.Exchange(ref _polling, 1) == 1)
            return;

        try
        {
            var result = _fetcher
                .Fetch(_currentETag, _pollCancellation.Token)
                .GetAwaiter()
                .GetResult();

            if (result.Status != ConfigurationFetchStatus.Changed || result.Configuration is null)
                return;

            Data = AppEnvironmentConfigurationFlattener.Flatten(result.Configuration, _options.SectionPrefix);
            _currentETag = result.ETag;
            OnReload();
        }
        catch (Exception)
        {
            // A poll that throws, or a tick that runs after Dispose, is skipped; an exception must
            // not escape the timer callback.
        }
        finally
        {
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    public void Dispose()
    {
        _pollCancellation.Cancel();
        _pollTimer?.Dispose();
        _pollCancellation.Dispose();
        GC.SuppressFinalize(this);
    }
}
