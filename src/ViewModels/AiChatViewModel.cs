/*
 * Runs a chat about the user's mailbox. It keeps the chat messages on screen, streams replies from
 * an AI service, and sends along a text context built from the mail the UI shows, from cached mail
 * and from vector-indexed mail. SetMailContext records the selected email, the visible list and
 * the folder, then builds a static context from them. Each send replaces that with a context built
 * for the question. A SessionState instance holds the history sent to the service and the session
 * id shown in the context and the label. ClearChat and CloseSession reset it and seed it again
 * from the stored mail context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeridianMail.Models;
using MeridianMail.Services.AI;
using MeridianMail.Services.AI.Memory;
using MeridianMail.Services.Storage;
using Serilog;

namespace MeridianMail.ViewModels
{
    public partial class AiChatViewModel : ObservableObject, IDisposable
    {
        private readonly IClaudeAiService _ai;
        private readonly IDatabaseService _db;
        private readonly ITextEmbeddingService _embeddingService;
        private readonly IVectorMemoryStore _vectorStore;
        /// <summary>
        /// Owns the conversation history and the session id. Reset replaces the id, and Dispose
        /// releases it.
        /// </summary>
        private readonly SessionState _sessionState = new SessionState(48);

        /// <summary>
        /// Size caps for the context sections. For example, only the first 18 visible emails are
        /// kept, and the selected email's body is cut to 4500 characters on a send but to 420 in
        /// the static context.
        /// </summary>
        private const int MaxVisibleEmails = 18;
        private const int MaxRelevantEmails = 20;
        private const int MaxRecentEmails = 45;
        private const int MaxSemanticEmails = 12;
        private const int MaxSelectedBodyChars = 4500;
        private const int MaxPreviewChars = 420;

        /// <summary>
        /// Set only by SetMailContext. ClearChat and CloseSession reuse these to give a fresh
        /// session the same mailbox context.
        /// </summary>
        private EmailMessage _selectedEmailContext;
        private List<EmailMessage> _visibleEmailContext = new List<EmailMessage>();
        private string _folderContext = string.Empty;
        private bool _disposed;

        [ObservableProperty]
        private ObservableCollection<AiChatMessage> _messages = new ObservableCollection<AiChatMessage>();

        [ObservableProperty]
        private string _userInput = string.Empty;

        [ObservableProperty]
        private bool _isStreaming;

        [ObservableProperty]
        private string _emailContext = string.Empty;

        [ObservableProperty]
        private string _contextLabel = string.Empty;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        /// <summary>
        /// A computed property gets no change notification of its own, so OnIsStreamingChanged
        /// raises it.
        /// </summary>
        public bool CanSend => !IsStreaming;

        public AiChatViewModel(IClaudeAiService ai, IDatabaseService db, ITextEmbeddingService embeddingService, IVectorMemoryStore vectorStore)
        {
            _ai = ai;
            _db = db;
            _embeddingService = embeddingService;
            _vectorStore = vectorStore;
            RefreshContextLabel();
        }

        /// <summary>
        /// Without this hook, buttons bound to CanSend would stay disabled after streaming ends.
        /// </summary>
        partial void OnIsStreamingChanged(bool value)
        {
            OnPropertyChanged(nameof(CanSend));
        }

        /// <summary>
        /// A null visible list becomes empty, and a null folder becomes an empty string, which
        /// DisplayFolderName shows as "current folder".
        /// </summary>
        public void SetMailContext(EmailMessage selectedEmail, IEnumerable<EmailMessage> visibleEmails, string folder)
        {
            _selectedEmailContext = selectedEmail;
            _visibleEmailContext = visibleEmails?.Take(MaxVisibleEmails).ToList() ?? new List<EmailMessage>();
            _folderContext = folder ?? string.Empty;
            _sessionState.UpdateMailboxContext(_selectedEmailContext, _visibleEmailContext, _folderContext);
            EmailContext = BuildStaticMailContext();
            RefreshContextLabel();
        }

        [RelayCommand]
        private async Task SendMessageAsync()
        {
            // Blank or whitespace-only input does nothing: no message is added and streaming never
            // starts.
            if (string.IsNullOrWhiteSpace(UserInput))
            {
                return;
            }

            var prompt = UserInput.Trim();
            var userMessage = new AiChatMessage
            {
                Role = "user",
                Content = prompt
            };
            Messages.Add(userMessage);
            // The question is appended before the snapshot below, so the history sent to the
            // service ends with it. The id is captured before any await so a reset during
            // streaming can be detected afterward.
            _sessionState.Append(userMessage);
            var sessionId = _sessionState.SessionId;
            UserInput = string.Empty;
            IsStreaming = true;

            var assistantMessage = new AiChatMessage
            {
                Role = "assistant",
                Content = string.Empty
            };
            // The empty assistant placeholder is shown at once but is not added to the session
            // yet.
            Messages.Add(assistantMessage);

            try
            {
                // The context is rebuilt for each prompt so that the search sections match the
                // question. This replaces the static context set by SetMailContext.
                EmailContext = await BuildMailContextAsync(prompt);
                RefreshContextLabel();

                var history = _sessionState.Snapshot().Messages;
                // An empty context is passed as null. The default token means the stream cannot be
                // cancelled from here.
                await foreach (var chunk in _ai.ChatStreamAsync(history, string.IsNullOrWhiteSpace(EmailContext) ? null : EmailContext, default))
                {
                    assistantMessage.Content += chunk;
                    // Assigning through the indexer makes the ObservableCollection raise a replace
                    // notification for the new text. The local then points at the new instance so
                    // the next chunk's IndexOf finds it. If the chat was cleared mid-stream, idx
                    // is -1 and chunks keep accumulating without being shown.
                    var idx = Messages.IndexOf(assistantMessage);
                    if (idx >= 0)
                    {
                        Messages[idx] = new AiChatMessage
                        {
                            Role = assistantMessage.Role,
                            Content = assistantMessage.Content,
                            Timestamp = assistantMessage.Timestamp
                        };
                        assistantMessage = Messages[idx];
                    }
                }

                // Only a fully streamed answer enters session memory; a failed or partial answer
                // stays out of later history, and so does an answer whose session was cleared or
                // closed while it streamed.
                if (_sessionState.SessionId == sessionId)
                {
                    _sessionState.Append(assistantMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AI chat stream failed");
                // The error text goes only into the on-screen message. The session append above
                // was skipped, so later history never contains it.
                assistantMessage.Content = $"Error: {ex.Message}";
                StatusMessage = ex.Message;
            }
            finally
            {
                // Runs on success and on failure, so sending is always enabled again.
                IsStreaming = false;
            }
        }

        [RelayCommand]
        private void ClearChat()
        {
            // Clears the screen and starts a new session id with a safe point. The mailbox context
            // is then restored so the new session still knows the selection, and the label shows
            // the new id.
            Messages.Clear();
            UserInput = string.Empty;
            _sessionState.Reset(createSafePoint: true);
            _sessionState.UpdateMailboxContext(_selectedEmailContext, _visibleEmailContext, _folderContext);
            EmailContext = BuildStaticMailContext();
            RefreshContextLabel();
        }

        public void CloseSession()
        {
            // Same steps as ClearChat, exposed publicly for closing the chat panel.
            Messages.Clear();
            UserInput = string.Empty;
            _sessionState.Reset(createSafePoint: true);
            _sessionState.UpdateMailboxContext(_selectedEmailContext, _visibleEmailContext, _folderContext);
            EmailContext = BuildStaticMailContext();
            RefreshContextLabel();
        }

        private async Task<string> BuildMailContextAsync(string question)
        {
            // The header carries the current session id and tells the model which sources follow
            // and how to handle missing facts.
            var contextParts = new List<string>
            {
                "Mailbox context for Meridian Mail AI:\n" +
                $"- Active session id: {_sessionState.Snapshot().SessionId}\n" +
                "- Use selected mail, visible list, semantic memory hits, cached search matches, and recent mailbox index.\n" +
                "- If a fact is missing, say the mailbox cache may need more sync time instead of inventing details."
            };
            // Keys have the form "folder:uid" and are compared without regard to case. They let
            // the search sections skip the selected and visible emails.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (_selectedEmailContext != null)
            {
                // The selected email is marked first and gets the long body limit, so it is the
                // most detailed item in the context.
                MarkSeen(seen, _selectedEmailContext);
                contextParts.Add("Selected email:\n" + FormatDetailedEmail(_selectedEmailContext, MaxSelectedBodyChars));
                var sender = FormatKnownSenderProfile(_selectedEmailContext.FromAddress);
                if (!string.IsNullOrWhiteSpace(sender))
                {
                    contextParts.Add("Known sender profile:\n" + sender);
                }
            }

            if (_visibleEmailContext.Count > 0)
            {
                foreach (var email in _visibleEmailContext)
                {
                    MarkSeen(seen, email);
                }

                contextParts.Add($"Visible emails in {DisplayFolderName(_folderContext)}:\n" +
                    string.Join("\n", _visibleEmailContext.Select(FormatEmailSummary)));
            }

            // Sections are added in this order: selected, visible, semantic, cached search,
            // recent. The semantic and cached results are filtered by seen but not added to it, so
            // one email can appear in more than one of the last three sections.
            var semanticMatches = await SearchSemanticMailboxAsync(question, seen);
            if (semanticMatches.Count > 0)
            {
                contextParts.Add("Semantic long-term memory matches:\n" +
                    string.Join("\n\n", semanticMatches.Select(FormatVectorMatch)));
            }

            var cachedMatches = SearchCachedMailbox(question, seen);
            if (cachedMatches.Count > 0)
            {
                contextParts.Add("Relevant cached mailbox matches:\n" +
                    string.Join("\n\n", cachedMatches.Select(email => FormatDetailedEmail(email, MaxPreviewChars))));
            }

            var recent = GetRecentCachedEmails(seen);
            if (recent.Count > 0)
            {
                contextParts.Add("Recent cached mailbox index:\n" +
                    string.Join("\n", recent.Select(FormatEmailSummary)));
            }

            // Each section is separated by a "---" line, and empty sections are simply absent.
            return string.Join("\n\n---\n\n", contextParts);
        }

        /// <summary>
        /// Builds a lighter context without any mailbox or vector search; only the sender contact
        /// lookup touches the database. It also does not mark seen emails, and it cuts the selected
        /// body to the short preview limit.
        /// </summary>
        private string BuildStaticMailContext()
        {
            var contextParts = new List<string>
            {
                "Mailbox context for Meridian Mail AI:\n" +
                $"- Active session id: {_sessionState.Snapshot().SessionId}\n" +
                "- Conversation memory stays in-session only and is dumped on close for safety."
            };

            if (_selectedEmailContext != null)
            {
                contextParts.Add("Selected email:\n" + FormatDetailedEmail(_selectedEmailContext, MaxPreviewChars));
                var sender = FormatKnownSenderProfile(_selectedEmailContext.FromAddress);
                if (!string.IsNullOrWhiteSpace(sender))
                {
                    contextParts.Add("Known sender profile:\n" + sender);
                }
            }

            if (_visibleEmailContext.Count > 0)
            {
                contextParts.Add($"Visible emails in {DisplayFolderName(_folderContext)}:\n" +
                    string.Join("\n", _visibleEmailContext.Select(FormatEmailSummary)));
            }

            return string.Join("\n\n---\n\n", contextParts);
        }

        private async Task<List<VectorSearchMatch>> SearchSemanticMailboxAsync(string question, HashSet<string> seen)
        {
            // Questions under three characters after trimming skip the search; for example, "ok"
            // returns an empty list.
            if (string.IsNullOrWhiteSpace(question) || question.Trim().Length < 3)
            {
                return new List<VectorSearchMatch>();
            }

            try
            {
                var embedding = await _embeddingService.CreateEmbeddingAsync(question);
                // Asks for 24 candidates so that up to 12 remain after removing emails already
                // shown. On any failure the method logs and returns empty, so the chat still
                // proceeds.
                var matches = await _vectorStore.SearchAsync(embedding, 24);
                return matches
                    .Where(match => !seen.Contains(VectorKey(match.Payload)))
                    .Take(MaxSemanticEmails)
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed semantic mailbox search for AI context");
                return new List<VectorSearchMatch>();
            }
        }

        private List<EmailMessage> SearchCachedMailbox(string question, HashSet<string> seen)
        {
            if (string.IsNullOrWhiteSpace(question) || question.Trim().Length < 3)
            {
                return new List<EmailMessage>();
            }

            try
            {
                // Fetches up to 40 matches and keeps at most 20 that are not already in seen. A
                // database error yields an empty section instead of a failed send.
                return _db.SearchEmails(question, null, 40)
                    .Where(email => !seen.Contains(EmailKey(email)))
                    .Take(MaxRelevantEmails)
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to search cached mailbox for AI context");
                return new List<EmailMessage>();
            }
        }

        private List<EmailMessage> GetRecentCachedEmails(HashSet<string> seen)
        {
            try
            {
                // Keeps at most 45 of the returned emails that are not in seen. The recent index
                // therefore fills in what the selection and visible list did not cover.
                return _db.GetRecentEmails(90)
                    .Where(email => !seen.Contains(EmailKey(email)))
                    .Take(MaxRecentEmails)
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load recent cached emails for AI context");
                return new List<EmailMessage>();
            }
        }

        private void RefreshContextLabel()
        {
            var count = SafeEmailCount();
            var sessionId = _sessionState.Snapshot().SessionId;
            // Only the last eight characters of the session id are shown in the label.
            var compactSessionId = sessionId[^8..];
            var selected = _selectedEmailContext == null ? string.Empty : "selected + ";
            // When the count is zero, including after a database error, the label falls back to
            // the "ready" text.
            ContextLabel = count > 0
                ? $"Mailbox AI: {selected}{count} cached emails searchable · session {compactSessionId}"
                : $"Mailbox AI ready · session {compactSessionId}";
        }

        private int SafeEmailCount()
        {
            try
            {
                // Any exception counts as zero, so building the label never throws because of the
                // database.
                return _db.GetEmailCount();
            }
            catch
            {
                return 0;
            }
        }

        private string FormatKnownSenderProfile(string email)
        {
            try
            {
                // Lines follow a fixed order and blank fields are skipped. If the contact is
                // unknown or every field is blank, the result is empty and the caller omits the
                // section.
                var contact = _db.GetContactByEmail(email);
                if (contact == null)
                {
                    return string.Empty;
                }

                var lines = new List<string>();
                if (!string.IsNullOrWhiteSpace(contact.Name)) lines.Add("Name: " + contact.Name);
                if (!string.IsNullOrWhiteSpace(contact.JobTitle)) lines.Add("Title: " + contact.JobTitle);
                if (!string.IsNullOrWhiteSpace(contact.Company)) lines.Add("Company: " + contact.Company);
                if (!string.IsNullOrWhiteSpace(contact.Signature)) lines.Add("Signature:\n" + contact.Signature);
                return string.Join("\n", lines);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not load contact profile for AI context {Email}", email);
                return string.Empty;
            }
        }

        private static string FormatDetailedEmail(EmailMessage email, int bodyLimit)
        {
            // Uses the same text choice as summaries, but with the caller's limit: 4500 characters
            // for a selected email on send, 420 elsewhere.
            var body = Truncate(BestEmailText(email), bodyLimit);
            return $"Subject: {email.Subject}\n" +
                   $"From: {email.FromName} <{email.FromAddress}>\n" +
                   $"To: {email.ToAddresses}\n" +
                   $"Cc: {email.CcAddresses}\n" +
                   $"Date: {email.Date:f}\n" +
                   $"Folder: {DisplayFolderName(email.Folder)}\n" +
                   $"Read: {email.IsRead}\n" +
                   $"Starred: {email.IsStarred}\n" +
                   $"Has attachments: {email.HasAttachments}\n" +
                   $"Content: {body}";
        }

        private static string FormatEmailSummary(EmailMessage email)
        {
            // Produces one line per email with a 160-character snippet, for the visible and recent
            // lists.
            var snippet = Truncate(BestEmailText(email), 160);
            return $"- {email.Date:g} | {DisplayFolderName(email.Folder)} | {email.FromName} <{email.FromAddress}> | {email.Subject} | {snippet}";
        }

        private static string FormatVectorMatch(VectorSearchMatch match)
        {
            var payload = match.Payload;
            // Takes the preview from the payload's stored body text, cut to 180 characters, and
            // lists attachment file names or "none".
            var preview = Truncate(payload.BodyText, 180);
            return $"- score {match.Score:F3} | {payload.Date:g} | {DisplayFolderName(payload.Folder)} | {payload.FromName} <{payload.FromAddress}> | {payload.Subject}\n" +
                   $"  Thread: {payload.ThreadId}\n" +
                   $"  To: {string.Join(", ", payload.ToAddresses)}\n" +
                   $"  Attachments: {(payload.Attachments.Count == 0 ? "none" : string.Join(", ", payload.Attachments.Select(att => att.FileName)))}\n" +
                   $"  Context: {payload.ImplicitContext}\n" +
                   $"  Preview: {preview}";
        }

        private static void MarkSeen(HashSet<string> seen, EmailMessage email)
            => seen.Add(EmailKey(email));

        /// <summary>
        /// This key and VectorKey use the same "folder:uid" format, so stored payloads match emails
        /// marked as seen.
        /// </summary>
        private static string EmailKey(EmailMessage email)
            => $"{email.Folder}:{email.Uid}";

        private static string VectorKey(EmailMemoryPayload payload)
            => $"{payload.Folder}:{payload.Uid}";

        private static string DisplayFolderName(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return "current folder";
            }

            // "INBOX" in any case is shown as "Inbox"; other folder names pass through unchanged.
            return folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "Inbox" : folder;
        }

        private static string BestEmailText(EmailMessage email)
        {
            // Prefers plain text, then stripped HTML, then the snippet. Whitespace-only bodies
            // count as missing.
            if (!string.IsNullOrWhiteSpace(email.BodyText))
            {
                return email.BodyText;
            }

            if (!string.IsNullOrWhiteSpace(email.BodyHtml))
            {
                return StripHtml(email.BodyHtml);
            }

            return email.Snippet;
        }

        private static string StripHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            // Line break tags become newlines before all other tags are removed; otherwise those
            // breaks would vanish with the tags.
            var text = Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]+>", string.Empty);
            // Entities are decoded last, so an encoded "&lt;b&gt;" remains text instead of being
            // removed as a tag.
            return WebUtility.HtmlDecode(text).Trim();
        }

        private static string Truncate(string text, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Over the limit, the text is cut and "..." is appended; for example, 500 characters
            // at a limit of 420 become 423. Null or whitespace-only input returns an empty string.
            return text.Length <= maxChars ? text : text[..maxChars] + "...";
        }

        public void Dispose()
        {
            // Calling Dispose twice releases the session only once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _sessionState.Dispose();
        }
    }
}
