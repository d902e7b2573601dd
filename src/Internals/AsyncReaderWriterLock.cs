namespace Cyriren.SearchEngine.Internals;

/// <summary>
/// Блокиратор с замками чтения и записи. Write имеет преиммущество над Read.
/// </summary>
internal class AsyncReaderWriterLock
{
    #region Public methods

    /// <summary>
    /// Устанавливает блокировку чтения. Эту блокировку могут установить вплоть до 2к1 читателей,
    /// но блокировка чтения будет снята, только когда будут сняты все блокировки чтения.
    /// </summary>
    public async Task EnterReadLock(CancellationToken cancellation = default)
    {
        // Readers pass through the write semaphore only briefly. A writer holding it blocks new
        // readers, which gives writes priority.
        await _writeSemaphore.WaitAsync(cancellation);

        lock (_readersLock)
        {
            _readersCount++;

            // The first reader opens a new completion source, and writers wait on it until the
            // last reader leaves.
            if (_readersCount == 1)
            {
                _readsCompletionSource = new();
                _readsTask = _readsCompletionSource.Task;
            }
        }

        _writeSemaphore.Release();
    }

    /// <summary>
    /// Устанавливает блокировку записи. Эту блокировку может установить только 1 писатель, но для этого необходимо дождаться завершения
    /// всех операций чтения
    /// </summary>
    public async Task EnterWriteLock(CancellationToken cancellation = default)
    {
        // The writer keeps the semaphore until ReleaseWriteLock, so no new reader can enter while
        // it waits for the current readers.
        await _writeSemaphore.WaitAsync(cancellation);

        //Дождаться окончания всех операций чтения
        if (!_readsTask.IsCompleted)
        {
            if (cancellation == default)
                await _readsTask;
            else
                try
                {
                    await Task.Run(async () => await _readsTask, cancellation);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled writer gets no lock, so it gives the semaphore back.
                    _writeSemaphore.Release();
                    throw;
                }
        }
    }

    /// <summary>
    /// Снимает блокировку чтения.
    /// Блокировку чтения необходимо снять соодинаковое количество раз сколько она была установлена,
    /// чтобы дождавшиеся операции записи могли завершиться
    /// </summary>
    public void ReleaseReadLock()
    {
        TaskCompletionSource? completionSource;

        lock (_readersLock)
        {
            _readersCount--;

            // Only the last reader completes the wait. An extra release resets the count to zero
            // and throws.
            if (_readersCount > 0)
                return;

            if (_readersCount < 0)
            {
                _readersCount = 0;
                completionSource = null;
            }
            else
                completionSource = _readsCompletionSource;

            _readsCompletionSource = null;
        }

        if (completionSource == null)
            throw new InvalidOperationException("Количество вызовов ReleaseReadLock() превысило количество EnterReadLock()");

        completionSource.SetResult();
    }

    /// <summary>
    /// Снимает блокировку записи
    /// </summary>
    public void ReleaseWriteLock()
    {
        _writeSemaphore.Release();
    }

    #endregion

    private readonly SemaphoreSlim _writeSemaphore = new(1);
    private readonly object        _readersLock    = new();

    private int _readersCount;

    private TaskCompletionSource? _readsCompletionSource;
    private Task _readsTask = Task.CompletedTask;
}
