/*
 * Tests AsyncLazy. Concurrent callers share one delegate run, and a throw is not cached. The
 * caller's cancellation token reaches the delegate, and Reset, Dispose and DisposeAsync dispose
 * the cached value, after which the next call computes it again. A lazy built from a ready value
 * ignores Reset and disposes that value on DisposeAsync.
 */
using Cyriren.SearchEngine.Internals;

namespace Cyriren.SearchEngine.Tests;

public class AsyncLazyTests
{
    /// <summary>
    /// Records disposal, so a test can see which values the lazy disposed.
    /// </summary>
    private sealed class Resource : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public void Dispose() => IsDisposed = true;
    }

    [Fact]
    public async Task DelegateRunsOnceForAllWaitingCallers()
    {
        var runs = 0;
        // Holds every delegate run until all five callers have called GetValue, so their calls
        // overlap with one pending run.
        var gate = new TaskCompletionSource();
        var lazy = new AsyncLazy<int>(async () => { await gate.Task; return ++runs; });

        var callers = Enumerable.Range(0, 5).Select(_ => lazy.GetValue()).ToArray();
        gate.SetResult();

        Assert.All(await Task.WhenAll(callers), value => Assert.Equal(1, value));
        Assert.Equal(1, runs);
        Assert.True(lazy.IsValueCreated);
    }

    [Fact]
    public async Task ThrowCachesNothingAndTheNextCallRunsTheDelegateAgain()
    {
        var runs = 0;
        // The first call throws synchronously instead of returning a faulted task. The second call
        // makes runs 2 and returns it.
        var lazy = new AsyncLazy<int>(_ => ++runs == 1 ? throw new InvalidOperationException() : Task.FromResult(runs));

        await Assert.ThrowsAsync<InvalidOperationException>(() => lazy.GetValue());
        Assert.False(lazy.IsValueCreated);
        Assert.Equal(2, await lazy.GetValue());
    }

    [Fact]
    public async Task DelegateWithTokenGetsTheCallersToken()
    {
        using var source = new CancellationTokenSource();
        CancellationToken seen = default;
        var lazy = new AsyncLazy<int>(token => { seen = token; return Task.FromResult(1); });

        await lazy.GetValue(source.Token);

        Assert.Equal(source.Token, seen);
    }

    [Fact]
    public async Task ResetDisposeAndDisposeAsyncDisposeTheValueAndTheDelegateComputesItAgain()
    {
        var made = new List<Resource>();
        // Each run adds a new Resource. Three GetValue calls, each followed by Reset, Dispose or
        // DisposeAsync, give three resources, and each is disposed by the call after it.
        var lazy = new AsyncLazy<Resource>(() => { made.Add(new()); return Task.FromResult(made[^1]); });

        await lazy.GetValue();
        lazy.Reset();
        await lazy.GetValue();
        lazy.Dispose();
        await lazy.GetValue();
        await lazy.DisposeAsync();

        Assert.Equal(3, made.Count);
        Assert.All(made, resource => Assert.True(resource.IsDisposed));
        Assert.False(lazy.IsValueCreated);
    }

    [Fact]
    public async Task ValueMadeLazyReturnsTheValueIgnoresResetAndDisposesIt()
    {
        var resource = new Resource();
        // Built from a ready value, so no delegate exists to rerun.
        var lazy = new AsyncLazy<Resource>(resource);

        lazy.Reset();
        Assert.Same(resource, await lazy.GetValue());
        Assert.False(resource.IsDisposed);

        await lazy.DisposeAsync();
        Assert.True(resource.IsDisposed);
    }
}
