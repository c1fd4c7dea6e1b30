// Stand-in for two HTTP APIs, on 127.0.0.1:
// - the Claude Messages API (POST /v1/messages): the reply is computed from the request, the text
//   "Stand-in reply to: " followed by the last user message's text; as server-sent events
//   (message_start, content_block_start, content_block_delta text_delta chunks, content_block_stop,
//   message_delta, message_stop) when "stream" is true, else one JSON message. A request with no
//   x-api-key or anthropic-version header gets the API's 401 authentication error.
// - the licence server's API (POST /v1/licenses/activate|validate|deactivate, form fields
//   license_key, instance_name, instance_id): it always refuses, as the real API does for an
//   unknown key (404, activated/valid/deactivated false with an error text; 400 with no key).
// Test hooks: RequestCount (every request received) and LastRequestBody (the last body received).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace MeridianMail.Stubs;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requestCount;

    private StandInServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public string BaseUrl { get; }

    /// <summary>Every request received, on any path.</summary>
    public int RequestCount => Volatile.Read(ref _requestCount);

    /// <summary>The body of the last request received.</summary>
    public string? LastRequestBody { get; private set; }

    /// <summary>Starts on 127.0.0.1 at the port, or at a free one when the port is 0.</summary>
    public static StandInServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new StandInServer(port);
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
            LastRequestBody = body;
            Interlocked.Increment(ref _requestCount);
            var path = request.Url!.AbsolutePath.TrimEnd('/');

            if (request.HttpMethod == "POST" && path == "/v1/messages")
                await HandleMessagesAsync(request, response, body);
            else if (request.HttpMethod == "POST" && path.StartsWith("/v1/licenses/"))
                await HandleLicenseAsync(response, path["/v1/licenses/".Length..], body);
            else
                await WriteJsonAsync(response, 404, new JsonObject { ["error"] = "Not found" });
        }
        catch (Exception ex)
        {
            try { await WriteJsonAsync(response, 500, new JsonObject { ["error"] = ex.Message }); } catch { }
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    private static async Task HandleMessagesAsync(HttpListenerRequest request, HttpListenerResponse response, string body)
    {
        // Only the presence of both headers is checked, so any non-empty key is accepted, unlike
        // the real API, which answers 401 for a key it does not know.
        if (string.IsNullOrEmpty(request.Headers["x-api-key"]) || string.IsNullOrEmpty(request.Headers["anthropic-version"]))
        {
            await WriteJsonAsync(response, 401, new JsonObject
            {
                ["type"] = "error",
                ["error"] = new JsonObject { ["type"] = "authentication_error", ["message"] = "x-api-key and anthropic-version headers are required" }
            });
            return;
        }

        // A body that is not JSON or has no messages array throws here and gets this server's 500
        // reply, unlike the real API, which answers 400 invalid_request_error. max_tokens, which
        // the real API requires, and the system prompt are never read.
        var json = JsonNode.Parse(body)!;
        var model = json["model"]?.GetValue<string>() ?? "";
        var lastUser = json["messages"]!.AsArray().LastOrDefault(m => m?["role"]?.GetValue<string>() == "user");
        var reply = "Stand-in reply to: " + ContentText(lastUser?["content"]);
        var id = "msg_standin_" + Guid.NewGuid().ToString("N")[..12];
        // Token counts are the character count divided by four, not the real API's tokenizer
        // counts; for example, a 400-character body reports 100 input tokens.
        var usage = new JsonObject { ["input_tokens"] = body.Length / 4, ["output_tokens"] = reply.Length / 4 };

        if (json["stream"]?.GetValue<bool>() != true)
        {
            await WriteJsonAsync(response, 200, new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = reply }),
                ["stop_reason"] = "end_turn", ["stop_sequence"] = null, ["usage"] = usage
            });
            return;
        }

        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        var output = response.OutputStream;
        async Task EventAsync(string name, JsonObject data)
        {
            data["type"] = name;
            var bytes = Encoding.UTF8.GetBytes($"event: {name}\ndata: {data.ToJsonString()}\n\n");
            await output.WriteAsync(bytes);
            await output.FlushAsync();
        }

        await EventAsync("message_start", new JsonObject
        {
            ["message"] = new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                ["content"] = new JsonArray(), ["stop_reason"] = null, ["stop_sequence"] = null,
                ["usage"] = new JsonObject { ["input_tokens"] = body.Length / 4, ["output_tokens"] = 1 }
            }
        });
        await EventAsync("content_block_start", new JsonObject
        {
            ["index"] = 0, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" }
        });
        for (var i = 0; i < reply.Length; i += 16)
        {
            await EventAsync("content_block_delta", new JsonObject
            {
                ["index"] = 0,
                ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = reply.Substring(i, Math.Min(16, reply.Length - i)) }
            });
        }
        await EventAsync("content_block_stop", new JsonObject { ["index"] = 0 });
        await EventAsync("message_delta", new JsonObject
        {
            ["delta"] = new JsonObject { ["stop_reason"] = "end_turn", ["stop_sequence"] = null },
            ["usage"] = new JsonObject { ["output_tokens"] = reply.Length / 4 }
        });
        await EventAsync("message_stop", new JsonObject());
    }

    /// <summary>A message's content: a string, or an array of blocks whose text blocks are joined.</summary>
    private static string ContentText(JsonNode? content) => content switch
    {
        JsonValue value => value.GetValue<string>(),
        JsonArray blocks => string.Concat(blocks.Where(b => b?["type"]?.GetValue<string>() == "text").Select(b => b!["text"]!.GetValue<string>())),
        _ => ""
    };

    private static Task HandleLicenseAsync(HttpListenerResponse response, string action, string body)
    {
        var form = HttpUtility.ParseQueryString(body);
        var resultField = action switch
        {
            "activate" => "activated",
            "validate" => "valid",
            "deactivate" => "deactivated",
            _ => null
        };
        if (resultField is null)
            return WriteJsonAsync(response, 404, new JsonObject { ["error"] = "Not found" });
        if (string.IsNullOrWhiteSpace(form["license_key"]))
            return WriteJsonAsync(response, 400, new JsonObject { [resultField] = false, ["error"] = "The license key field is required." });
        return WriteJsonAsync(response, 404, new JsonObject
        {
            [resultField] = false,
            ["error"] = "license_key not found.",
            ["license_key"] = null,
            ["instance"] = null,
            ["meta"] = null
        });
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, JsonObject json)
    {
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
