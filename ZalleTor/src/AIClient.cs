using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace ZalleTor;

/// <summary>
/// Talks to a local Ollama server (https://ollama.com). Everything stays on the
/// machine: Branetec downloads models over Ollama's own API and streams chat back
/// without anything leaving the PC.
/// </summary>
public sealed class AIClient
{
    /// <summary>Opened when Ollama is not installed.</summary>
    public const string DownloadPage = "https://ollama.com/download";

    /// <summary>Opened when the installed Ollama is too old for the chosen model.</summary>
    public const string LibraryPage = "https://ollama.com/library";

    /// <summary>
    /// This client is shared by all instances for status checks, model lists and chat. Downloads
    /// use the separate client below.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };

    // Pulls can sit on one line of progress output for far longer than 10 minutes while they unpack
    // gigabytes, so the request itself must never time out; the UI can always cancel it instead.
    static readonly HttpClient pullHttp = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>Models Branetec suggests, recommended first.</summary>
    public static readonly IReadOnlyList<Suggested> SuggestedModels =
    [
        new("qwen3:4b", "Qwen 3 4B", "2.5 GB", "Recommended. Good answers on most PCs with 8 GB of memory."),
        new("llama3.2:3b", "Llama 3.2 3B", "2.0 GB", "Smallest and fastest. For older or low-memory PCs."),
        new("gemma4:12b", "Gemma 4 12B", "8.0 GB", "Best answers. Needs 16 GB of memory or more."),
    ];

    /// <summary>A model Branetec knows how to download in one click.</summary>
    public sealed record Suggested(string Tag, string Name, string Size, string Note);

    public Uri BaseUrl { get; }
    /// <summary>The model used for chat; empty until one is picked.</summary>
    public string Model { set; get; }

    /// <summary>No default model: what to chat with is always chosen from what is installed.</summary>
    public AIClient(string model = "", string? baseUrl = null)
    {
        // An empty model name is allowed here. It must be set before ChatAsync, since it is sent
        // as given.
        Model = model;
        BaseUrl = new Uri(baseUrl ?? DefaultBaseUrl());
    }

    /// <summary>`OLLAMA_HOST` as Ollama itself reads it (it may be just a host or a full address); the
    /// local loopback address plus Ollama's default port when unset.</summary>
    public static string DefaultBaseUrl()
    {
        var host = Environment.GetEnvironmentVariable("OLLAMA_HOST")?.Trim();
        if (string.IsNullOrEmpty(host))
            return "http://127.0.0.1:11434/";
        if (!host.Contains("://"))
            host = "http://" + host;
        // "Listen on every interface" (0.0.0.0 or ::) on the server's side is reached at 127.0.0.1
        // from this machine, so such addresses are rewritten here.
        if (Uri.TryCreate(host, UriKind.Absolute, out var uri))
        {
            var builder = new UriBuilder(uri);
            if (uri.IsDefaultPort && !host.Contains($":{uri.Port}"))
                builder.Port = 11434;
            // The IPv6 wildcard may come back with or without brackets, so both spellings are
            // matched.
            if (builder.Host is "0.0.0.0" or "::" or "[::]")
                builder.Host = "127.0.0.1";
            return builder.Uri.ToString();
        }
        // A value that still does not parse falls back to the default local address, so the
        // constructor never receives an unusable string.
        return "http://127.0.0.1:11434/";
    }

