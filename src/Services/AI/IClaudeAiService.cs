using MeridianMail.Models;

namespace MeridianMail.Services.AI;

/// <summary>AI on mail through Claude; every call is first counted against the licence's quota.</summary>
public interface IClaudeAiService
{
    IAsyncEnumerable<string> ChatStreamAsync(IReadOnlyList<AiChatMessage> history, string? context, CancellationToken ct = default);
}
