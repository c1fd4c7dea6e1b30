using System.Text.RegularExpressions;

namespace MeridianMail.Services.AI.Memory;

/// <summary>
/// Lightweight local embedding service based on hashed tokens.
/// </summary>
public sealed partial class HashedEmbeddingService : ITextEmbeddingService
{
    /// <summary>
    /// Each token adds to one of 384 buckets chosen by its hash, so unrelated words can share a
    /// bucket.
    /// </summary>
    private const int Dimensions = 384;

    public ValueTask<float[]> CreateEmbeddingAsync(string text, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var vector = new float[Dimensions];
        if (string.IsNullOrWhiteSpace(text))
            return ValueTask.FromResult(vector);

        var tokens = TokenRegex().Matches(text.ToLowerInvariant());
        foreach (Match token in tokens)
        {
            ct.ThrowIfCancellationRequested();

            var value = token.Value;
            if (value.Length == 0)
                continue;

            // A stable hash: string hash codes change with every process, and the vectors kept on
            // disk must still match the questions of a later run.
            var bucket = (int)(BitConverter.ToUInt32(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))) % Dimensions);
            // Weight runs from 1 to 3 with length: a 6-character token adds 1.5, and anything 24
            // characters or longer adds 3.
            var weight = 1f + MathF.Min(2f, value.Length / 12f);
            vector[bucket] += weight;
        }

        // Scaled to unit length so similarity depends on word mix, not message length; an empty or
        // token-free text stays all zeros.
        Normalize(vector);
        return ValueTask.FromResult(vector);
    }

    private static void Normalize(float[] vector)
    {
        float magnitude = 0f;
        for (var i = 0; i < vector.Length; i++)
            magnitude += vector[i] * vector[i];

        if (magnitude <= 0f)
            return;

        magnitude = MathF.Sqrt(magnitude);
        for (var i = 0; i < vector.Length; i++)
            vector[i] /= magnitude;
    }

    [GeneratedRegex(@"[\p{L}\p{N}_@.\-]+")]
    private static partial Regex TokenRegex();
}
