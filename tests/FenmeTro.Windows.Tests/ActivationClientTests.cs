/*
 * Tests ActivationClient against a local server that Serve starts; Serve is always called before
 * the client is made. The tests cover which status and URL pairs count as an active HTTPS link,
 * the JSON that register and resolve post, and how the answer is read back. They also cover how an
 * error status or a non-JSON success body becomes an exception.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FenmeTro.Windows.Tests;

public class ActivationClientTests : KioskTestBase
{
    /// <summary>
    /// The rows show that status matching ignores case, since "ACTIVE" passes, while the URL must
    /// be absolute and use https.
    /// </summary>
    [Theory]
    [InlineData("active", "https://example.test/", true)]
    [InlineData("ACTIVE", "https://example.test/", true)]
    [InlineData("pending", "https://example.test/", false)]
    [InlineData("active", "http://example.test/", false)]
    [InlineData("active", "/relative", false)]
    [InlineData(null, "https://example.test/", false)]
    public void OnlyActiveWithAbsoluteHttpsUrlCounts(string? status, string url, bool expected)
    {
        var result = new ActivationResult { Url = url };
        // A null row keeps the status that ActivationResult starts with, so this row checks that
        // the default status does not count as active.
        result.Status = status ?? result.Status;

        Assert.Equal(expected, result.IsActiveHttpsUrl);
    }

    [Fact]
    public async Task RegisterAndResolvePostTheirFieldsAndReadTheAnswer()
    {
        var requests = new List<JsonElement>();
        Serve(body =>
        {
            requests.Add(JsonDocument.Parse(body).RootElement);
            // Both calls get the same active body. Only the register answer is checked; the
            // resolve call is made so its request is recorded.
            return (200, "{\"status\":\"active\",\"code\":\"123456789\",\"url\":\"https://example.test/\",\"message\":\"Gekoppeld\"}");
        });
        using var client = new ActivationClient();

        var registered = await client.RegisterAsync("id-1", CancellationToken.None);
        await client.ResolveAsync("123456789", "id-1", CancellationToken.None);

        Assert.Equal(("active", "123456789", "https://example.test/", "Gekoppeld"), (registered.Status, registered.Code, registered.Url, registered.Message));
        // Register sends a JSON null code and resolve sends the given code, and both carry the
        // installation id and app_version windows-1.0.0. A JSON null is printed as Null so both
        // requests fit one string each.
        Assert.Equal(
            new[] { "register id-1 windows-1.0.0 Null", "resolve id-1 windows-1.0.0 123456789" },
            requests.ConvertAll(r => $"{r.GetProperty("action")} {r.GetProperty("installation_id")} {r.GetProperty("app_version")} " +
                                     (r.GetProperty("code").ValueKind == JsonValueKind.Null ? "Null" : r.GetProperty("code").GetString())));
    }

    [Theory]
    [InlineData(404, "{\"status\":\"error\",\"message\":\"Onbekende code.\"}", "Onbekende code.")]
    [InlineData(502, "Bad gateway", "Activatieserver gaf HTTP 502.")]
    public async Task ErrorStatusThrowsTheServersMessageOrTheStatus(int status, string body, string message)
    {
        Serve(_ => (status, body));
        using var client = new ActivationClient();

        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => client.RegisterAsync("id-1", CancellationToken.None));

        Assert.Equal(message, exception.Message);
    }

    [Fact]
    public async Task SuccessWithoutJsonThrowsInvalidData()
    {
        // A 200 answer with HTML is not read as an error status; it fails as unreadable data
        // instead.
        Serve(_ => (200, "<html>ok</html>"));
        using var client = new ActivationClient();

        await Assert.ThrowsAsync<InvalidDataException>(() => client.RegisterAsync("id-1", CancellationToken.None));
    }
}