    /// <summary>True when an Ollama server answers at the address.</summary>
    public async Task<bool> IsRunningAsync(CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A server that accepts the connection but never answers still counts as not running
            // after 3 seconds.
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            using var resp = await http.GetAsync(new Uri(BaseUrl, "api/version"), cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false; // timed out
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>Models available locally, sorted by name; embedding-only models are dropped since
    /// they cannot chat.</summary>
    public async Task<List<string>> ModelsAsync(CancellationToken ct = default)
    {
        using var resp = await http.GetAsync(new Uri(BaseUrl, "api/tags"), ct);
        resp.EnsureSuccessStatusCode();
        return ParseModels(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Pure so it can be tested: the `name` of every model that can chat, sorted by name
    /// ignoring case.</summary>
    public static List<string> ParseModels(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // A model whose name contains "embed" anywhere is treated as embedding-only. Nameless
        // entries are dropped as well.
        return (from m in doc.RootElement.GetProperty("models").EnumerateArray()
                select m.GetProperty("name").GetString() ?? "" into n
                where n.Length > 0 && !n.Contains("embed", StringComparison.OrdinalIgnoreCase)
                select n)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Which model to chat with: the saved choice when it is still installed, otherwise the
    /// first suggested model that is, otherwise whatever Ollama has locally. Null when
    /// nothing is installed at all.</summary>
    public static string? Pick(IReadOnlyList<string> installed, string? saved)
    {
        // Null here means the UI has no model to chat with, and one must be downloaded first.
        if (installed.Count == 0)
            return null;
        if (!string.IsNullOrEmpty(saved) && installed.Contains(saved))
            return saved;
        // Suggestions are tried in SuggestedModels order, so the recommended model wins whenever
        // it is installed.
        foreach (var s in SuggestedModels)
        {
            // Ollama may list a model under its bare tag or with ":latest" added, so either form
            // counts as installed.
            var tag = installed.FirstOrDefault(m => m == s.Tag || m == s.Tag + ":latest");
            if (tag is not null)
                return tag;
        }
        // installed is used in the order given. When it comes from ModelsAsync, this is the first
        // model by name, ignoring case.
        return installed[0];
    }

    /// <summary>Download a model (`ollama pull` over Ollama's own API). Gigabytes, so it runs
    /// as a cancellable background task with reported progress rather than blocking the UI.</summary>
    public async Task PullAsync(string model, IProgress<PullProgress>? progress = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUrl, "api/pull"))
        {
            Content = JsonContent.Create(new { model, stream = true }),
        };
        // With ResponseHeadersRead the call returns once the headers arrive. That lets progress
        // lines be read as they are sent, instead of after the whole body is buffered.
        using var resp = await pullHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(
                ErrorText(await resp.Content.ReadAsStringAsync(ct))
                ?? $"Ollama returned HTTP {(int)resp.StatusCode} while downloading {model}.");

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var success = false;
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.Length == 0)
                continue;
            JsonDocument doc;
            // A line that is not valid JSON is skipped instead of ending the download.
            try { doc = JsonDocument.Parse(line); }
            catch { continue; }
            using (doc)
            {
                var root = doc.RootElement;
                // An error in the middle of the stream ends the download with Ollama's own
                // message.
                if (root.TryGetProperty("error", out var err))
                    throw new InvalidOperationException(err.GetString());
                var status = root.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
                double? frac = null;
                // Fraction stays null when the line has no positive total, so the UI can show the
                // status text alone. It is 0 when a total is known but nothing is completed yet.
                // With 512 of 2048 bytes completed it is 0.25, clamped to the range 0 to 1.
                if (root.TryGetProperty("total", out var tot) && tot.TryGetInt64(out var total) && total > 0)
                    frac = root.TryGetProperty("completed", out var comp) && comp.TryGetInt64(out var done)
                        ? Math.Clamp(done / (double)total, 0, 1)
                        : 0;
                progress?.Report(new PullProgress(status, frac));
                // Success is only recorded here. The loop keeps reading until the server closes
                // the stream.
                if (status == "success")
                    success = true;
            }
        }
        // The stream can close cleanly without a "success" status, for example when the server
        // stops. That case counts as a failure, so a partial download is never reported as
        // finished.
        if (!success)
            throw new InvalidOperationException($"The download of {model} stopped before it finished.");
    }

    /// <summary>Ollama's own `{"error": "..."}` text, else null.</summary>
    static string? ErrorText(string body)
    {
        try
        {
            // A body that is not JSON, or has no string error field, yields null, so callers fall
            // back to the status-code message.
            using var err = JsonDocument.Parse(body);
            return err.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    public readonly record struct PullProgress(string Status, double? Fraction);

    /// <summary>Prompt that grounds the model in the document (truncated to fit the context window).</summary>
    public static string SystemPrompt(string document, string title, int limit = 60000)
    {
        // The limit counts characters, not tokens. The truncation marker is added after the cut,
        // so the result can run slightly past the limit.
        var text = document.Length > limit ? document[..limit] + "\n[...truncated]" : document;
        return "You are Branetec AI Assistant, built into the Branetec PDF editor. Answer using only the document below. "
             + "Cite page numbers like (p. 3) when you can. Be concise. If the answer is not in the document, say so.\n\n"
             + $"Document title: {title}\n----- DOCUMENT START -----\n{text}\n----- DOCUMENT END -----";
    }

    /// <summary>The document's text, with `[Page N]` markers, ready for <see cref="SystemPrompt"/>.</summary>
    public static string PagedText(IEnumerable<string> pages)
        => string.Join("\n\n", pages.Select((p, i) => $"[Page {i + 1}]\n{p}"));

    /// <summary>Context window (tokens) for a chat: the smallest of 8192, 16384 and 32768 that holds
    /// the messages (about three characters a token) plus 2048 tokens of room for the answer,
    /// capped at 32768.</summary>
    public static int ContextFor(IEnumerable<Message> messages)
    {
        // Worked numbers: 12,000 characters give 4000 + 2048 = 6048, so 8192. 30,000 characters
        // give 12048, so 16384. 90,000 characters give 32048, so 32768, and anything larger still
        // stops at 32768.
        var estimate = messages.Sum(static m => m.Content.Length) / 3 + 2048;
        var context = 8192;
        // Doubling from 8192 can only land on 16384 or 32768, so the result is always one of the
        // three sizes.
        while (context < estimate && context < 32768)
            context *= 2;
        return context;
    }

    /// <summary>Stream a chat. Yields incremental content chunks from Ollama.</summary>
    public async IAsyncEnumerable<string> ChatAsync(IEnumerable<Message> messages, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The messages are enumerated once here. The list is then used both for the context size
        // and for the request body, and again if the request is retried.
        var list = messages.ToList();
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUrl, "api/chat"))
        {
            Content = JsonContent.Create(new
            {
                model = Model,
                stream = true,
                think = false,
                options = new { num_ctx = ContextFor(list) },
                messages = list.Select(static m => new { role = m.Role, content = m.Content }).ToArray(),
            }),
        };
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            // The retry without `think` happens only when Ollama's error text names that field.
            // Every other failure is thrown with Ollama's message, or with the status code when
            // there is no message.
            if (ErrorText(body) is { } err && err.Contains("think", StringComparison.OrdinalIgnoreCase))
            {
                await foreach (var chunk in ChatPlain(list, ct))
                    yield return chunk;
                yield break;
            }
            throw new InvalidOperationException(
                ErrorText(body) ?? $"Ollama returned HTTP {(int)resp.StatusCode} for model {Model}.");
        }
        await foreach (var line in Read(resp, ct))
            yield return line;
    }

