/*
 * Exercises the AI chat and its vector memory end to end. Emails pass through EmailIngestionWorker
 * into a VectorMemoryStore, and AiChatViewModel searches that store to put the closest matches
 * into the system prompt of a streamed request to the test server. The test reads back that
 * server's last request body and request count. Ingestion runs in the background, so each test
 * polls the store, up to 100 rounds of 50 ms (about five seconds), before asserting. Further tests
 * cover the on-disk safe points that let batches survive a stop, memory of an opened message
 * across a folder reload, and replacement by document ID.
 */
using System.Collections.Specialized;
using System.Text.Json.Nodes;
using MeridianMail.Models;
using MeridianMail.Services.AI;
using MeridianMail.Services.AI.Memory;
using MeridianMail.Services.Auth;
using MeridianMail.Services.Email;
using MeridianMail.Services.License;
using MeridianMail.Services.Storage;
using MeridianMail.ViewModels;

namespace MeridianMail.Tests;

public class AiChatTests : AiTestEnvironment
{
    [Fact]
    public async Task ChatStreamsTheReplyWithTheSemanticMatchInContextAndClearStartsANewSession()
    {
        // A random token in one subject lets the system prompt be searched for exactly that email.
        var token = Guid.NewGuid().ToString("N");
        using var db = new DatabaseService();
        db.Initialize();
        var embeddings = new HashedEmbeddingService();
        var store = new VectorMemoryStore();
        using var worker = new EmailIngestionWorker(embeddings, store);
        worker.EnqueueSnapshot(
        [
            new() { Uid = 1, Subject = "Team lunch", FromName = "Dan", FromAddress = "dan@example.test", BodyText = "Lunch on Friday at noon in the canteen.", Date = DateTimeOffset.Now },
            new() { Uid = 2, Subject = $"Kayak rental {token}", FromName = "Carol", FromAddress = "carol@example.test", BodyText = "The kayak rental at the lake costs 40 euros per day.", Date = DateTimeOffset.Now }
        ], "INBOX", "test");
        var question = await embeddings.CreateEmbeddingAsync("kayak rental lake price");
        // Waits until both snapshot emails are searchable; after 100 rounds it gives up and leaves
        // the assertions to fail.
        for (var i = 0; i < 100 && (await store.SearchAsync(question, 5)).Count < 2; i++)
            await Task.Delay(50);

        using var vm = new AiChatViewModel(new ClaudeAiService(new LicenseService(new SettingsService())), db, embeddings, store);
        var firstLabel = vm.ContextLabel;
        // Whitespace-only input must be ignored: no message is added and no request reaches the
        // server.
        vm.UserInput = "   ";
        await vm.SendMessageCommand.ExecuteAsync(null);
        Assert.Empty(vm.Messages);
        Assert.Equal(0, Server.RequestCount);

        var updates = 0;
        var clearMidStream = false;
        vm.Messages.CollectionChanged += (_, e) =>
        {
            // Streamed chunks show up as in-place replacements of the reply message, so more than
            // one replacement means the answer arrived in parts.
            if (e.Action == NotifyCollectionChangedAction.Replace) updates++;
            // Clear clicked once the answer's placeholder is shown, before its text has arrived.
            if (clearMidStream && e.NewItems?[0] is AiChatMessage { Role: "assistant" })
            {
                // The flag is reset before clearing, so later collection events, including those
                // raised by the clear itself, do not clear again.
                clearMidStream = false;
                vm.ClearChatCommand.Execute(null);
            }
        };
        vm.UserInput = "What does the kayak rental at the lake cost?";
        await vm.SendMessageCommand.ExecuteAsync(null);

        Assert.Equal(["user", "assistant"], vm.Messages.Select(m => m.Role));
        Assert.Equal("Stand-in reply to: What does the kayak rental at the lake cost?", vm.Messages[1].Content);
        Assert.True(updates > 1, "the reply arrives in several streamed chunks");
        var sent = JsonNode.Parse(Server.LastRequestBody!)!;
        Assert.True(sent["stream"]!.GetValue<bool>());
        var system = sent["system"]!.GetValue<string>();
        var semantic = system.IndexOf("Semantic long-term memory matches:");
        // The index order checks the ranking: the heading comes first, then the token's email,
        // then the lunch email.
        Assert.True(semantic >= 0 && semantic < system.IndexOf(token) && system.IndexOf(token) < system.IndexOf("Team lunch"),
            "the closest email heads the semantic matches sent as context");

        vm.ClearChatCommand.Execute(null);
        Assert.Empty(vm.Messages);
        // A changed ContextLabel marks that a new session began.
        Assert.NotEqual(firstLabel, vm.ContextLabel);

        // An answer still streaming when the chat is cleared stays out of the new session's history.
        clearMidStream = true;
        vm.UserInput = "Where is the lake?";
        // This send's assistant placeholder trips the handler, which clears the chat while the
        // answer is still streaming.
        await vm.SendMessageCommand.ExecuteAsync(null);
        vm.UserInput = "And the price?";
        await vm.SendMessageCommand.ExecuteAsync(null);
        // The follow-up request must carry only its own user message, because the previous
        // exchange belonged to the cleared session.
        Assert.Single(JsonNode.Parse(Server.LastRequestBody!)!["messages"]!.AsArray());
    }

