/*
 * Talks to the activation server. Both public calls build one request record and post it as JSON
 * through one shared HttpClient. The record carries an action, the installation id, a fixed app
 * version and, for resolve, the code. The endpoint comes from the KIOSK_ACTIVATION_URL environment
 * variable when it is set, otherwise from the built-in address. The reply body is parsed before
 * the status is checked, so a server error message can become the exception text. ActivationResult
 * then decides whether the reply names an active HTTPS page.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace FenmeTro.Windows;

internal sealed class ActivationClient : IDisposable
{
    private const string ActivationUrl = "https://kiosk-activation.example/kiosk/activate.php";
    private const string AppVersion = "windows-1.0.0";
    /// <summary>
    /// Shared for the client's lifetime; the ten-second timeout limits each request in addition to
    /// the caller's token.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    public ActivationClient()
    {
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("PinPortalKiosk-Windows/1.0.0");
        _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    public Task<ActivationResult> RegisterAsync(string installationId, CancellationToken cancellationToken) =>
        ExecuteAsync(new ActivationRequest("register", installationId, AppVersion, null), cancellationToken);

    public Task<ActivationResult> ResolveAsync(string code, string installationId, CancellationToken cancellationToken) =>
        ExecuteAsync(new ActivationRequest("resolve", installationId, AppVersion, code), cancellationToken);

    private async Task<ActivationResult> ExecuteAsync(ActivationRequest request, CancellationToken cancellationToken)
    {
        // A timeout surfaces as a cancellation exception even when the caller's token is not
        // cancelled, so MainForm treats it like any other failed request.
        using var response = await _httpClient.PostAsJsonAsync(Environment.GetEnvironmentVariable("KIOSK_ACTIVATION_URL") ?? ActivationUrl, request, _jsonOptions, cancellationToken);
        var content = await response.Content.ReadAsStringAsync();
        ActivationResult? result = null;

        try
        {
            // A body that is not JSON leaves result null instead of throwing, so the HTTP status
            // still decides which error is raised.
            result = JsonSerializer.Deserialize<ActivationResult>(content, _jsonOptions);
        }
        catch (JsonException)
        {
        }

        if (!response.IsSuccessStatusCode)
        {
            // The server's message wins; otherwise the text carries the numeric status, e.g. a 503
            // reply with an HTML body yields the HTTP 503 message.
            throw new HttpRequestException(result?.Message ?? $"Activatieserver gaf HTTP {(int)response.StatusCode}.");
        }

        // A 2xx reply whose body could not be parsed, or was the JSON literal null, ends here.
        return result ?? throw new InvalidDataException("De activatieserver gaf geen geldig JSON-antwoord.");
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Serialized with snake_case names; Code is null for register requests and is written as a
    /// JSON null, because the options do not skip null values.
    /// </summary>
    private sealed record ActivationRequest(
        [property: JsonPropertyName("action")] string Action,
        [property: JsonPropertyName("installation_id")] string InstallationId,
        [property: JsonPropertyName("app_version")] string AppVersion,
        [property: JsonPropertyName("code")] string? Code);
}

internal sealed class ActivationResult
{
    /// <summary>
    /// Defaults to "error", so a reply without a status field never counts as active.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "error";

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// True only for status "active" in any letter case with an absolute https URL; e.g. status
    /// "Active" with an http address gives false.
    /// </summary>
    public bool IsActiveHttpsUrl =>
        string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase) &&
        Uri.TryCreate(Url, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps;
}
