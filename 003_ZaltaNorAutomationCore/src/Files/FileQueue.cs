/*
 * Sorts pending files by the chosen order, then tags each one Process or Review by comparing its
 * last write time against a cutoff. Arrange is the only entry point and reads no clock itself, so
 * callers supply nowUtc. The record structs carry each file's name, timestamp and resulting
 * disposition.
 */
namespace ZaltaNor.Automation.Core.Files;

/// <summary>
/// Arranges candidate files into processing order and flags the ones too old
/// to print. Deterministic and pure, so a folder with the same contents
/// always yields the same queue — important for repeatable soak tests.
/// </summary>
public static class FileQueue
{
    /// <summary>
    /// Orders <paramref name="files"/> and marks stale ones as
    /// <see cref="FileDisposition.Review"/>. A file is stale when it is older
    /// than <paramref name="staleAfterHours"/>; a window of zero or less
    /// disables the check entirely.
    /// </summary>
    public static IReadOnlyList<QueuedFile> Arrange(
        IEnumerable<PendingFile> files,
        Profiles.FileOrder order,
        int staleAfterHours,
        DateTimeOffset nowUtc)
    {
        // A null sequence throws, while an empty one yields an empty list.
        ArgumentNullException.ThrowIfNull(files);

        // An order value outside the two named cases keeps the input order unchanged.
        var sorted = order switch
        {
            // Ties break on name, so two files with the same timestamp still
            // land in a stable order and the queue never reshuffles.
            Profiles.FileOrder.OldestFirst => files
                .OrderBy(f => f.LastWriteUtc)
                .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase),

            Profiles.FileOrder.ByName => files
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase),

            _ => files,
        };

        var queue = new List<QueuedFile>();
        foreach (var file in sorted)
        {
            // The comparison is strict, so with 24 hours and now at 10:00, a file written at 09:59
            // the previous day goes to Review, while one written exactly at 10:00 that day still
            // prints.
            bool stale = staleAfterHours > 0 &&
                         file.LastWriteUtc < nowUtc.AddHours(-staleAfterHours);

            // Every input file appears exactly once, because staleness only changes the
            // disposition and never drops a file.
            queue.Add(new QueuedFile(file, stale ? FileDisposition.Review : FileDisposition.Process));
        }

        return queue;
    }
}

/// <param name="Name">Bare file name, without the folder.</param>
/// <param name="LastWriteUtc">When the file was last written, in UTC.</param>
public readonly record struct PendingFile(string Name, DateTimeOffset LastWriteUtc);

/// <summary>What to do with a file once the queue is arranged.</summary>
public readonly record struct QueuedFile(PendingFile File, FileDisposition Disposition);

/// <summary>Whether a file prints or is set aside to review.</summary>
public enum FileDisposition
{
    /// <summary>Print it.</summary>
    Process,

    /// <summary>Too old to print automatically — the operator decides.</summary>
    Review,
}
