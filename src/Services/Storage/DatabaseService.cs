/*
 * Keeps a local SQLite cache of mail messages, their attachment and inline parts, contacts,
 * snoozes and scheduled sends, plus an FTS5 index for text search. The constructor opens the
 * database file, recreating it if it is corrupt. Initialize must then run before other calls: it
 * creates the tables, adds columns and rebuilds the search index. Every method shares the one
 * connection in _db, and ClearMailboxCache swaps it for a fresh one after deleting the files.
 * Writes to emails refresh the matching emails_fts row by rowid. Full-content updates also write
 * part files into a per-message cache folder and learn sender profiles from the body.
 * _ftsAvailable drops to false when the index cannot be built or a match query throws, and search
 * then uses LIKE instead.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using MeridianMail.Models;
using Microsoft.Data.Sqlite;
using Serilog;

namespace MeridianMail.Services.Storage;

/// <summary>
/// SQLite database service for local email caching, contacts, and FTS full-text search.
/// </summary>
public sealed partial class DatabaseService : IDatabaseService, IDisposable
{
    /// <summary>
    /// The one connection used by every method; ClearMailboxCache replaces it, so it cannot be
    /// readonly.
    /// </summary>
    private SqliteConnection _db;
    /// <summary>
    /// Makes a second Dispose call a no-op; ClearMailboxCache resets it when it opens a replacement
    /// connection.
    /// </summary>
    private bool _disposed;
    private readonly string _dbPath;
    private readonly string _attachmentCacheRoot;
    /// <summary>
    /// Set false when EnsureFtsTable fails or an FTS query throws; RebuildFtsForEmail then skips
    /// index updates and SearchEmails goes straight to LIKE. Only a successful EnsureFtsTable sets
    /// it back to true.
    /// </summary>
    private bool _ftsAvailable = true;

    public DatabaseService()
    {
        // The database and the attachment cache live in two separate folders under local
        // application data; both are created up front (CreateDirectory does nothing if they exist)
        // so later opens and file writes find their folder.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dbDir = Path.Combine(appData, "MeridianMail");
        Directory.CreateDirectory(dbDir);
        _dbPath = Path.Combine(dbDir, "meridian.db");
        _attachmentCacheRoot = Path.Combine(appData, "MeridianDesktop", "Attachments");
        Directory.CreateDirectory(_attachmentCacheRoot);

        // The connection is open after this, but the file may have no tables until Initialize
        // runs.
        _db = OpenDatabase(_dbPath);
    }

    /// <summary>
    /// Opens a SQLite connection. If the database file is corrupt, deletes and recreates it.
    /// </summary>
    private static SqliteConnection OpenDatabase(string dbPath)
    {
        var connStr = $"Data Source={dbPath}";
        var conn = new SqliteConnection(connStr);
        try
        {
            // Open creates the file if it is missing; a file that is not a SQLite database can
            // fail here or at the check below with SQLITE_NOTADB, which the catch handles.
            conn.Open();
            // Quick integrity check on the main table
            using var checkCmd = conn.CreateCommand();
            checkCmd.CommandText = "PRAGMA quick_check;";
            var result = checkCmd.ExecuteScalar()?.ToString();
            // quick_check returns the single row "ok" when healthy. Any other text is turned into
            // SQLITE_CORRUPT so the corrupt-file branch below handles it the same way as a real
            // one.
            if (result != "ok")
                throw new SqliteException("Database integrity check failed", SQLitePCL.raw.SQLITE_CORRUPT);

            // Database is healthy — optimize for performance
            using var pragmaCmd = conn.CreateCommand();
            // WAL mode is stored in the file and makes SQLite keep "-wal" and "-shm" side files
            // next to it, which is why every delete path here removes those two names as well.
            pragmaCmd.CommandText = "PRAGMA journal_mode=WAL;";
            pragmaCmd.ExecuteNonQuery();
            return conn;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CORRUPT
                                        || ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_NOTADB)
        {
            // Only corruption and not-a-database errors reach this branch; any other
            // SqliteException, such as a locked or unreadable file, propagates out of the
            // constructor.
            Log.Warning("Database corrupted — deleting and recreating: {Error}", ex.Message);
            // Without clearing the pool, Dispose would keep the corrupt file open in the pool and
            // the fresh connection below would reuse it.
            SqliteConnection.ClearPool(conn);
            conn.Dispose();
            // Delete failures are swallowed, so if a file is still held open the fresh connection
            // below opens whatever remains on disk.
            try { File.Delete(dbPath); } catch { }
            try { File.Delete(dbPath + "-wal"); } catch { }
            try { File.Delete(dbPath + "-shm"); } catch { }

            // The replacement file gets no integrity check and starts with no tables; Initialize
            // creates them.
            var fresh = new SqliteConnection(connStr);
            fresh.Open();
            using var pragmaCmd = fresh.CreateCommand();
            pragmaCmd.CommandText = "PRAGMA journal_mode=WAL;";
            pragmaCmd.ExecuteNonQuery();
            return fresh;
        }
    }

    /// <summary>
    /// Can run on every start: IF NOT EXISTS and EnsureColumn leave existing rows alone, while the
    /// FTS index is dropped and rebuilt from emails each time.
    /// </summary>
    public void Initialize()
    {
        using var cmd = _db.CreateCommand();
        // Microsoft.Data.Sqlite runs every statement in this text in order. Emails are keyed by
        // (uid, folder) because a UID identifies a message only within its folder; email_parts
        // adds kind and ordinal so attachments and inline parts each number from 0 under the same
        // message.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS emails (
                uid INTEGER NOT NULL,
                folder TEXT NOT NULL,
                message_id TEXT,
                subject TEXT,
                from_name TEXT,
                from_address TEXT,
                to_addresses TEXT,
                cc_addresses TEXT,
                bcc_addresses TEXT,
                date TEXT,
                body_html TEXT,
                body_text TEXT,
                snippet TEXT,
                is_read INTEGER DEFAULT 0,
                is_starred INTEGER DEFAULT 0,
                has_attachments INTEGER DEFAULT 0,
                category TEXT DEFAULT 'primary',
                in_reply_to TEXT,
                ref_ids TEXT,
                thread_id TEXT,
                full_cached_at TEXT,
                PRIMARY KEY (uid, folder)
            );

            CREATE INDEX IF NOT EXISTS idx_emails_folder ON emails(folder);
            CREATE INDEX IF NOT EXISTS idx_emails_date ON emails(date);
            CREATE INDEX IF NOT EXISTS idx_emails_message_id ON emails(message_id);

            CREATE TABLE IF NOT EXISTS email_parts (
                uid INTEGER NOT NULL,
                folder TEXT NOT NULL,
                kind TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                file_name TEXT,
                content_type TEXT,
                size INTEGER DEFAULT 0,
                content_id TEXT,
                local_path TEXT,
                PRIMARY KEY (uid, folder, kind, ordinal)
            );

            CREATE INDEX IF NOT EXISTS idx_email_parts_message ON email_parts(uid, folder);

            CREATE TABLE IF NOT EXISTS contacts (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT,
                email TEXT UNIQUE NOT NULL,
                job_title TEXT,
                company TEXT,
                signature TEXT,
                frequency INTEGER DEFAULT 1,
                last_contacted TEXT
            );

            CREATE TABLE IF NOT EXISTS snoozes (
                email_uid INTEGER NOT NULL,
                folder TEXT NOT NULL,
                wake_up_time TEXT NOT NULL,
                PRIMARY KEY (email_uid, folder)
            );

            CREATE TABLE IF NOT EXISTS send_later (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                to_addr TEXT NOT NULL,
                cc_addr TEXT,
                bcc_addr TEXT,
                subject TEXT,
                body TEXT,
                scheduled_time TEXT NOT NULL,
                attachment_paths TEXT
            );
            """;
        cmd.ExecuteNonQuery();

        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so a table that lacks any
        // of these columns gets it added here one column at a time.
        EnsureColumn("emails", "bcc_addresses", "TEXT");
        EnsureColumn("emails", "full_cached_at", "TEXT");
        EnsureColumn("contacts", "job_title", "TEXT");
        EnsureColumn("contacts", "company", "TEXT");
        EnsureColumn("contacts", "signature", "TEXT");

        // Runs after the tables and columns exist because it copies its rows from emails.
        EnsureFtsTable();

        Log.Information("Database initialized at {Path}", _db.DataSource);
    }

    /// <summary>
    /// Wipes the whole local store: the database file with its WAL side files and every cached part
    /// file, then opens and initializes an empty database. Contacts, snoozes and send-later rows
    /// live in the same file, so they are removed too.
    /// </summary>
    public void ClearMailboxCache()
    {
        try
        {
            // The connection is closed first because open handles on Windows would stop the
            // database files from being deleted below. Clearing its pool first makes Dispose close
            // the file instead of keeping it open in the pool, where the new connection would
            // find the old data again.
            SqliteConnection.ClearPool(_db);
            _db.Dispose();
        }
        catch
        {
            // If SQLite refuses to close, the files are still removed below.
        }

        // DeleteFileIfExists swallows errors, so a file that stays locked is left in place without
        // an exception.
        DeleteFileIfExists(_dbPath);
        DeleteFileIfExists(_dbPath + "-wal");
        DeleteFileIfExists(_dbPath + "-shm");
        // Empties the attachment cache but keeps its root folder, so StoreMessagePart can create
        // message folders under it again.
        DeleteDirectoryContents(_attachmentCacheRoot);

        // The new connection has not been disposed, so Dispose must act on it again.
        _disposed = false;
        _db = OpenDatabase(_dbPath);
        // Without this the new empty file would have no tables and every query would fail.
        Initialize();
    }

    private void EnsureColumn(string table, string column, string definition)
    {
        try
        {
            using var pragma = _db.CreateCommand();
            pragma.CommandText = $"PRAGMA table_info({table});";
            using var reader = pragma.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader["name"]?.ToString(), column, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            using var add = _db.CreateCommand();
            add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
            add.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to ensure column {Table}.{Column}", table, column);
        }
    }

    /// <summary>
    /// Creates the FTS5 virtual table for full-text searching over email subjects, senders, and bodies.
    /// </summary>
    private void EnsureFtsTable()
    {
        // The index is dropped and recreated on each call so it matches emails exactly after
        // start-up, at the cost of reading every row. emails_fts holds its own copy of the text;
        // its rows line up with emails by sharing emails.rowid.
        try
        {
            using var dropCmd = _db.CreateCommand();
            dropCmd.CommandText = "DROP TABLE IF EXISTS emails_fts;";
            dropCmd.ExecuteNonQuery();

            using var createCmd = _db.CreateCommand();
            createCmd.CommandText = """
                CREATE VIRTUAL TABLE emails_fts USING fts5(
                    subject, from_name, from_address, body_text
                );
                """;
            createCmd.ExecuteNonQuery();

            // Populate the FTS index from existing emails
            using var populateCmd = _db.CreateCommand();
            // COALESCE stores NULL columns as empty text so every indexed row has all four values.
            populateCmd.CommandText = """
                INSERT INTO emails_fts(rowid, subject, from_name, from_address, body_text)
                SELECT rowid, COALESCE(subject,''), COALESCE(from_name,''), COALESCE(from_address,''), COALESCE(body_text,'')
                FROM emails;
                """;
            populateCmd.ExecuteNonQuery();
            // A successful rebuild turns search back on even after an earlier failure set the flag
            // false.
            _ftsAvailable = true;
            Log.Information("FTS index created successfully");
        }
        catch (Exception ex)
        {
            // A failure here, such as a SQLite build without the fts5 module, leaves search
            // running on LIKE and makes index updates no-ops.
            Log.Error(ex, "Failed to create FTS index — search will be unavailable");
            _ftsAvailable = false;
        }
    }

    #region Email CRUD

    /// <summary>
    /// Inserts the header fields, or updates the row already stored under (uid, folder). On update,
    /// cc, bcc and snippet keep their stored values when the new value is empty or NULL (NULLIF
    /// turns '' into NULL and COALESCE falls back). has_attachments can go from 0 to 1 but never
    /// back. message_id, in_reply_to, ref_ids and thread_id are written only on first insert, and
    /// the body columns and full_cached_at are never touched. Example: stored has_attachments=1 and
    /// a new header with 0 leaves 1.
    /// </summary>
    public void UpsertEmail(EmailMessage email)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            INSERT INTO emails (uid, folder, message_id, subject, from_name, from_address, to_addresses,
                cc_addresses, bcc_addresses, date, snippet, is_read, is_starred, has_attachments, category, in_reply_to, ref_ids, thread_id)
            VALUES ($uid, $folder, $mid, $subject, $fname, $faddr, $to, $cc, $bcc, $date, $snippet,
                $read, $starred, $attach, $cat, $reply, $refs, $tid)
            ON CONFLICT(uid, folder) DO UPDATE SET
                subject=excluded.subject, from_name=excluded.from_name, from_address=excluded.from_address,
                to_addresses=excluded.to_addresses,
                cc_addresses=COALESCE(NULLIF(excluded.cc_addresses,''), emails.cc_addresses),
                bcc_addresses=COALESCE(NULLIF(excluded.bcc_addresses,''), emails.bcc_addresses),
                date=excluded.date,
                snippet=COALESCE(NULLIF(excluded.snippet,''), emails.snippet),
                is_read=excluded.is_read, is_starred=excluded.is_starred,
                has_attachments=CASE WHEN excluded.has_attachments=1 THEN 1 ELSE emails.has_attachments END,
                category=excluded.category;
            """;
        // Bound as long because SQLite integers are signed 64-bit; readers cast back with
        // (uint)(long).
        cmd.Parameters.AddWithValue("$uid", (long)email.Uid);
        cmd.Parameters.AddWithValue("$folder", email.Folder);
        cmd.Parameters.AddWithValue("$mid", email.MessageId);
        cmd.Parameters.AddWithValue("$subject", email.Subject);
        cmd.Parameters.AddWithValue("$fname", email.FromName);
        cmd.Parameters.AddWithValue("$faddr", email.FromAddress);
        cmd.Parameters.AddWithValue("$to", email.ToAddresses);
        cmd.Parameters.AddWithValue("$cc", email.CcAddresses);
        cmd.Parameters.AddWithValue("$bcc", email.BccAddresses);
        // Dates are stored as round-trip "o" strings in UTC. Ordering by date is a text comparison,
        // which matches time order because every stored date has the same offset.
        cmd.Parameters.AddWithValue("$date", email.Date.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$snippet", email.Snippet);
        cmd.Parameters.AddWithValue("$read", email.IsRead ? 1 : 0);
        cmd.Parameters.AddWithValue("$starred", email.IsStarred ? 1 : 0);
        cmd.Parameters.AddWithValue("$attach", email.HasAttachments ? 1 : 0);
        cmd.Parameters.AddWithValue("$cat", email.Category);
        cmd.Parameters.AddWithValue("$reply", email.InReplyTo ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$refs", email.References ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$tid", email.ThreadId ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();

        // Update FTS if available
        RebuildFtsForEmail(email);
    }

    /// <summary>
    /// Writes only the two body columns, leaving snippet, full_cached_at and part rows as they are,
    /// then reindexes because body_text is one of the indexed columns. If no row matches, nothing
    /// is updated and the reindex finds no rowid and returns.
    /// </summary>
    public void UpdateEmailBody(uint uid, string folder, string bodyHtml, string bodyText)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "UPDATE emails SET body_html=$html, body_text=$text WHERE uid=$uid AND folder=$folder;";
        cmd.Parameters.AddWithValue("$uid", (long)uid);
        cmd.Parameters.AddWithValue("$folder", folder);
        cmd.Parameters.AddWithValue("$html", bodyHtml);
        cmd.Parameters.AddWithValue("$text", bodyText);
        cmd.ExecuteNonQuery();

        RebuildFtsForEmail(uid, folder);
    }

    /// <summary>
    /// Stores a fully fetched message in several steps. UpsertEmail runs first so the row exists
    /// for the UPDATE, which then overwrites the bodies and has_attachments and stamps
    /// full_cached_at. Next the part rows are replaced and the sender's profile is learned. The
    /// final reindex reads the bodies that were just written.
    /// </summary>
    public void UpdateEmailContent(EmailMessage email)
    {
        UpsertEmail(email);

        using var cmd = _db.CreateCommand();
        // Unlike UpsertEmail, has_attachments is set from the attachment list here, so it can drop
        // from 1 to 0; inline resources do not count toward it.
        cmd.CommandText = """
            UPDATE emails SET
                body_html=$html,
                body_text=$text,
                snippet=COALESCE(NULLIF($snippet,''), snippet),
                cc_addresses=COALESCE(NULLIF($cc,''), cc_addresses),
                bcc_addresses=COALESCE(NULLIF($bcc,''), bcc_addresses),
                has_attachments=$attach,
                full_cached_at=$cached
            WHERE uid=$uid AND folder=$folder;
            """;
        cmd.Parameters.AddWithValue("$uid", (long)email.Uid);
        cmd.Parameters.AddWithValue("$folder", email.Folder);
        // A null body is stored as empty text and replaces any earlier body, while an empty
        // snippet, cc or bcc keeps the stored value through NULLIF.
        cmd.Parameters.AddWithValue("$html", email.BodyHtml ?? "");
        cmd.Parameters.AddWithValue("$text", email.BodyText ?? "");
        cmd.Parameters.AddWithValue("$snippet", email.Snippet ?? "");
        cmd.Parameters.AddWithValue("$cc", email.CcAddresses ?? "");
        cmd.Parameters.AddWithValue("$bcc", email.BccAddresses ?? "");
        cmd.Parameters.AddWithValue("$attach", email.Attachments.Count > 0 ? 1 : 0);
        // Stamped in UTC round-trip form, the same text format as the message dates.
        cmd.Parameters.AddWithValue("$cached", DateTimeOffset.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();

        StoreMessageParts(email);
        LearnContactProfileFromEmail(email);
        // UpsertEmail already reindexed the row before the bodies were written; this second pass
        // picks up body_text.
        RebuildFtsForEmail(email.Uid, email.Folder);
    }

    /// <summary>
    /// Deletes every part row for the message, then writes fresh rows with attachments first and
    /// inline resources second. Ordinals restart at 0 for each kind to fit the (uid, folder, kind,
    /// ordinal) key. One name set is shared by both loops because all files land in the same
    /// folder. Example: attachment "a.png" and inline "a.png" become files "a.png" and "a (2).png".
    /// </summary>
    private void StoreMessageParts(EmailMessage email)
    {
        using (var delete = _db.CreateCommand())
        {
            delete.CommandText = "DELETE FROM email_parts WHERE uid=$uid AND folder=$folder;";
            delete.Parameters.AddWithValue("$uid", (long)email.Uid);
            delete.Parameters.AddWithValue("$folder", email.Folder);
            delete.ExecuteNonQuery();
        }

        var usedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordinal = 0;
        foreach (var attachment in email.Attachments)
            StoreMessagePart(email, attachment, "attachment", ordinal++, usedFileNames);

        ordinal = 0;
        foreach (var inline in email.InlineResources)
            StoreMessagePart(email, inline, "inline", ordinal++, usedFileNames);
    }

    /// <summary>
    /// Puts the part's file into the message's cache folder, then writes its row. Bytes in memory
    /// are always written. Failing that, an existing LocalPath is copied in, but only if the target
    /// is not yet there. The part object itself is updated with LocalPath, Size, IsDownloaded and
    /// DownloadProgress, so the caller's message reflects the cache.
    /// </summary>
    private void StoreMessagePart(EmailMessage email, EmailAttachment part, string kind, int ordinal,
        HashSet<string> usedFileNames)
    {
        // The folder comes from the message identity, so repeated calls for the same message reuse
        // the same folder and file names.
        var folder = GetMessagePartFolder(email);
        Directory.CreateDirectory(folder);
        var fileName = MakeUniqueFileName(SafeAttachmentFileName(part.FileName), usedFileNames);
        var targetPath = Path.Combine(folder, fileName);

        if (part.Data is { Length: > 0 })
        {
            // The bytes go to a ".download" file first and are moved into place afterwards, so the
            // target never holds a half-written file; the old target is deleted first because
            // File.Move without overwrite throws when the destination exists.
            var tempPath = targetPath + ".download";
            File.WriteAllBytes(tempPath, part.Data);
            if (File.Exists(targetPath)) File.Delete(targetPath);
            File.Move(tempPath, targetPath);
            part.Size = part.Data.Length;
        }
        else if (!string.IsNullOrWhiteSpace(part.LocalPath) &&
                 File.Exists(part.LocalPath) &&
                 !File.Exists(targetPath))
        {
            // Reached only when no bytes are in memory and the target is missing, so a file
            // already in the cache is never replaced by a copy.
            File.Copy(part.LocalPath, targetPath, overwrite: true);
            part.Size = new FileInfo(targetPath).Length;
        }

        // A file left by an earlier call counts as downloaded even when neither branch above ran;
        // its size is read from disk only if the part has none.
        if (File.Exists(targetPath))
        {
            part.LocalPath = targetPath;
            part.IsDownloaded = true;
            part.DownloadProgress = 100;
            if (part.Size <= 0)
                part.Size = new FileInfo(targetPath).Length;
        }

        using var cmd = _db.CreateCommand();
        // The rows for this message were deleted just before, so REPLACE only takes effect if the
        // same kind and ordinal come twice.
        cmd.CommandText = """
            INSERT OR REPLACE INTO email_parts
                (uid, folder, kind, ordinal, file_name, content_type, size, content_id, local_path)
            VALUES
                ($uid, $folder, $kind, $ordinal, $file, $contentType, $size, $cid, $path);
            """;
        cmd.Parameters.AddWithValue("$uid", (long)email.Uid);
        cmd.Parameters.AddWithValue("$folder", email.Folder);
        cmd.Parameters.AddWithValue("$kind", kind);
        cmd.Parameters.AddWithValue("$ordinal", ordinal);
        // The stored name is the cleaned, de-duplicated file name, not the name the part arrived
        // with.
        cmd.Parameters.AddWithValue("$file", fileName);
        cmd.Parameters.AddWithValue("$contentType", part.ContentType ?? "");
        cmd.Parameters.AddWithValue("$size", part.Size);
        cmd.Parameters.AddWithValue("$cid", part.ContentId ?? (object)DBNull.Value);
        // Empty text when no file exists, so HydrateEmailParts sees no path and leaves the part as
        // not downloaded.
        cmd.Parameters.AddWithValue("$path", part.LocalPath ?? "");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds a key from folder, UID, Message-ID and the date's UTC ticks and hashes it, so the
    /// folder name has a fixed length and only hex characters whatever the mail folder is called.
    /// UtcTicks gives the same key for the same instant whatever offset the date carries.
    /// </summary>
    private string GetMessagePartFolder(EmailMessage email)
    {
        var key = $"{email.Folder}|{email.Uid}|{email.MessageId}|{email.Date.UtcTicks}";
        return Path.Combine(_attachmentCacheRoot, ComputeShortHash(key));
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, shown as lowercase hex and cut to the first 16 characters, which
    /// is 64 bits of the hash.
    /// </summary>
    private static string ComputeShortHash(string value)
    {
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(hash).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// Path.GetFileName drops any directory part, so the file is written directly inside the
    /// message folder; "docs/report.pdf" becomes "report.pdf". A null, empty or blank result
    /// becomes "attachment". Each character that the current platform forbids in file names is then
    /// replaced with '_'.
    /// </summary>
    private static string SafeAttachmentFileName(string fileName)
    {
        var safe = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safe))
            safe = "attachment";

        foreach (var invalid in Path.GetInvalidFileNameChars())
            safe = safe.Replace(invalid, '_');
        return safe;
    }

    /// <summary>
    /// HashSet.Add returns false for a name already used, compared ignoring case. On a clash it
    /// tries "name (2).ext", "name (3).ext" and so on until Add succeeds. Example: "Report.pdf"
    /// then "report.pdf" gives "report (2).pdf"; a third gives "report (3).pdf".
    /// </summary>
    private static string MakeUniqueFileName(string fileName, HashSet<string> usedFileNames)
    {
        if (usedFileNames.Add(fileName)) return fileName;

        var name = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var i = 2; ; i++)
        {
            var candidate = $"{name} ({i}){ext}";
            if (usedFileNames.Add(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Both flags are written together, so the caller passes the current value of the one it is not
    /// changing. The FTS index is left alone because flags are not indexed.
    /// </summary>
    public void UpdateEmailFlags(uint uid, string folder, bool isRead, bool isStarred)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "UPDATE emails SET is_read=$read, is_starred=$starred WHERE uid=$uid AND folder=$folder;";
        cmd.Parameters.AddWithValue("$uid", (long)uid);
        cmd.Parameters.AddWithValue("$folder", folder);
        cmd.Parameters.AddWithValue("$read", isRead ? 1 : 0);
        cmd.Parameters.AddWithValue("$starred", isStarred ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    public void DeleteEmail(uint uid, string folder)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM emails WHERE uid=$uid AND folder=$folder;";
        cmd.Parameters.AddWithValue("$uid", (long)uid);
        cmd.Parameters.AddWithValue("$folder", folder);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The reader is closed by its inner using block before HydrateEmailParts runs a second command
    /// on the same connection.
    /// </summary>
    public EmailMessage? GetEmail(uint uid, string folder)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT * FROM emails WHERE uid=$uid AND folder=$folder;";
        cmd.Parameters.AddWithValue("$uid", (long)uid);
        cmd.Parameters.AddWithValue("$folder", folder);
        EmailMessage? email = null;
        using (var reader = cmd.ExecuteReader())
        {
            if (reader.Read())
            {
                email = ReadEmailFromRow(reader);
            }
        }

        if (email != null)
            HydrateEmailParts(email);

        return email;
    }

    /// <summary>
    /// Newest first: UTC round-trip date text sorts in time order, and uid DESC breaks ties so
    /// pages stay stable between calls. A negative offset is clamped to 0; SQLite treats a negative
    /// LIMIT as no limit.
    /// </summary>
    public List<EmailMessage> GetEmailsByFolder(string folder, int limit = 50, int offset = 0)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM emails
            WHERE folder=$folder
            ORDER BY date DESC, uid DESC
            LIMIT $limit OFFSET $offset;
            """;
        cmd.Parameters.AddWithValue("$folder", folder);
        cmd.Parameters.AddWithValue("$limit", limit);
        cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        return ReadEmailList(cmd);
    }

    /// <summary>
    /// Returns the message with this Message-ID, its direct replies, and every row whose ref_ids
    /// text contains the id anywhere, from all folders, oldest first.
    /// </summary>
    public List<EmailMessage> GetThread(string messageId)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM emails WHERE message_id=$mid
            OR in_reply_to=$mid
            OR ref_ids LIKE '%' || $mid || '%'
            ORDER BY date;
            """;
        cmd.Parameters.AddWithValue("$mid", messageId);
        return ReadEmailList(cmd);
    }

    /// <summary>
    /// A null folder searches all folders, through the "$folder IS NULL" test bound to DBNull. The
    /// LIKE path wraps the raw query in '%' and matches it anywhere in subject, sender name, sender
    /// address or body text; SQLite's LIKE ignores case only for ASCII letters.
    /// </summary>
    public List<EmailMessage> SearchEmails(string query, string? folder = null, int limit = 50)
    {
        // When FTS is unavailable, immediately fall back to LIKE-based search
        if (!_ftsAvailable)
        {
            using var likeCmd = _db.CreateCommand();
            likeCmd.CommandText = """
                SELECT * FROM emails
                WHERE ($folder IS NULL OR folder=$folder)
                  AND (subject LIKE $q OR from_name LIKE $q OR from_address LIKE $q OR body_text LIKE $q)
                ORDER BY date DESC
                LIMIT $limit;
                """;
            likeCmd.Parameters.AddWithValue("$folder", folder ?? (object)DBNull.Value);
            likeCmd.Parameters.AddWithValue("$q", $"%{query}%");
            likeCmd.Parameters.AddWithValue("$limit", limit);
            return ReadEmailList(likeCmd);
        }

        // Sanitize FTS query: remove stop words, split into individual tokens, append '*' for prefix matching
        var ftsQuery = SanitizeFtsQuery(query);
        // Returns an empty list without querying when nothing survives sanitizing; for example
        // "re: a" leaves no tokens.
        if (string.IsNullOrWhiteSpace(ftsQuery)) return [];

        try
        {
            using var cmd = _db.CreateCommand();
            // bm25 gives better matches lower scores, so the ascending sort puts the best match
            // first.
            cmd.CommandText = """
                SELECT emails.* FROM emails_fts
                JOIN emails ON emails.rowid = emails_fts.rowid
                WHERE emails_fts MATCH $query
                  AND ($folder IS NULL OR emails.folder=$folder)
                ORDER BY bm25(emails_fts)
                LIMIT $limit;
                """;
            cmd.Parameters.AddWithValue("$query", ftsQuery);
            cmd.Parameters.AddWithValue("$folder", folder ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$limit", limit);
            return ReadEmailList(cmd);
        }
        catch (Exception ex)
        {
            Log.Warning("FTS search failed, falling back to LIKE: {Error}", ex.Message);
            // From here on, FTS stays off for this and every later search until Initialize
            // rebuilds the index.
            _ftsAvailable = false;
            // Fallback to LIKE-based search
            using var cmd = _db.CreateCommand();
            cmd.CommandText = """
                SELECT * FROM emails
                WHERE ($folder IS NULL OR folder=$folder)
                  AND (subject LIKE $q OR from_name LIKE $q OR from_address LIKE $q OR body_text LIKE $q)
                ORDER BY date DESC
                LIMIT $limit;
                """;
            cmd.Parameters.AddWithValue("$folder", folder ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$q", $"%{query}%");
            cmd.Parameters.AddWithValue("$limit", limit);
            return ReadEmailList(cmd);
        }
    }

    /// <summary>
    /// Newest messages across all folders, by the same UTC date text order as GetEmailsByFolder.
    /// </summary>
    public List<EmailMessage> GetRecentEmails(int limit = 80)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM emails
            ORDER BY date DESC
            LIMIT $limit;
            """;
        cmd.Parameters.AddWithValue("$limit", limit);
        return ReadEmailList(cmd);
    }

    public int GetEmailCount()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM emails;";
        // COUNT(*) comes back as a 64-bit integer, so Convert.ToInt32 narrows it.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int GetEmailCount(string folder)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM emails WHERE folder=$folder;";
        cmd.Parameters.AddWithValue("$folder", folder);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int GetUnreadCount(string folder)
    {
        using var cmd = _db.CreateCommand();
        // Unread means is_read stored as 0.
        cmd.CommandText = "SELECT COUNT(*) FROM emails WHERE folder=$folder AND is_read=0;";
        cmd.Parameters.AddWithValue("$folder", folder);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    #endregion

    #region Contacts

    /// <summary>
    /// Matches an existing contact by exact email text, since the UNIQUE constraint uses SQLite's
    /// default case-sensitive comparison. A new contact starts at frequency 1. Each later upsert
    /// adds 1 and overwrites last_contacted, while an empty incoming name, job title, company or
    /// signature keeps the stored value. Example: stored company set and incoming company "" leaves
    /// the stored one.
    /// </summary>
    public void UpsertContact(Contact contact)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            INSERT INTO contacts (name, email, job_title, company, signature, frequency, last_contacted)
            VALUES ($name, $email, $jobTitle, $company, $signature, 1, $last)
            ON CONFLICT(email) DO UPDATE SET
                name=COALESCE(NULLIF(excluded.name,''), contacts.name),
                job_title=COALESCE(NULLIF(excluded.job_title,''), contacts.job_title),
                company=COALESCE(NULLIF(excluded.company,''), contacts.company),
                signature=COALESCE(NULLIF(excluded.signature,''), contacts.signature),
                frequency=contacts.frequency+1,
                last_contacted=excluded.last_contacted;
            """;
        cmd.Parameters.AddWithValue("$name", contact.Name);
        cmd.Parameters.AddWithValue("$email", contact.Email);
        cmd.Parameters.AddWithValue("$jobTitle", contact.JobTitle);
        cmd.Parameters.AddWithValue("$company", contact.Company);
        cmd.Parameters.AddWithValue("$signature", contact.Signature);
        cmd.Parameters.AddWithValue("$last", contact.LastContacted.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public Contact? GetContactByEmail(string email)
    {
        // Blank input returns null without a query.
        if (string.IsNullOrWhiteSpace(email))
            return null;

        using var cmd = _db.CreateCommand();
        // lower() on both sides makes the lookup ignore ASCII case, unlike the UNIQUE constraint;
        // LIMIT 1 because rows that differ only by case can both exist.
        cmd.CommandText = "SELECT * FROM contacts WHERE lower(email)=lower($email) LIMIT 1;";
        cmd.Parameters.AddWithValue("$email", email.Trim());
        return ReadContactList(cmd).FirstOrDefault();
    }

    public List<Contact> SearchContacts(string query, int limit = 10)
    {
        using var cmd = _db.CreateCommand();
        // Substring match on name or email, most frequently contacted first.
        cmd.CommandText = """
            SELECT * FROM contacts
            WHERE name LIKE $q OR email LIKE $q
            ORDER BY frequency DESC
            LIMIT $limit;
            """;
        cmd.Parameters.AddWithValue("$q", $"%{query}%");
        cmd.Parameters.AddWithValue("$limit", limit);
        return ReadContactList(cmd);
    }

    public List<Contact> GetAllContacts()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT * FROM contacts ORDER BY frequency DESC;";
        return ReadContactList(cmd);
    }

    /// <summary>
    /// Populate contacts from existing email From addresses.
    /// </summary>
    public void BuildContactsFromEmails()
    {
        using (var cmd = _db.CreateCommand())
        {
            // "from_address != ''" also drops NULL addresses, since a comparison with NULL is
            // never true. MAX(date) works on the text because dates are stored as UTC round-trip
            // strings, and from_name comes from one of the grouped rows.
            cmd.CommandText = """
                INSERT OR IGNORE INTO contacts (name, email, frequency, last_contacted)
                SELECT from_name, from_address, COUNT(*), MAX(date)
                FROM emails
                WHERE from_address != ''
                GROUP BY from_address;
                """;
            cmd.ExecuteNonQuery();
        }

        using var scan = _db.CreateCommand();
        scan.CommandText = """
            SELECT uid, folder, from_name, from_address, body_text, body_html, date
            FROM emails
            WHERE from_address != ''
              AND (body_text != '' OR body_html != '');
            """;
        var emails = new List<EmailMessage>();
        // All rows are read into memory and the reader is closed before the learning loop, which
        // runs more commands on the same connection.
        using (var reader = scan.ExecuteReader())
        {
            while (reader.Read())
            {
                var dateText = reader["date"]?.ToString();
                emails.Add(new EmailMessage
                {
                    Uid = (uint)(long)reader["uid"],
                    Folder = reader["folder"].ToString() ?? "INBOX",
                    FromName = reader["from_name"]?.ToString() ?? string.Empty,
                    FromAddress = reader["from_address"]?.ToString() ?? string.Empty,
                    BodyText = reader["body_text"]?.ToString() ?? string.Empty,
                    BodyHtml = reader["body_html"]?.ToString() ?? string.Empty,
                    Date = DateTimeOffset.TryParse(dateText, out var date) ? date : DateTimeOffset.UtcNow
                });
            }
        }

        foreach (var email in emails)
            LearnContactProfileFromEmail(email);
    }

    #endregion

    #region Snooze

    /// <summary>
    /// One snooze per message: INSERT OR REPLACE on (email_uid, folder) overwrites any earlier
    /// wake-up time.
    /// </summary>
    public void AddSnooze(SnoozeEntry entry)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO snoozes (email_uid, folder, wake_up_time)
            VALUES ($uid, $folder, $time);
            """;
        cmd.Parameters.AddWithValue("$uid", (long)entry.EmailUid);
        cmd.Parameters.AddWithValue("$folder", entry.Folder);
        // Stored as UTC round-trip text so GetDueSnoozes can compare it with the current time as a
        // string.
        cmd.Parameters.AddWithValue("$time", entry.WakeUpTime.ToUniversalTime().ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public List<SnoozeEntry> GetDueSnoozes()
    {
        using var cmd = _db.CreateCommand();
        // Due means the wake-up time is at or before now; rows stay until RemoveSnooze deletes
        // them, so they come back on every call until then.
        cmd.CommandText = "SELECT * FROM snoozes WHERE wake_up_time <= $now;";
        // The comparison is between strings, so stored times and now are both in UTC.
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("o"));
        var list = new List<SnoozeEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new SnoozeEntry
            {
                EmailUid = (uint)(long)reader["email_uid"],
                Folder = reader["folder"].ToString()!,
                WakeUpTime = DateTimeOffset.Parse(reader["wake_up_time"].ToString()!)
            });
        }
        return list;
    }

    public void RemoveSnooze(uint emailUid, string folder)
    {
        using var cmd = _db.CreateCommand();
        // UIDs are unique only within a folder, so the folder is part of the key.
        cmd.CommandText = "DELETE FROM snoozes WHERE email_uid=$uid AND folder=$folder;";
        cmd.Parameters.AddWithValue("$uid", (long)emailUid);
        cmd.Parameters.AddWithValue("$folder", folder);
        cmd.ExecuteNonQuery();
    }

    #endregion

    #region Send Later

    /// <summary>
    /// Attachment paths are joined with '|' into one column and split back on read; an empty list
    /// is stored as empty text and comes back as an empty list.
    /// </summary>
    public void AddSendLater(SendLaterEntry entry)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            INSERT INTO send_later (to_addr, cc_addr, bcc_addr, subject, body, scheduled_time, attachment_paths)
            VALUES ($to, $cc, $bcc, $subject, $body, $time, $paths);
            """;
        cmd.Parameters.AddWithValue("$to", entry.To);
        cmd.Parameters.AddWithValue("$cc", entry.Cc ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$bcc", entry.Bcc ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$subject", entry.Subject);
        cmd.Parameters.AddWithValue("$body", entry.Body);
        // UTC round-trip text, like snoozes, so GetDueSendLaters can compare strings.
        cmd.Parameters.AddWithValue("$time", entry.ScheduledTime.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$paths", string.Join("|", entry.AttachmentPaths));
        cmd.ExecuteNonQuery();
    }

    public List<SendLaterEntry> GetDueSendLaters()
    {
        using var cmd = _db.CreateCommand();
        // Rows at or before now are returned each time until RemoveSendLater deletes them by id.
        cmd.CommandText = "SELECT * FROM send_later WHERE scheduled_time <= $now;";
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("o"));
        var list = new List<SendLaterEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new SendLaterEntry
            {
                Id = Convert.ToInt32(reader["id"]),
                To = reader["to_addr"].ToString()!,
                Cc = reader["cc_addr"]?.ToString(),
                Bcc = reader["bcc_addr"]?.ToString(),
                Subject = reader["subject"].ToString()!,
                Body = reader["body"].ToString()!,
                ScheduledTime = DateTimeOffset.Parse(reader["scheduled_time"].ToString()!),
                AttachmentPaths = reader["attachment_paths"]?.ToString()?.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList()
                    ?? []
            });
        }
        return list;
    }

    public void RemoveSendLater(int id)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM send_later WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Rebuilds the FTS index for a single email.
    /// </summary>
    private void RebuildFtsForEmail(EmailMessage email)
    {
        // Forwards by key; the index is rebuilt from the stored row, not from this object's
        // fields.
        RebuildFtsForEmail(email.Uid, email.Folder);
    }

    /// <summary>
    /// Finds the message's rowid, deletes its emails_fts row and re-inserts it from the current
    /// emails columns, so the index mirrors the database. It does nothing when FTS is off or no row
    /// exists. Errors are only logged, so a failed index update never fails the mail write that
    /// called it.
    /// </summary>
    private void RebuildFtsForEmail(uint uid, string folder)
    {
        if (!_ftsAvailable) return;
        try
        {
            // Get the rowid of the email
            using var rowCmd = _db.CreateCommand();
            rowCmd.CommandText = "SELECT rowid FROM emails WHERE uid=$uid AND folder=$folder;";
            rowCmd.Parameters.AddWithValue("$uid", (long)uid);
            rowCmd.Parameters.AddWithValue("$folder", folder);
            var result = rowCmd.ExecuteScalar();
            if (result == null) return;
            var rowid = (long)result;

            // Delete old FTS entry
            using var delCmd = _db.CreateCommand();
            delCmd.CommandText = "DELETE FROM emails_fts WHERE rowid=$rowid;";
            delCmd.Parameters.AddWithValue("$rowid", rowid);
            delCmd.ExecuteNonQuery();

            // Insert new FTS entry from current email data
            using var insCmd = _db.CreateCommand();
            insCmd.CommandText = """
                INSERT INTO emails_fts(rowid, subject, from_name, from_address, body_text)
                SELECT rowid, COALESCE(subject,''), COALESCE(from_name,''), COALESCE(from_address,''), COALESCE(body_text,'')
                FROM emails WHERE rowid=$rowid;
                """;
            insCmd.Parameters.AddWithValue("$rowid", rowid);
            insCmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Log.Warning("FTS update failed for email {Uid}: {Error}", uid, ex.Message);
        }
    }

    /// <summary>
    /// Sanitizes an FTS5 query by extracting alphanumeric tokens and appending '*' for prefix matching.
    /// FTS5 uses double quotes for phrase queries, not backslash escaping.
    /// </summary>
    private static string SanitizeFtsQuery(string query)
    {
        // Pulls \w+ tokens from the query, drops stop words and one-character tokens, and quotes
        // each token with a trailing '*' so it matches as a prefix. FTS5 treats the
        // space-separated terms as AND, and because \w excludes punctuation, no operator or quote
        // from the input reaches MATCH. Example: "Re: budget Q3 report" gives "\"budget\"* \"Q3\"*
        // \"report\"*".
        var stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "a", "the", "and", "or", "in", "on", "at", "to", "for", "of", "is", "it",
            "email", "message", "mail", "re", "fw", "fwd"
        };

        var tokens = FtsTokenRegex().Matches(query)
            .Select(m => m.Value)
            .Where(w => !stopWords.Contains(w) && w.Length > 1)
            .Select(w => $"\"{w}\"*") // prefix match — FTS5 uses double quotes for phrase
            .ToArray();

        return string.Join(" ", tokens);
    }

    /// <summary>
    /// Reads every row first and closes the reader, then loads parts for each message, which runs
    /// one extra query per message.
    /// </summary>
    private List<EmailMessage> ReadEmailList(SqliteCommand cmd)
    {
        var list = new List<EmailMessage>();
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                list.Add(ReadEmailFromRow(reader));
            }
        }
        foreach (var email in list)
            HydrateEmailParts(email);
        return list;
    }

    /// <summary>
    /// Maps one row to a message. A NULL column reads as DBNull, whose ToString is "", so the "??
    /// \"\"" fallbacks rarely apply and InReplyTo, References and ThreadId come back as "" rather
    /// than null. A date that cannot be parsed becomes DateTimeOffset.MinValue, and parsed dates
    /// keep the +00:00 offset they were stored with.
    /// </summary>
    private static EmailMessage ReadEmailFromRow(SqliteDataReader reader)
    {
        var dateText = reader["date"]?.ToString();
        return new EmailMessage
        {
            Uid = (uint)(long)reader["uid"],
            Folder = reader["folder"].ToString()!,
            MessageId = reader["message_id"]?.ToString() ?? "",
            Subject = reader["subject"]?.ToString() ?? "",
            FromName = reader["from_name"]?.ToString() ?? "",
            FromAddress = reader["from_address"]?.ToString() ?? "",
            ToAddresses = reader["to_addresses"]?.ToString() ?? "",
            CcAddresses = reader["cc_addresses"]?.ToString() ?? "",
            BccAddresses = reader["bcc_addresses"]?.ToString() ?? "",
            Date = DateTimeOffset.TryParse(dateText, out var date) ? date : DateTimeOffset.MinValue,
            BodyHtml = reader["body_html"]?.ToString() ?? "",
            BodyText = reader["body_text"]?.ToString() ?? "",
            Snippet = reader["snippet"]?.ToString() ?? "",
            IsRead = Convert.ToInt32(reader["is_read"]) == 1,
            IsStarred = Convert.ToInt32(reader["is_starred"]) == 1,
            HasAttachments = Convert.ToInt32(reader["has_attachments"]) == 1,
            Category = reader["category"]?.ToString() ?? "primary",
            InReplyTo = reader["in_reply_to"]?.ToString(),
            References = reader["ref_ids"]?.ToString(),
            ThreadId = reader["thread_id"]?.ToString()
        };
    }

    /// <summary>
    /// Appends stored parts to the message's existing lists, sorted by kind ("attachment" before
    /// "inline") and then ordinal. A part counts as downloaded only while its file still exists on
    /// disk; the stored path is kept either way. HasAttachments is only ever set true here, and
    /// inline resources do not set it.
    /// </summary>
    private void HydrateEmailParts(EmailMessage email)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            SELECT kind, file_name, content_type, size, content_id, local_path
            FROM email_parts
            WHERE uid=$uid AND folder=$folder
            ORDER BY kind, ordinal;
            """;
        cmd.Parameters.AddWithValue("$uid", (long)email.Uid);
        cmd.Parameters.AddWithValue("$folder", email.Folder);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var path = reader["local_path"]?.ToString() ?? "";
            var kind = reader["kind"]?.ToString() ?? "attachment";
            var part = new EmailAttachment
            {
                FileName = reader["file_name"]?.ToString() ?? "attachment",
                ContentType = reader["content_type"]?.ToString() ?? "",
                Size = long.TryParse(reader["size"]?.ToString(), out var size) ? size : 0,
                ContentId = reader["content_id"]?.ToString(),
                LocalPath = path
            };

            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                part.IsDownloaded = true;
                part.DownloadProgress = 100;
                if (part.Size <= 0)
                    part.Size = new FileInfo(path).Length;
            }

            if (kind.Equals("inline", StringComparison.OrdinalIgnoreCase))
                email.InlineResources.Add(part);
            else
                email.Attachments.Add(part);
        }

        if (email.Attachments.Count > 0)
            email.HasAttachments = true;
    }

    /// <summary>
    /// The email column is declared NOT NULL, so only it is read without a fallback; a
    /// last_contacted that cannot be parsed becomes DateTimeOffset.MinValue.
    /// </summary>
    private static List<Contact> ReadContactList(SqliteCommand cmd)
    {
        var list = new List<Contact>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var lastContactedText = reader["last_contacted"]?.ToString();
            list.Add(new Contact
            {
                Id = Convert.ToInt32(reader["id"]),
                Name = reader["name"]?.ToString() ?? "",
                Email = reader["email"].ToString()!,
                JobTitle = reader["job_title"]?.ToString() ?? "",
                Company = reader["company"]?.ToString() ?? "",
                Signature = reader["signature"]?.ToString() ?? "",
                Frequency = Convert.ToInt32(reader["frequency"]),
                LastContacted = DateTimeOffset.TryParse(lastContactedText, out var lastContacted) ? lastContacted : DateTimeOffset.MinValue
            });
        }
        return list;
    }

    /// <summary>
    /// \w+ matches runs of letters, digits and underscores, including non-ASCII letters.
    /// </summary>
    [GeneratedRegex(@"\w+")]
    private static partial Regex FtsTokenRegex();

    #endregion

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before disposing so a second call returns at once.
        _disposed = true;
        _db.Dispose();
    }

    /// <summary>
    /// Any error is swallowed, so a file that cannot be deleted stays behind without an exception.
    /// </summary>
    private static void DeleteFileIfExists(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup for local reset.
        }
    }

    /// <summary>
    /// Deletes every file under the root, then every subfolder, longest path first so children go
    /// before their parents. A non-recursive delete fails on a folder that still holds an
    /// undeletable file, and that failure is ignored. The root folder itself is kept.
    /// </summary>
    private static void DeleteDirectoryContents(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return;

            foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                try { File.Delete(file); } catch { }
            }

            foreach (var directory in Directory.GetDirectories(path, "*", SearchOption.AllDirectories)
                         .OrderByDescending(directory => directory.Length))
            {
                try { Directory.Delete(directory, recursive: false); } catch { }
            }
        }
        catch
        {
            // Best-effort cleanup for local reset.
        }
    }

    /// <summary>
    /// Needs a sender address and a body. Plain text is used when present, otherwise the HTML with
    /// its tags stripped. The profile extracted from that body is upserted with the message date as
    /// last contact, or now when the date is default. Any exception is logged at debug level, so a
    /// failed extraction never stops UpdateEmailContent or BuildContactsFromEmails.
    /// </summary>
    private void LearnContactProfileFromEmail(EmailMessage email)
    {
        if (string.IsNullOrWhiteSpace(email.FromAddress))
            return;

        try
        {
            var body = !string.IsNullOrWhiteSpace(email.BodyText)
                ? email.BodyText
                : StripHtml(email.BodyHtml);

            if (string.IsNullOrWhiteSpace(body))
                return;

            var contact = Helpers.SignatureProfileExtractor.ExtractContactProfile(body, email.FromName, email.FromAddress);
            contact.LastContacted = email.Date == default ? DateTimeOffset.UtcNow : email.Date;
            UpsertContact(contact);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not learn contact profile from email {Email}", email.FromAddress);
        }
    }

    /// <summary>
    /// Turns each &lt;br&gt; into a newline and every other tag into a space, then decodes HTML
    /// entities and trims. Example: "Line one&lt;br/&gt;A &amp;amp; B" gives "Line one\nA &amp; B".
    /// Text inside script or style elements is kept as ordinary text.
    /// </summary>
    private static string StripHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        var withBreaks = Regex.Replace(html ?? "", @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        return System.Net.WebUtility.HtmlDecode(Regex.Replace(withBreaks, @"<[^>]+>", " ")).Trim();
    }
}
