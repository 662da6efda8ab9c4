using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// Staging area for files another app shared into this one. Shared files are copied
/// into <c>shared-incoming/&lt;stamp&gt;/</c> and read back from there when imported.
///
/// Batches are written as <c>*.partial</c> and renamed on completion. The rename is
/// the whole definition of "done", and <see cref="Arrived"/> fires once per batch
/// no matter how many files it holds.
/// </summary>
public static class IncomingShares
{
    /// <summary>
    /// How long a <c>.partial</c> batch may sit before it is treated as debris from a
    /// copy that died mid-way rather than one still being written. Generous on
    /// purpose: deleting a live copy would silently lose a document the user shared.
    /// </summary>
    private static readonly TimeSpan PartialMaxAge = TimeSpan.FromHours(1);

    private const string FolderName = "shared-incoming";
    private const string PartialSuffix = ".partial";

    /// <summary>Length of the three-digit order prefix and its separator.</summary>
    private const int OrderPrefixLength = 4;

    /// <summary>
    /// Bumps each time a finished batch lands. The *number* of pending shares is not
    /// enough: a second single share while one is already waiting is still a change.
    /// </summary>
    public static int Version { get; private set; }

    /// <summary>Raised when a batch has landed.</summary>
    public static event Action? Arrived;

    private static string RootDirectory =>
        Path.Combine(FileSystem.AppDataDirectory, FolderName);

    private static bool Supported =>
        DeviceInfo.Platform == DevicePlatform.Android;

    /// <summary>
    /// Whether anything has arrived. Only reported on Android.
    /// </summary>
    public static bool HasPending => Supported && List().Count > 0;

    /// <summary>
    /// Starts an empty batch, first clearing unfinished batches that were abandoned.
    /// </summary>
    public static string BeginBatch()
    {
        DeleteAbandonedPartials();

        // The timestamp leads the name at a fixed width of 17 digits, so an ordinal sort of batch
        // names is also a sort by start time. The GUID keeps two batches begun in the same
        // millisecond apart.
        var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}{PartialSuffix}";
        var directory = Path.Combine(RootDirectory, name);
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// The path a file gets inside a batch. The index keeps the original order because
    /// several files can share a name, and <see cref="List"/> sorts with the same tie
    /// break the batch was written with.
    /// </summary>
    public static string FilePath(string batchDirectory, int index, string fileName)
    {
        // GetFileName drops any directory part of the shared name, so the file cannot land outside
        // the batch. Characters invalid in a file name become '_'.
        var name = string.Concat(Path.GetFileName(fileName)
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

        // A name that is empty or only whitespace after cleaning still needs a usable file name.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "archivo";
        }

        return Path.Combine(batchDirectory, $"{index:D3}_{name}");
    }

    /// <summary>
    /// Publishes a batch by removing the <c>.partial</c> suffix, and announces it once.
    /// An empty batch is discarded: renaming it would leave a pending share that shows
    /// nothing, which is worse than no share at all.
    /// </summary>
    public static void Complete(string batchDirectory)
    {
        // Only files directly in the batch are counted, and those are all FilePath produces.
        if (Directory.GetFiles(batchDirectory).Length == 0)
        {
            Directory.Delete(batchDirectory, true);
            return;
        }

        // Removing the suffix is what makes the batch visible to List. Until the move, readers
        // skip it.
        Directory.Move(batchDirectory, batchDirectory[..^PartialSuffix.Length]);
        // Version is bumped before the event, so handlers already see the new value.
        Version++;
        Arrived?.Invoke();
    }

    /// <summary>
    /// Batches waiting for import, oldest first. A directory that is still a
    /// <c>.partial</c> is being copied right now and is not listed; one without any
    /// files is not offered at all.
    /// </summary>
    public static IReadOnlyList<SharedBatch> List()
    {
        // Off Android, or before any share has arrived, there is nothing to list.
        if (!Supported || !Directory.Exists(RootDirectory))
        {
            return Array.Empty<SharedBatch>();
        }

        // Ordinal order over the timestamped names gives oldest first. Files inside a batch sort
        // by their three-digit index prefix, so "000_a.pdf" comes before "001_a.pdf".
        return Directory.GetDirectories(RootDirectory)
            .Where(d => !d.EndsWith(PartialSuffix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select(d => new SharedBatch(
                d,
                Directory.GetFiles(d)
                    .Order(StringComparer.Ordinal)
                    .ToList()))
            .Where(b => b.Files.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Reads a batch into inputs. The order prefix is stripped so each input carries
    /// the file's original name.
    /// </summary>
    public static async Task<IReadOnlyList<AttachmentInput>> ReadAsync(SharedBatch batch)
    {
        var inputs = new List<AttachmentInput>();

        foreach (var file in batch.Files)
        {
            var name = Path.GetFileName(file);

            // A name no longer than the prefix is kept whole rather than cut down to nothing.
            if (name.Length > OrderPrefixLength)
            {
                name = name[OrderPrefixLength..];
            }

            inputs.Add(new AttachmentInput(name, await File.ReadAllBytesAsync(file)));
        }

        return inputs;
    }

    private static void DeleteAbandonedPartials()
    {
        if (!Directory.Exists(RootDirectory))
        {
            return;
        }

        foreach (var directory in Directory.GetDirectories(RootDirectory, "*" + PartialSuffix))
        {
            // A batch is treated as abandoned once it is at least PartialMaxAge old by creation
            // time. Younger partials may still be getting written, so they are left alone.
            if (DateTime.UtcNow - Directory.GetCreationTimeUtc(directory) >= PartialMaxAge)
            {
                Delete(new SharedBatch(directory, Array.Empty<string>()));
            }
        }
    }

    /// <summary>Removes a batch. A failure to do so is not worth surfacing to the user.</summary>
    public static void Delete(SharedBatch batch)
    {
        try
        {
            if (Directory.Exists(batch.Directory))
            {
                Directory.Delete(batch.Directory, recursive: true);
            }
        }
        catch (IOException)
        {
        }
    }
}
