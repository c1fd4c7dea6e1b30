/*
 * Contracts and records for the assistant's email memory. Text is turned into a float embedding,
 * and an email's payload is stored with its embedding and found again by similarity. An
 * EmailIngestionBatch groups the payloads gathered for one trigger and folder. Each
 * EmailMemoryPayload flattens one message (addresses, body, attachment metadata) and is keyed by
 * DocumentId, which the store uses to replace an earlier copy. Searches return payloads with a
 * score, where higher means closer.
 */
namespace MeridianMail.Services.AI.Memory;

public interface ITextEmbeddingService
{
    ValueTask<float[]> CreateEmbeddingAsync(string text, CancellationToken ct = default);
}

public interface IVectorMemoryStore
{
    Task UpsertAsync(EmailMemoryVectorDocument document, CancellationToken ct = default);
    /// <summary>
    /// At most topK matches, best first; VectorMemoryStore scores by cosine similarity, from -1 to
    /// 1, and gives 0 when either vector is all zeros.
    /// </summary>
    Task<List<VectorSearchMatch>> SearchAsync(float[] embedding, int topK, CancellationToken ct = default);
}

public class EmailIngestionBatch
{
    /// <summary>
    /// Each new batch gets a fresh id of 32 hex digits with no dashes.
    /// </summary>
    public string BatchId { get; set; } = Guid.NewGuid().ToString("N");
    public string Trigger { get; set; } = "";
    public string Folder { get; set; } = "";
    /// <summary>
    /// Stamped in UTC when the batch object is created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<EmailMemoryPayload> Emails { get; set; } = [];
}

public class EmailAttachmentSchema
{
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long Size { get; set; }
}

public class EmailMemoryPayload
{
    public string DocumentId { get; set; } = "";
    public uint Uid { get; set; }
    public string Folder { get; set; } = "";
    public string MessageId { get; set; } = "";
    public string ThreadId { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Snippet { get; set; } = "";
    public string FromName { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public List<string> ToAddresses { get; set; } = [];
    public List<string> CcAddresses { get; set; } = [];
    public List<string> BccAddresses { get; set; } = [];
    public DateTimeOffset Date { get; set; }
    public string BodyText { get; set; } = "";
    public bool HasAttachments { get; set; }
    public List<EmailAttachmentSchema> Attachments { get; set; } = [];
    public string ImplicitContext { get; set; } = "";
    public string PayloadText { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string Source { get; set; } = "";
}

public class EmailMemoryVectorDocument
{
    public EmailMemoryPayload Payload { get; set; } = new();
    public float[] Embedding { get; set; } = [];
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset IngestedAt { get; set; }
}

public class VectorSearchMatch
{
    public EmailMemoryPayload Payload { get; set; } = new();
    public double Score { get; set; }
}
