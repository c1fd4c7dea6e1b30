/*
 * Search is exhaustive: every stored vector is scored against the query on each call, so cost
 * grows with the number of emails. Every upsert rewrites the whole file. Vectors of different
 * lengths are compared over their shared leading entries only.
 */
using System.IO;
using System.Text.Json;

namespace MeridianMail.Services.AI.Memory;

/// <summary>
/// Email vectors in memory, one per Payload.DocumentId, kept as JSON in
/// LocalApplicationData/MeridianMail/vector-memory.json (read at construction, written after each
/// upsert). Search ranks by cosine similarity. One lock guards the list and the file, since the
/// ingestion worker's two consumers upsert at once.
/// </summary>
public sealed class VectorMemoryStore : IVectorMemoryStore
{
    private readonly object _sync = new();
    private readonly string _path;
    private readonly Dictionary<string, EmailMemoryVectorDocument> _documents;

    public VectorMemoryStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeridianMail");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "vector-memory.json");
        try
        {
            var stored = File.Exists(_path)
                ? JsonSerializer.Deserialize<List<EmailMemoryVectorDocument>>(File.ReadAllText(_path)) ?? []
                : [];
            // Two stored documents with the same DocumentId make ToDictionary throw, which lands
            // in the catch below.
            _documents = stored.ToDictionary(d => d.Payload.DocumentId);
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged and the store starts with no documents; the
            // unreadable file is overwritten at the next upsert.
            Serilog.Log.Warning(ex, "Vector memory file unreadable; starting empty");
            _documents = [];
        }
    }

    public Task UpsertAsync(EmailMemoryVectorDocument document, CancellationToken ct = default)
    {
        lock (_sync)
        {
            // An existing DocumentId is replaced, so re-ingesting an email keeps one entry.
            _documents[document.Payload.DocumentId] = document;
            // Writing inside the lock keeps the file in step with the dictionary. A failed write
            // throws after the in-memory entry has already changed.
            File.WriteAllText(_path, JsonSerializer.Serialize(_documents.Values));
        }
        return Task.CompletedTask;
    }

    public Task<List<VectorSearchMatch>> SearchAsync(float[] embedding, int topK, CancellationToken ct = default)
    {
        lock (_sync)
        {
            // ToList runs inside the lock, so scoring finishes before another thread can change
            // the dictionary.
            return Task.FromResult(_documents.Values
                .Select(d => new VectorSearchMatch { Payload = d.Payload, Score = Cosine(embedding, d.Embedding) })
                .OrderByDescending(m => m.Score)
                .Take(topK)
                .ToList());
        }
    }

    /// <summary>
    /// For example, a=[1,0] and b=[1,1] give dot 1, |a| 1 and |b| √2, so the score is about 0.707.
    /// </summary>
    private static double Cosine(float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }
        // A zero vector scores 0 rather than dividing by zero.
        return na == 0 || nb == 0 ? 0 : dot / (Math.Sqrt(na) * Math.Sqrt(nb));
    }
}