    [Fact]
    public async Task EveryBatchKeepsASafePointThroughAFullQueueAndAStopAndIsRecoveredPastABrokenOne()
    {
        // Folder where the worker keeps one safe-point file per batch.
        var safePoints = Path.Combine(DataHome, "MeridianMail", "memory-safe-point");
        var store = new VectorMemoryStore();
        // Because HeldEmbeddingService never completes, no batch finishes and every batch stays
        // pending.
        var worker = new EmailIngestionWorker(new HeldEmbeddingService(), store);
        for (uint uid = 1; uid <= 40; uid++)
            worker.EnqueueSnapshot([new() { Uid = uid, Subject = $"Note {uid}", FromAddress = "dan@example.test", BodyText = "Notes." }], "INBOX", "test");
        // Two batches are held by the consumers and 32 wait in the queue; the rest go to disk.
        for (var i = 0; i < 100 && Directory.GetFiles(safePoints).Length < 8; i++)
            await Task.Delay(50);
        // Disposing must leave a safe point for every batch, whether it was held, queued or
        // already on disk, so all 40 files exist afterwards.
        worker.Dispose();
        Assert.Equal(40, Directory.GetFiles(safePoints).Length);

        // An unterminated JSON file sits among the valid ones and must not stop their recovery.
        File.WriteAllText(Path.Combine(safePoints, "broken.json"), "{\"batchId\":\"broken\",\"emails\":[");
        // A start queues at most 32 recovered batches; the next start takes the rest.
        for (var start = 0; start < 2; start++)
        {
            using var restarted = new EmailIngestionWorker(new HashedEmbeddingService(), store);
            // A zero query vector with a limit of 50 counts every stored note. The first start is
            // waited on until it reaches 32 and the second until it reaches 40.
            for (var i = 0; i < 100 && (await store.SearchAsync(new float[384], 50)).Count < (start == 0 ? 32 : 40); i++)
                await Task.Delay(50);
        }
        // All 40 notes end up stored exactly once, and the broken file adds nothing.
        Assert.Equal(40, (await store.SearchAsync(new float[384], 50)).Count);
    }

    /// <summary>Embeds nothing until cancelled, so that batches pile up in the queue.</summary>
    private sealed class HeldEmbeddingService : ITextEmbeddingService
    {
        public async ValueTask<float[]> CreateEmbeddingAsync(string text, CancellationToken ct = default)
        {
            // Only cancellation ends this wait, and it does so by throwing, so the return is never
            // reached.
            await Task.Delay(Timeout.Infinite, ct);
            return [];
        }
    }

