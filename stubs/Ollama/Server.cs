// Stand-in for a local Ollama server, for ZalleTor's AIClient: api/version, api/tags, api/pull and
// streamed api/chat, answering from the document in the system message instead of running a model.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ollama;

public static class Server
{
    /// <summary>`--urls http://127.0.0.1:PORT [model ...]`: serves until stopped, holding the models named.</summary>
    public static void Main(string[] args)
    {
        var url = "http://127.0.0.1:11500";
        var models = new List<string>();
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--urls" && i + 1 < args.Length) url = args[++i];
            else models.Add(args[i]);
        var app = Build(url, models);
        app.Run();
    }

    /// <summary>Builds and starts the server on url (port 0 takes a free one; read it back from Urls).</summary>
    public static WebApplication Start(string url, params string[] models)
    {
        var app = Build(url, models);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    static WebApplication Build(string url, IEnumerable<string> models)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        // Models held, by name, with the time they were pulled.
        var held = new ConcurrentDictionary<string, DateTime>(models.Select(m => KeyValuePair.Create(m, DateTime.UtcNow)));

        app.MapGet("/api/version", () => Results.Json(new { version = "0.12.0" }));

        app.MapGet("/api/tags", () => Results.Json(new
        {
            models = held.OrderBy(m => m.Key).Select(m => new
            {
                name = m.Key, model = m.Key, modified_at = m.Value, size = Size(m.Key), digest = Digest(m.Key),
            }),
        }));

        app.MapPost("/api/pull", async (HttpContext ctx) =>
        {
            // Like Ollama, the body is read as JSON whatever its content type.
            var req = await Body<PullRequest>(ctx);
            var name = req.Model ?? req.Name ?? "";
            ctx.Response.ContentType = "application/x-ndjson";
            // An untagged name fails here, while Ollama pulls it as :latest.
            await Line(ctx, new { status = "pulling manifest" });
            // Known names are those of the form name:tag, as in AIClient's suggested list.
            if (!Regex.IsMatch(name, "^[a-z0-9][a-z0-9._-]*:[a-z0-9._-]+$"))
            {
                await Line(ctx, new { error = "pull model manifest: file does not exist" });
                return;
            }
            // Nothing is downloaded, unlike Ollama: size and digest come from the name alone.
            long total = Size(name);
            var digest = Digest(name);
            for (int step = 0; step <= 4; step++)
                await Line(ctx, new { status = $"pulling {digest[7..19]}", digest, total, completed = total * step / 4 });
            await Line(ctx, new { status = "verifying sha256 digest" });
            await Line(ctx, new { status = "writing manifest" });
            held[name] = DateTime.UtcNow;
            await Line(ctx, new { status = "success" });
        });

        app.MapPost("/api/chat", async (HttpContext ctx) =>
        {
            var req = await Body<ChatRequest>(ctx);
            var model = req.Model ?? "";
            if (!held.ContainsKey(model))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.WriteAsJsonAsync(new { error = $"model \"{model}\" not found, try pulling it first" });
                return;
            }
            var messages = req.Messages ?? [];
            var system = messages.LastOrDefault(m => m.Role == "system")?.Content ?? "";
            var question = messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
            ctx.Response.ContentType = "application/x-ndjson";
            // No model runs: the reply is the best-matching document lines, streamed word by word.
            foreach (var piece in Regex.Split(Answer(system, question), @"(?<=\s)"))
                if (piece.Length > 0)
                    await Line(ctx, new { model, created_at = DateTime.UtcNow, message = new { role = "assistant", content = piece }, done = false });
            await Line(ctx, new { model, created_at = DateTime.UtcNow, message = new { role = "assistant", content = "" }, done = true, done_reason = "stop" });
        });
        return app;
    }

    /// <summary>The document lines (after a [Page N] marker) sharing the most words with the question, each with its marker.</summary>
    static string Answer(string system, string question)
    {
        var asked = Words(question);
        var best = new List<string>();
        int top = 0;
        string? page = null;
        foreach (var raw in system.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("----- DOCUMENT END")) break;
            if (Regex.IsMatch(line, @"^\[Page \d+\]$")) { page = line; continue; }
            if (page is null || line.Length == 0) continue;
            int score = Words(line).Count(asked.Contains);
            if (score == 0 || score < top) continue;
            if (score > top) { top = score; best.Clear(); }
            best.Add($"{page} {line}");
        }
        return best.Count == 0 ? "The document does not say." : string.Join("\n", best);
    }

    static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Select(m => m.Value).ToHashSet();

    static async Task<T> Body<T>(HttpContext ctx) =>
        (await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, JsonSerializerOptions.Web, ctx.RequestAborted))!;

    static async Task Line(HttpContext ctx, object value)
    {
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(value) + "\n");
        await ctx.Response.Body.FlushAsync();
    }

    static long Size(string name) => name.Length * 1_048_576L;

    static string Digest(string name) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)));

    public sealed record PullRequest(string? Model, string? Name);
    public sealed record ChatMessage(string Role, string Content);
    public sealed record ChatRequest(string? Model, List<ChatMessage>? Messages);
}
