/*
 * Runs the library once on sample data and prints each result. Two versions of one document are
 * converted to entities and printed, then diffed into a patch. After that, the profile id,
 * AsyncLazy, AsyncReaderWriterLock and the dictionary extensions are each used once. Only the
 * patch step depends on earlier steps, since it needs both converted documents.
 */
using Cyriren.SearchEngine;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Internals;

var id = Guid.NewGuid();
Guid alice = Guid.NewGuid(), bob = Guid.NewGuid(), carol = Guid.NewGuid(), stranger = Guid.NewGuid();

// Both versions share the captured id, so the diff compares two states of one document. "Owner"
// and "OWNER" share ValueId 3, and PatchHelperTests expect tokens like these to merge once names
// are lowercased. Secret's only holder, stranger, is never a document holder.
Document Sample(string title, Guid[] holders, Guid[] tagHolders) => new()
{
    Id = id,
    Holders = holders,
    Tokens =
    [
        new() { TokenName = "Title", ValueId = 1, TextValue = title, StringValue = "T-1", Holders = [alice] },
        new()
        {
            TokenName = "Tags", ValueId = 2, StringValue = "Red Car",
            Terms =
            [
                new() { Value = "Fast Car", SplitRule = TermSplitRule.None },
                new() { Value = "big blue", SplitRule = TermSplitRule.BySpaces },
                new() { Value = "x.y, z", SplitRule = TermSplitRule.ByPunctuation }
            ],
            Holders = tagHolders
        },
        new() { TokenName = "Owner", ValueId = 3, NumberValue = 42, Holders = [bob] },
        new() { TokenName = "OWNER", ValueId = 3, Terms = [new() { Value = "Bob" }], Holders = [alice] },
        new() { TokenName = "Secret", ValueId = 4, StringValue = "hidden", Holders = [stranger] }
    ]
};

// The old version has holders bob and alice, and only alice holds the tags.
var oldDocument = PatchHelper.ConvertApiDocumentToDocumentEntity(Sample("Red car", [bob, alice], [alice]));
// The new version changes the title text, adds carol as a document holder and adds carol to the
// tags.
var newDocument = PatchHelper.ConvertApiDocumentToDocumentEntity(Sample("Blue car", [carol, bob, alice], [carol, alice]));

foreach (var (label, document) in new[] { ("old", oldDocument), ("new", newDocument) })
{
    Console.WriteLine($"{label}: {document}, holders {document.Holders.Length}");
    foreach (var token in document.Tokens)
        Console.WriteLine($"  {token}: holders {token.Holders.Length}, string '{token.String}', text '{token.Text}', " +
                          $"int {token.Int}, terms [{string.Join(", ", token.Terms ?? [])}]");
}

// The new document comes first and the base second. The result is null only when nothing changed
// or there is no base, so the null-forgiving operator holds here.
var patch = PatchHelper.BuildDiffPatch(newDocument, oldDocument)!;
// Carol is the only holder in the new version and not the old, so she is the one added holder.
Console.WriteLine($"patch: added holders {patch.AddedHolders?.Length}, removed holders {patch.RemovedHolders?.Length}");
foreach (var token in patch.Tokens)
    Console.WriteLine($"  {token.Name} {token.ValueId}: added holders {token.AddedHolders?.Length}, " +
                      $"removed holders {token.RemovedHolders?.Length}, text '{token.Text}'");
// A document diffed against itself has no changes, so this prints "null".
Console.WriteLine($"patch of a document against itself: {PatchHelper.BuildDiffPatch(newDocument, newDocument)?.ToString() ?? "null"}");

// The profile id depends on the set of holders, not their order, so this line and the next print
// the same Guid.
Console.WriteLine($"profile of [alice, bob, carol]: {ProfileHelper.GetProfileId([alice, bob, carol])}");
Console.WriteLine($"profile of [carol, alice, bob]: {ProfileHelper.GetProfileId([carol, alice, bob])}");

var runs = 0;
// The delay keeps the first run pending while all three calls below are made, so they share it.
// The expected values are [1, 1, 1], with one run.
var lazy = new AsyncLazy<int>(async () => { await Task.Delay(10); return ++runs; });
var values = await Task.WhenAll(lazy.GetValue(), lazy.GetValue(), lazy.GetValue());
Console.WriteLine($"lazy: three callers got [{string.Join(", ", values)}], delegate runs {runs}");
// Reset drops the cached value, so the next GetValue runs the delegate again and returns 2.
lazy.Reset();
Console.WriteLine($"lazy after Reset: {await lazy.GetValue()}, delegate runs {runs}");

var rwLock = new AsyncReaderWriterLock();
await rwLock.EnterReadLock();
await rwLock.EnterReadLock();
// The writer's task stays incomplete while either read lock is held.
var writer = rwLock.EnterWriteLock();
Console.WriteLine($"lock: two readers inside, writer entered: {writer.IsCompleted}");
rwLock.ReleaseReadLock();
rwLock.ReleaseReadLock();
await writer;
Console.WriteLine($"lock: readers released, writer entered: {writer.IsCompleted}");
rwLock.ReleaseWriteLock();

var counts = new Dictionary<string, int>();
// The first call stores "a".Length, which is 1. The second call finds the key, so its factory is
// skipped and it prints 1 again.
Console.WriteLine($"GetOrAdd: {counts.GetOrAdd("a", key => key.Length)}, again: {counts.GetOrAdd("a", _ => 99)}");
Console.WriteLine($"TryRemove: {counts.TryRemove("a")}, again: {counts.TryRemove("a")}");
