using System.Net;
using System.Net.Sockets;
using ZalleTor;

namespace ZalleTor.Tests;

/// <summary>AIClient against the Ollama stand-in (stubs/Ollama), started on a free loopback port.</summary>
public class AIClientTests
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, and each test reads the real one back from app.Urls.
    /// </summary>
    const string AnyPort = "http://127.0.0.1:0";

    [Fact]
    public async Task IsRunning_FindsTheServerThroughOllamaHost_AndNotAClosedPort()
    {
        await using var app = Ollama.Server.Start(AnyPort);
        // "Every interface" is reached on loopback.
        Environment.SetEnvironmentVariable("OLLAMA_HOST", $"0.0.0.0:{new Uri(app.Urls.First()).Port}");
        try { Assert.True(await new AIClient().IsRunningAsync()); }
        finally { Environment.SetEnvironmentVariable("OLLAMA_HOST", null); }

        // A port that was free a moment ago and now has no listener, so IsRunningAsync should get
        // a refused connection.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Assert.False(await new AIClient("", $"http://127.0.0.1:{port}").IsRunningAsync());
    }

    [Fact]
    public async Task Models_ArePickedSavedThenSuggestedThenFirst()
    {
        await using var app = Ollama.Server.Start(AnyPort, "zeta:1b", "llama3.2:3b", "alpha:2b", "nomic-embed-text:latest");
        var models = await new AIClient("", app.Urls.First()).ModelsAsync();
        // The embedding model is dropped and the rest are sorted by name.
        Assert.Equal(["alpha:2b", "llama3.2:3b", "zeta:1b"], models);
        Assert.Equal("zeta:1b", AIClient.Pick(models, "zeta:1b"));
        // A saved name that is not installed falls back to the suggested llama3.2:3b. With
        // neither, the first model is picked, and an empty list gives null.
        Assert.Equal("llama3.2:3b", AIClient.Pick(models, "removed:1b"));
        Assert.Equal("alpha:2b", AIClient.Pick(["alpha:2b", "zeta:1b"], null));
        Assert.Null(AIClient.Pick([], "zeta:1b"));
    }

    [Fact]
    public async Task Pull_ReportsFractionsAndListsTheModel_AndFailsOnAnErrorLine()
    {
        await using var app = Ollama.Server.Start(AnyPort);
        var client = new AIClient("", app.Urls.First());
        var seen = new Sink();
        await client.PullAsync("qwen3:4b", seen);
        Assert.Null(seen.Items[0].Fraction); // "pulling manifest" has no total
        Assert.Equal([0, 0.25, 0.5, 0.75, 1], seen.Items.Where(p => p.Fraction != null).Select(p => p.Fraction!.Value));
        Assert.Equal("success", seen.Items[^1].Status);
        Assert.Equal(["qwen3:4b"], await client.ModelsAsync());

        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => client.PullAsync("nosuchmodel"));
        Assert.Contains("file does not exist", e.Message);
    }

    [Fact]
    public async Task Chat_StreamsTheMatchingPage_AndNamesAModelNotInstalled()
    {
        await using var app = Ollama.Server.Start(AnyPort, "qwen3:4b");
        var system = AIClient.SystemPrompt(AIClient.PagedText(["The cat sat on the mat.", "The invoice total is 420 euros."]), "Bill");
        List<AIClient.Message> msgs = [new("system", system), new("user", "What is the invoice total?")];
        var chunks = new List<string>();
        await foreach (var c in new AIClient("qwen3:4b", app.Urls.First()).ChatAsync(msgs))
            chunks.Add(c);
        // More than one chunk shows the reply is streamed rather than sent whole.
        Assert.True(chunks.Count > 1);
        Assert.Equal("[Page 2] The invoice total is 420 euros.", string.Concat(chunks));

        var e = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
        {
            await foreach (var _ in new AIClient("llama3.2:3b", app.Urls.First()).ChatAsync(msgs)) { }
        });
        // The error names the model that was asked for, not one that is installed.
        Assert.Contains("llama3.2:3b", e.Message);
    }

    [Fact]
    public void ParseModels_AndContextFor_FollowTheirRules()
    {
        // Embedding models and nameless entries are dropped; names sort ignoring case.
        Assert.Equal(["alpha", "Beta:1b", "zeta"], AIClient.ParseModels(
            """{"models":[{"name":"zeta"},{"name":"nomic-EMBED-text"},{"name":""},{"name":null},{"name":"Beta:1b"},{"name":"alpha"}]}"""));

        // Characters of all messages / 3 + 2048, rounded up to 8192, 16384 or 32768.
        static int Ctx(params int[] lengths) => AIClient.ContextFor(lengths.Select(n => new AIClient.Message("user", new string('x', n))));
        // 12000 / 3 + 2048 = 6048, rounded up to 8192.
        Assert.Equal(8192, Ctx(12000));
        // 18432 / 3 + 2048 = 8192 exactly, which still fits in 8192.
        Assert.Equal(8192, Ctx(9216, 9216));
        // 18435 / 3 + 2048 = 8193, one over, so the next size is 16384.
        Assert.Equal(16384, Ctx(9216, 9219));
        Assert.Equal(32768, Ctx(90000));
        // 300000 / 3 + 2048 = 102048 is capped at 32768.
        Assert.Equal(32768, Ctx(300000));
    }

    sealed class Sink : IProgress<AIClient.PullProgress>
    {
        public readonly List<AIClient.PullProgress> Items = [];
        public void Report(AIClient.PullProgress p) => Items.Add(p);
    }
}
