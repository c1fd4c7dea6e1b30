/*
 * Holds the state of one AI chat session: a rolling history of the most recent messages, the
 * current folder, the keys of the selected and visible emails, and start and update times. Every
 * read and write goes through one lock, and messages are copied on the way in and out, so callers
 * never hold the stored instances. Reset, which Dispose also runs, writes a JSON snapshot to a
 * session safe point directory when there is history or an email key, keeps only the twelve newest
 * files there, and starts a new session ID.
 */
using System.IO;
using System.Text.Json;
using MeridianMail.Models;

namespace MeridianMail.Services.AI.Memory;

public sealed class SessionState : IDisposable
{
    private readonly object _sync = new();
    private readonly Queue<AiChatMessage> _messages = new();
    private readonly string _dumpDirectory;
    private readonly int _maxMessages;

    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private string _folder = string.Empty;
    private string _selectedEmailKey = string.Empty;
    private List<string> _visibleEmailKeys = [];
    private DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private DateTimeOffset _lastUpdatedAt = DateTimeOffset.UtcNow;
    private bool _disposed;

    /// <summary>
    /// maxMessages caps the history; with the default of 48, the 49th Append drops the oldest
    /// message.
    /// </summary>
    public SessionState(int maxMessages = 48)
    {
        _maxMessages = maxMessages;
        var appDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _dumpDirectory = Path.Combine(appDir, "MeridianMail", "session-safe-points");
        Directory.CreateDirectory(_dumpDirectory);
        SessionId = CreateSessionId();
    }

    public string SessionId { get; private set; }

    public void UpdateMailboxContext(EmailMessage? selectedEmail, IEnumerable<EmailMessage>? visibleEmails, string folder)
    {
        lock (_sync)
        {
            _folder = folder ?? string.Empty;
            _selectedEmailKey = selectedEmail == null ? string.Empty : BuildEmailKey(selectedEmail);
            // Only the first 18 visible emails are recorded, and a null sequence clears the list.
            _visibleEmailKeys = (visibleEmails?.Take(18).Select(BuildEmailKey).ToList()) ?? [];
            Touch();
        }
    }

    public void Append(AiChatMessage message)
    {
        lock (_sync)
        {
            _messages.Enqueue(new AiChatMessage
            {
                Role = message.Role,
                Content = message.Content,
                Timestamp = message.Timestamp
            });

            // Trims from the oldest end; a cap of zero or below leaves the history empty after
            // every append.
            while (_messages.Count > _maxMessages)
                _messages.Dequeue();

            Touch();
        }
    }

    public SessionSnapshot Snapshot()
    {
        lock (_sync)
        {
            return new SessionSnapshot
            {
                SessionId = SessionId,
                StartedAt = _startedAt,
                LastUpdatedAt = _lastUpdatedAt,
                Folder = _folder,
                SelectedEmailKey = _selectedEmailKey,
                VisibleEmailKeys = [.. _visibleEmailKeys],
                Messages = _messages.Select(message => new AiChatMessage
                {
                    Role = message.Role,
                    Content = message.Content,
                    Timestamp = message.Timestamp
                }).ToList()
            };
        }
    }

    /// <summary>
    /// Snapshot is called while this lock is held, and because Monitor locks are re-entrant its own
    /// lock does not block. A folder alone does not trigger a safe point, and a failed write is
    /// logged by WriteSafePoint without stopping the reset.
    /// </summary>
    public void Reset(bool createSafePoint = true)
    {
        lock (_sync)
        {
            if (createSafePoint && (_messages.Count > 0 || _visibleEmailKeys.Count > 0 || !string.IsNullOrWhiteSpace(_selectedEmailKey)))
                WriteSafePoint(Snapshot());

            _messages.Clear();
            _folder = string.Empty;
            _selectedEmailKey = string.Empty;
            _visibleEmailKeys = [];
            _startedAt = DateTimeOffset.UtcNow;
            _lastUpdatedAt = _startedAt;
            SessionId = CreateSessionId();
        }
    }

    private void WriteSafePoint(SessionSnapshot snapshot)
    {
        try
        {
            var json = JsonSerializer.Serialize(snapshot, _jsonOptions);
            File.WriteAllText(Path.Combine(_dumpDirectory, $"{snapshot.SessionId}.json"), json);
            // Pruning runs after the write so the new file is counted among the twelve kept.
            PruneOldSafePoints();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to write AI session safe point");
        }
    }

    private void PruneOldSafePoints()
    {
        var directory = new DirectoryInfo(_dumpDirectory);
        // Files are ordered by last write time, newest first; all but the first 12 are deleted,
        // and a failed delete is ignored.
        foreach (var file in directory.GetFiles("*.json").OrderByDescending(file => file.LastWriteTimeUtc).Skip(12).ToList())
        {
            try
            {
                file.Delete();
            }
            catch
            {
            }
        }
    }

    private void Touch()
    {
        _lastUpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Example: folder "INBOX", uid 7 and message ID "m1" give "INBOX:7:m1"; a null folder or ID
    /// leaves its part empty.
    /// </summary>
    private static string BuildEmailKey(EmailMessage email) => $"{email.Folder}:{email.Uid}:{email.MessageId}";

    private static string CreateSessionId() => $"session-{Guid.NewGuid():N}";

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Saves the session if it holds anything and leaves a fresh, empty session; the guard
        // above makes later calls do nothing.
        Reset(createSafePoint: true);
    }
}
