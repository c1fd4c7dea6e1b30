/*
 * Turns mailbox snapshots into embedded vector-store documents in the background. EnqueueSnapshot
 * converts up to 50 messages into payloads, each with a searchable text block and a SHA-256
 * fingerprint, and offers them as one batch to a bounded channel. Two ConsumeAsync loops drain
 * that channel, embed each payload through ITextEmbeddingService and upsert it into
 * IVectorMemoryStore. While a batch is in flight it is mirrored as a JSON file that is deleted
 * only on success, so leftover files are re-queued by RecoverPendingSafePointsAsync at the next
 * construction. Dispose stops the consumers and writes still-queued batches to disk.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading.Channels;
using MeridianMail.Models;

namespace MeridianMail.Services.AI.Memory;

public sealed partial class EmailIngestionWorker : IDisposable
{
    /// <summary>
    /// Bounded to 32 batches. A write to a full queue fails, and EnqueueSnapshot then persists the
    /// batch to a safe point file instead.
    /// </summary>
    private readonly Channel<EmailIngestionBatch> _queue;
    private readonly ITextEmbeddingService _embeddingService;
    private readonly IVectorMemoryStore _vectorStore;
    /// <summary>
    /// Batch files are named by BatchId in this directory, and the same path is used for the
    /// pre-processing write, the overflow write, deletion and Dispose's drain, so a batch maps to
    /// one file that later writes overwrite.
    /// </summary>
    private readonly string _safePointDirectory;
    /// <summary>
    /// Held so Dispose can wait for both consumers before draining the channel.
    /// </summary>
    private readonly Task[] _workers;
    /// <summary>
    /// One token cancels both the consumers and the startup recovery.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>
    /// Set by Dispose; from then on EnqueueSnapshot throws ObjectDisposedException.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Shared by the async writer, the recovery reader and Dispose's synchronous writer, so files
    /// from any path are read back with the same web-style (camelCase) settings.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public EmailIngestionWorker(ITextEmbeddingService embeddingService, IVectorMemoryStore vectorStore)
    {
        _embeddingService = embeddingService;
        _vectorStore = vectorStore;

        // The directory is created before the workers and recovery start, since both write to or
        // enumerate it.
        var appDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _safePointDirectory = Path.Combine(appDir, "MeridianMail", "memory-safe-point");
        Directory.CreateDirectory(_safePointDirectory);

        // With Wait, TryWrite returns false on a full queue instead of evicting a queued batch that
        // has no safe point file yet.
        _queue = Channel.CreateBounded<EmailIngestionBatch>(new BoundedChannelOptions(32)
        {
            SingleReader = false,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });

        // Two consumers share the channel, so batches can be processed concurrently and in no
        // fixed order relative to each other.
        _workers =
        [
            Task.Run(() => ConsumeAsync(_shutdown.Token)),
            Task.Run(() => ConsumeAsync(_shutdown.Token))
        ];

        // Recovery is not awaited, so construction returns at once while recovered batches flow
        // into the channel.
        _ = RecoverPendingSafePointsAsync(_shutdown.Token);
    }

    public void EnqueueSnapshot(IEnumerable<EmailMessage> emails, string folder, string trigger)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (emails == null)
            return;

        // Only the first 50 messages become payloads; null results from ToPayload are filtered out
        // before the cast to the non-nullable type.
        var payloads = emails
            .Take(50)
            .Select(email => ToPayload(email, folder, trigger))
            .Where(payload => payload != null)
            .Cast<EmailMemoryPayload>()
            .ToList();

        if (payloads.Count == 0)
            return;

        // BatchId and CreatedAt are not set here; BatchId later names the batch's safe point file
        // and CreatedAt becomes each document's IngestedAt.
        var batch = new EmailIngestionBatch
        {
            Trigger = trigger,
            Folder = folder,
            Emails = payloads
        };

        if (!_queue.Writer.TryWrite(batch))
        {
            Serilog.Log.Warning("Email ingestion queue is full; persisting batch {BatchId} to safe point", batch.BatchId);
            // The write is started without awaiting; the file is re-queued only by recovery at a
            // later construction, not in this run.
            _ = PersistSafePointAsync(batch, CancellationToken.None);
        }
    }

    /// <summary>
    /// Each consumer waits until the channel has data, then drains it with TryRead before waiting
    /// again; the outer loop ends once the writer is completed and the channel is empty. Cancelling
    /// while waiting makes WaitToReadAsync throw outside the try, ending the task as cancelled, and
    /// Dispose's WaitAll absorbs that.
    /// </summary>
    private async Task ConsumeAsync(CancellationToken ct)
    {
        while (await _queue.Reader.WaitToReadAsync(ct))
        {
            while (_queue.Reader.TryRead(out var batch))
            {
                var safePointPath = GetSafePointPath(batch.BatchId);
                try
                {
                    // The safe point is written before processing, so a crash mid-batch leaves a
                    // file that startup recovery re-queues. It is written whole even during
                    // shutdown, since a cancelled write would leave a truncated file.
                    await PersistSafePointAsync(batch, CancellationToken.None);
                    await ProcessBatchAsync(batch, ct);
                    // Reached only after every payload is upserted; any failure skips it, so the
                    // file stays and recovery re-queues the batch at the next start.
                    TryDeleteSafePoint(safePointPath);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation during processing ends this consumer without logging, leaving
                    // the batch's file for recovery.
                    return;
                }
                catch (Exception ex)
                {
                    // Other failures are logged and the loop moves on, so one bad batch does not
                    // stop the consumer.
                    Serilog.Log.Error(ex, "Email ingestion batch {BatchId} failed. Safe point retained at {Path}", batch.BatchId, safePointPath);
                }
            }
        }
    }

    /// <summary>
    /// Payloads are embedded and upserted one at a time in order; a failure partway leaves the
    /// earlier ones already stored, and since the safe point keeps the whole batch, a replay
    /// repeats them too.
    /// </summary>
    private async Task ProcessBatchAsync(EmailIngestionBatch batch, CancellationToken ct)
    {
        foreach (var payload in batch.Emails)
        {
            // Checked per payload so shutdown can stop a long batch between emails.
            ct.ThrowIfCancellationRequested();
            var embedding = await _embeddingService.CreateEmbeddingAsync(payload.PayloadText, ct);

            // UpdatedAt is the processing time, while IngestedAt carries the batch's CreatedAt
            // rather than the current time.
            var document = new EmailMemoryVectorDocument
            {
                Payload = payload,
                Embedding = embedding,
                UpdatedAt = DateTimeOffset.UtcNow,
                IngestedAt = batch.CreatedAt
            };

            await _vectorStore.UpsertAsync(document, ct);
        }

        Serilog.Log.Information("Email ingestion batch {BatchId} processed with {Count} email(s)", batch.BatchId, batch.Emails.Count);
    }

    /// <summary>
    /// Offers every top-level *.json batch to the channel without deleting the files; the consumer
    /// that takes a batch rewrites and later deletes the same file by BatchId.
    /// </summary>
    private async Task RecoverPendingSafePointsAsync(CancellationToken ct)
    {
        try
        {
            // Files are read one at a time; an unreadable or malformed file is skipped, so the
            // rest are still recovered.
            foreach (var file in Directory.EnumerateFiles(_safePointDirectory, "*.json", SearchOption.TopDirectoryOnly))
            {
                ct.ThrowIfCancellationRequested();
                EmailIngestionBatch? batch;
                try
                {
                    await using var stream = File.OpenRead(file);
                    batch = await JsonSerializer.DeserializeAsync<EmailIngestionBatch>(stream, _jsonOptions, ct);
                }
                catch (Exception ex) when (ex is JsonException or IOException)
                {
                    Serilog.Log.Warning(ex, "Skipping unreadable email ingestion safe point {Path}", file);
                    continue;
                }

                // A file holding JSON null deserializes to null and is skipped without logging.
                if (batch != null)
                {
                    // TryWrite fails on a full queue; the batch's file then stays on disk for the
                    // next start.
                    _queue.Writer.TryWrite(batch);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A failure outside the per-file read, such as enumeration failing, stops recovery of
            // the remaining files and is only logged.
            Serilog.Log.Warning(ex, "Failed to recover email ingestion safe points");
        }
    }

    /// <summary>
    /// FileMode.Create truncates an existing file, so rewriting a batch already on disk replaces
    /// it; FileShare.None keeps other opens out during the write.
    /// </summary>
    private async Task PersistSafePointAsync(EmailIngestionBatch batch, CancellationToken ct)
    {
        var path = GetSafePointPath(batch.BatchId);
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 16 * 1024, useAsync: true);
        await JsonSerializer.SerializeAsync(stream, batch, _jsonOptions, ct);
    }

    /// <summary>
    /// Example: BatchId "b1" maps to b1.json inside the safe point directory.
    /// </summary>
    private string GetSafePointPath(string batchId) => Path.Combine(_safePointDirectory, $"{batchId}.json");

    /// <summary>
    /// Delete errors are ignored; a file left behind is re-queued at the next start and its batch
    /// is processed again.
    /// </summary>
    private static void TryDeleteSafePoint(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The folder falls back from the message's own folder to the caller's folder, then to "INBOX",
    /// and that resolved folder feeds the document ID, the payload and its text.
    /// </summary>
    private static EmailMemoryPayload? ToPayload(EmailMessage email, string fallbackFolder, string trigger)
    {
        var folder = string.IsNullOrWhiteSpace(email.Folder) ? fallbackFolder : email.Folder;
        if (string.IsNullOrWhiteSpace(folder))
            folder = "INBOX";

        var bodyText = SelectBodyText(email);
        var toAddresses = ParseAddresses(email.ToAddresses);
        var ccAddresses = ParseAddresses(email.CcAddresses);
        var bccAddresses = ParseAddresses(email.BccAddresses);
        var attachments = email.Attachments
            .Select(att => new EmailAttachmentSchema
            {
                FileName = att.FileName,
                ContentType = att.ContentType,
                Size = att.Size
            })
            .ToList();

        var payloadText = BuildPayloadText(email, folder, bodyText, toAddresses, ccAddresses, bccAddresses, attachments);
        if (string.IsNullOrWhiteSpace(payloadText))
            return null;

        // ThreadId falls back to InReplyTo, then to an empty string. Fingerprint hashes exactly
        // PayloadText, so changing any field written into that text changes it.
        return new EmailMemoryPayload
        {
            DocumentId = BuildDocumentId(folder, email.Uid, email.MessageId),
            Uid = email.Uid,
            Folder = folder,
            MessageId = email.MessageId,
            ThreadId = email.ThreadId ?? email.InReplyTo ?? string.Empty,
            Subject = email.Subject,
            Snippet = email.Snippet,
            FromName = email.FromName,
            FromAddress = email.FromAddress,
            ToAddresses = toAddresses,
            CcAddresses = ccAddresses,
            BccAddresses = bccAddresses,
            Date = email.Date,
            BodyText = bodyText,
            HasAttachments = email.HasAttachments,
            Attachments = attachments,
            ImplicitContext = BuildImplicitContext(email, attachments),
            PayloadText = payloadText,
            Fingerprint = ComputeFingerprint(payloadText),
            Source = trigger
        };
    }

    /// <summary>
    /// Example: folder "INBOX", uid 42 and message ID "m1" give "INBOX:42:m1"; a blank message ID
    /// gives "INBOX:42".
    /// </summary>
    private static string BuildDocumentId(string folder, uint uid, string? messageId)
    {
        if (!string.IsNullOrWhiteSpace(messageId))
            return $"{folder}:{uid}:{messageId}";
        return $"{folder}:{uid}";
    }

    /// <summary>
    /// Splits on commas or semicolons, drops blank entries and removes case-insensitive duplicates,
    /// keeping the first spelling: "a; A, ,b" gives ["a", "b"].
    /// </summary>
    private static List<string> ParseAddresses(string value)
    {
        return value
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(address => address.Trim())
            .Where(address => address.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Prefers the plain-text body, falls back to the snippet when there is no HTML, and otherwise
    /// strips the HTML: "&lt;p&gt;A &amp;amp; B&lt;/p&gt;" becomes " A &amp;amp; B ", then " A
    /// &amp; B ", then "A &amp; B".
    /// </summary>
    internal static string SelectBodyText(EmailMessage email)
    {
        if (!string.IsNullOrWhiteSpace(email.BodyText))
            return email.BodyText;

        if (string.IsNullOrWhiteSpace(email.BodyHtml))
            return email.Snippet;

        // Tags become spaces before entity decoding so decoded text such as "&lt;b&gt;" is not
        // stripped as a tag.
        return System.Net.WebUtility.HtmlDecode(HtmlRegex().Replace(email.BodyHtml, " ")).Trim();
    }

    private static string BuildPayloadText(
        EmailMessage email,
        string folder,
        string bodyText,
        IReadOnlyList<string> toAddresses,
        IReadOnlyList<string> ccAddresses,
        IReadOnlyList<string> bccAddresses,
        IReadOnlyList<EmailAttachmentSchema> attachments)
    {
        // The attachments line appears only when there is at least one attachment, while the other
        // labeled lines are written even when empty, such as "cc: ".
        var attachmentsText = attachments.Count == 0
            ? string.Empty
            : string.Join(", ", attachments.Select(att => att.FileName));

        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"folder: {folder}");
        builder.AppendLine($"from: {email.FromName} {email.FromAddress}");
        builder.AppendLine($"to: {string.Join(", ", toAddresses)}");
        builder.AppendLine($"cc: {string.Join(", ", ccAddresses)}");
        builder.AppendLine($"bcc: {string.Join(", ", bccAddresses)}");
        builder.AppendLine($"subject: {email.Subject}");
        builder.AppendLine($"snippet: {email.Snippet}");
        if (!string.IsNullOrWhiteSpace(attachmentsText))
            builder.AppendLine($"attachments: {attachmentsText}");
        // The body goes after all labeled lines, and the final Trim removes the trailing newline.
        builder.AppendLine(bodyText);

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Example: an unread, starred message in category "work" with two attachments, a ThreadId and
    /// "ASAP" in its subject gives "unread, starred, work, 2 attachment(s), threaded,
    /// urgency-signals". Only ThreadId sets "threaded"; the InReplyTo fallback is not consulted
    /// here.
    /// </summary>
    private static string BuildImplicitContext(EmailMessage email, IReadOnlyList<EmailAttachmentSchema> attachments)
    {
        var flags = new List<string>
        {
            email.IsRead ? "read" : "unread",
            email.IsStarred ? "starred" : "not-starred",
            email.Category
        };

        if (attachments.Count > 0)
            flags.Add($"{attachments.Count} attachment(s)");

        if (!string.IsNullOrWhiteSpace(email.ThreadId))
            flags.Add("threaded");

        // Case-insensitive with word boundaries, so "Urgent:" matches but "urgently" does not.
        if (UrgentRegex().IsMatch(email.Subject + " " + email.Snippet))
            flags.Add("urgency-signals");

        return string.Join(", ", flags);
    }

    /// <summary>
    /// Produces 64 uppercase hex characters, and identical payload text always gives the same
    /// fingerprint.
    /// </summary>
    private static string ComputeFingerprint(string text)
    {
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(bytes);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // Cancelling first stops the consumers; batches they have taken keep their safe point
        // files, and batches still queued are persisted below.
        _shutdown.Cancel();
        // After completion, any later TryWrite (for example from recovery) fails, and consumers
        // still waiting see the end of the channel.
        _queue.Writer.TryComplete();

        try
        {
            // Waits at most five seconds and then continues on timeout; a cancelled or faulted
            // worker makes WaitAll throw, which is logged at debug level.
            Task.WaitAll(_workers, TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Email ingestion worker shutdown completed with pending work");
        }

        // Written synchronously, so Dispose on the UI thread cannot wait on its own continuations.
        while (_queue.Reader.TryRead(out var batch))
            File.WriteAllText(GetSafePointPath(batch.BatchId), JsonSerializer.Serialize(batch, _jsonOptions));

        _shutdown.Dispose();
    }

    /// <summary>
    /// Matches any run from "&lt;" to the next "&gt;"; SelectBodyText replaces each match with a
    /// space.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex HtmlRegex();

    [GeneratedRegex(@"\b(urgent|asap|immediately|priority|deadline|action required)\b", RegexOptions.IgnoreCase)]
    private static partial Regex UrgentRegex();
}
