/*
 * Holds a value that is either given up front or produced once by an asynchronous delegate, with a
 * one-slot semaphore making concurrent callers wait for a single run. A lock-free read of the
 * volatile flag serves callers once the value exists. Reset and dispose clear the value, disposing
 * it first if it is disposable, so the next read runs the delegate again.
 */
namespace Cyriren.SearchEngine.Internals;

internal class AsyncLazy<T> : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Null only for the value constructor, which is what GetValue checks to skip creation.
    /// </summary>
    private readonly Func<CancellationToken, Task<T>>? _getValueDelegate;

    private readonly SemaphoreSlim? _semaphore;

    /// <summary>
    /// Volatile so the unlocked check in GetValue sees a value published under the semaphore by
    /// another caller.
    /// </summary>
    private volatile bool _isValueCreated;
    private T? _value;

    public AsyncLazy(T? value)
    {
        _isValueCreated = true;

        _value = value;
    }

    public AsyncLazy(Func<CancellationToken, Task<T>> getValueDelegate)
    {
        _getValueDelegate = async (cancellationToken) =>
                            {
                                return await getValueDelegate(cancellationToken);
                            };

        _semaphore = new SemaphoreSlim(1);
    }

    public AsyncLazy(Func<Task<T>> getValueDelegate)
    {
        _getValueDelegate = cancellationToken =>
                            {
                                // The token passed to Task.Run only prevents a start that has not
                                // happened yet; the delegate itself receives no token.
                                return cancellationToken == default
                                       ? getValueDelegate() // Если запрос отменить невозможно, не создается задача в отдельном потоке
                                       : Task.Run(getValueDelegate, cancellationToken);
                            };

        _semaphore = new SemaphoreSlim(1);
    }

    public bool IsValueCreated => _isValueCreated;

    public async Task<T?> GetValue(CancellationToken cancellationToken = default)
    {
        // A lazy made from a value has no delegate to run again after Dispose.
        if (_isValueCreated || _getValueDelegate == null)
            return _value;

        // If cancellation fires while waiting, WaitAsync throws before the try block, so no
        // Release is owed.
        await _semaphore!.WaitAsync(cancellationToken);

        try
        {
            // Checked again under the semaphore because another caller may have finished creating
            // the value while this one waited.
            if (_isValueCreated)
                return _value;

            // If the delegate throws, the flag stays false and the exception propagates, so the
            // next call runs the delegate again.
            _value = await _getValueDelegate!(cancellationToken);

            _isValueCreated = true;
            return _value;
        }
        finally
        {
            _semaphore!.Release();
        }
    }

    public void Reset()
    {
        if (_getValueDelegate == null)
            return;

        // Not awaited: Reset returns before the value is cleared, and the clearing waits for any
        // creation in progress.
        _ = ResetAsync();
    }

    private async Task ResetAsync()
    {
        await _semaphore!.WaitAsync();
        try
        {
            DisposeAndResetValue();
        }
        finally
        {
            _semaphore!.Release();
        }
    }

    public void Dispose()
    {
        DisposeAndResetValue();
    }

    private void DisposeAndResetValue()
    {
        // Disposing the value and lowering the flag makes the next GetValue build a fresh value
        // from the delegate.
        if (_value is IDisposable disposable)
            disposable.Dispose();
        _isValueCreated = false;
        _value = default;
    }

    public async ValueTask DisposeAsync()
    {
        // A lazy made from a value has no semaphore to take.
        await (_semaphore?.WaitAsync() ?? Task.CompletedTask);
        try
        {
            DisposeAndResetValue();
        }
        finally
        {
            _semaphore?.Release();
        }
    }
}