    /// <summary>`think` is a field a newer Ollama gained and an older one rejects with an error that
    /// names it, so such requests retry once without it.</summary>
    async IAsyncEnumerable<string> ChatPlain(List<Message> list, [EnumeratorCancellation] CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUrl, "api/chat"))
        {
            Content = JsonContent.Create(new
            {
                model = Model,
                stream = true,
                options = new { num_ctx = ContextFor(list) },
                messages = list.Select(static m => new { role = m.Role, content = m.Content }).ToArray(),
            }),
        };
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                ErrorText(body) ?? $"Ollama returned HTTP {(int)resp.StatusCode} for model {Model}.");
        }
        await foreach (var line in Read(resp, ct))
            yield return line;
    }

    static async IAsyncEnumerable<string> Read(HttpResponseMessage resp, [EnumeratorCancellation] CancellationToken ct)
    {
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.Length == 0)
                continue;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(line); }
            catch { continue; }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.TryGetProperty("error", out var err))
                    throw new InvalidOperationException(err.GetString());
                // Lines without message content, and empty chunks, yield nothing.
                if (root.TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var content))
                {
                    var text = content.GetString();
                    if (!string.IsNullOrEmpty(text))
                        yield return text;
                }
                // The loop stops at the first `"done": true` line, even if the connection stays
                // open after it.
                if (root.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True)
                    break;
            }
        }
    }

    public sealed record Message(string Role, string Content);
}
