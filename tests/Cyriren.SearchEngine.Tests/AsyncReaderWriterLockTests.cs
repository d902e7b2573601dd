/*
 * Tests AsyncReaderWriterLock. A waiting writer enters only after every reader leaves, and readers
 * who arrive after it wait until it releases. A cancelled writer must not block later readers, and
 * releasing more read locks than were taken throws.
 */
using Cyriren.SearchEngine.Internals;

namespace Cyriren.SearchEngine.Tests;

public class AsyncReaderWriterLockTests
{
    [Fact]
    public async Task WriterWaitsForReadersAndKeepsNewReadersOut()
    {
        var rwLock = new AsyncReaderWriterLock();
        await rwLock.EnterReadLock();
        await rwLock.EnterReadLock();

        var writer = rwLock.EnterWriteLock();
        // This reader arrives after the writer, so it must wait even though readers are still
        // inside.
        var lateReader = rwLock.EnterReadLock();
        Assert.False(writer.IsCompleted);

        rwLock.ReleaseReadLock();
        Assert.False(writer.IsCompleted);
        rwLock.ReleaseReadLock();
        await writer;
        Assert.False(lateReader.IsCompleted);

        rwLock.ReleaseWriteLock();
        await lateReader;

        // A writer cancelled while readers are inside must not keep the lock from the next reader.
        using var source = new CancellationTokenSource();
        var cancelledWriter = rwLock.EnterWriteLock(source.Token);
        source.Cancel();
        // Releases the read lock taken by lateReader, the only reader left.
        rwLock.ReleaseReadLock();
        // The cancel may come after the writer already got the lock, so both outcomes are
        // accepted, and a granted lock is released.
        try { await cancelledWriter; rwLock.ReleaseWriteLock(); } catch (OperationCanceledException) { }
        var nextReader = rwLock.EnterReadLock();
        // Racing a one-second delay turns a hang into a failed assertion.
        Assert.Same(nextReader, await Task.WhenAny(nextReader, Task.Delay(1000)));
        rwLock.ReleaseReadLock();
    }

    [Fact]
    public async Task OneReleaseTooManyThrows()
    {
        var rwLock = new AsyncReaderWriterLock();
        await rwLock.EnterReadLock();
        rwLock.ReleaseReadLock();

        Assert.Throws<InvalidOperationException>(rwLock.ReleaseReadLock);
        // Checks that the throwing release still left the lock free for a writer.
        await rwLock.EnterWriteLock();
    }
}
