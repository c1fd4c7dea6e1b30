using MeridianMail.Models;

namespace MeridianMail.Services.AI;

/// <summary>
/// AI on mail through Claude. Every call first asks the licence for quota; a refused call throws
/// InvalidOperationException with the quota's message and sends no request.
/// </summary>
public interface IClaudeAiService
{
    IAsyncEnumerable<string> ChatStreamAsync(IReadOnlyList<AiChatMessage> history, string? context, CancellationToken ct = default);
    Task<string> SummarizeAsync(EmailMessage email, CancellationToken ct = default);
    Task<string> GenerateSmartRepliesAsync(EmailMessage email, CancellationToken ct = default);
    Task<string> AnalyzeToneAsync(EmailMessage email, CancellationToken ct = default);
    Task<string> ExtractActionItemsAsync(EmailMessage email, CancellationToken ct = default);
    Task<string> TranslateAsync(EmailMessage email, string language, CancellationToken ct = default);
    Task<string> GenerateDraftAsync(string prompt, string? context, CancellationToken ct = default);
}