    [Fact]
    public async Task AnOpenedMessageIsRememberedWithItsBodyAcrossAFolderReload()
    {
        // A folder made afresh with fixed text, so that the hashed embeddings rank the same in every run.
        const string trip = "Weekend trip";
        using (var client = await MailServer.ConnectAsync("alice"))
        {
            // The root folder comes from the first personal namespace, and Trips is created
            // directly beneath it.
            var root = client.GetFolder(client.PersonalNamespaces[0]);
            if ((await root.GetSubfoldersAsync()).FirstOrDefault(f => f.Name == "Trips") is { } old)
                await old.DeleteAsync();
            await root.CreateAsync("Trips", true);
        }
        await MailServer.AppendAsync("alice", MailServer.Message("dora@example.test", MailServer.Address("alice"), trip, "The catamaran leaves from the north marina at nine."), "Trips");
        await MailServer.AppendAsync("alice", MailServer.Message("erik@example.test", MailServer.Address("alice"), "Which date suits you", "Friday?"), "Trips");
        using var db = new DatabaseService();
        var settings = new SettingsService();
        var google = new GoogleOAuthStandIn();
        using var imap = new ImapService(google);
        // The same imap instance is given to the setup view model and later to the inbox, so the
        // inbox works over the connection this sign-in makes.
        var setup = new AccountSetupViewModel(imap, new SmtpService(google), google, settings, db);
        MailServer.Fill(setup, "alice", MailServer.Password("alice"));
        await setup.ConnectCommand.ExecuteAsync(null);
        var embeddings = new HashedEmbeddingService();
        var store = new VectorMemoryStore();
        using var worker = new EmailIngestionWorker(embeddings, store);
        var ai = new ClaudeAiService(new LicenseService(settings));
        var inbox = new InboxViewModel(imap, new SmtpService(google), db, settings, ai, worker, setup);

        await inbox.ChangeFolderCommand.ExecuteAsync("Trips");
        // Selecting the message opens it and loads its body; the reload that follows must keep
        // that body as the preview.
        await inbox.SelectEmailCommand.ExecuteAsync(inbox.Emails.Single(e => e.Subject == trip));
        await inbox.LoadEmailsCommand.ExecuteAsync(null);
        Assert.StartsWith("The catamaran", inbox.Emails.Single(e => e.Subject == trip).PreviewText);

        // The reload's batch is the last one that reaches the memory.
        var question = await embeddings.CreateEmbeddingAsync("catamaran marina");
        // Waits for the memory entry written by the reload, which is marked folder-load and must
        // carry the body text.
        for (var i = 0; i < 100 && !(await store.SearchAsync(question, 50)).Any(m => m.Payload.Subject == trip && m.Payload.Source == "folder-load" && m.Payload.BodyText.Length > 0); i++)
            await Task.Delay(50);

        using var chat = new AiChatViewModel(ai, db, embeddings, store);
        chat.UserInput = "Which marina does the catamaran leave from?";
        await chat.SendMessageCommand.ExecuteAsync(null);
        var system = JsonNode.Parse(Server.LastRequestBody!)!["system"]!.GetValue<string>();
        var semantic = system.IndexOf("Semantic long-term memory matches:");
        Assert.True(semantic >= 0);
        // Splitting on blank lines keeps only the block after the heading, so the trip email must
        // be among the first group of semantic matches.
        Assert.Contains(trip, system[semantic..].Split("\n\n")[0]);
    }

    [Fact]
    public async Task MemoryIsReplacedByDocumentIdAndKeptOnDisk()
    {
        // Builds a document that has only an ID, a subject and an embedding.
        static EmailMemoryVectorDocument Doc(string id, string subject, params float[] embedding)
            => new() { Payload = new() { DocumentId = id, Subject = subject }, Embedding = embedding };
        var store = new VectorMemoryStore();
        // Two upserts run concurrently, and neither may be lost.
        await Task.WhenAll(
            store.UpsertAsync(Doc("INBOX:1", "old", 1, 0)),
            store.UpsertAsync(Doc("INBOX:2", "other", 0.6f, 0.8f)));
        // Reuses the first ID, so it replaces the old entry instead of adding a third.
        await store.UpsertAsync(Doc("INBOX:1", "new", 0, 1));

        // A new store instance must read the documents back from disk. The query [0,2] scores 1.0
        // against [0,1], and against [0.6,0.8] it scores (0·0.6+2·0.8)/(2·1) = 0.8. The replaced
        // [1,0] entry would have scored 0.
        var matches = await new VectorMemoryStore().SearchAsync([0, 2], 5);
        Assert.Equal(["new", "other"], matches.Select(m => m.Payload.Subject));
        Assert.Equal(1.0, matches[0].Score, 6);
        Assert.Equal(0.8, matches[1].Score, 6);
    }
}
