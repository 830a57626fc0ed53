// Stand-in for the kiosk's activation server (activate.php), for machines that do not reach the real one.
// It answers register, resolve and link (what the operator does in the real service) from state kept in
// memory. Usage: mono ActivationServer.exe [prefix], by default http://127.0.0.1:8080/kiosk/
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace FenmeTro.Windows.Stubs;

internal static class Program
{
    private static readonly Dictionary<string, string> CodeByInstallation = new();
    private static readonly Dictionary<string, string> InstallationByCode = new();
    private static readonly Dictionary<string, string> UrlByCode = new();
    private static readonly Random Random = new();

    private static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/kiosk/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine($"Activatieserver (stand-in) luistert op {prefix}activate.php");

        while (true)
        {
            var context = listener.GetContext();
            using var reader = new StreamReader(context.Request.InputStream);
            var (status, answer) = context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath.EndsWith("/activate.php")
                ? Answer(reader.ReadToEnd())
                : (404, Error("Niet gevonden."));
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private static (int Status, Dictionary<string, string?> Answer) Answer(string body)
    {
        JsonElement request;
        try
        {
            request = JsonDocument.Parse(body).RootElement;
        }
        catch (JsonException)
        {
            return (400, Error("Het verzoek is geen geldige JSON."));
        }

        string? Field(string name) =>
            request.ValueKind == JsonValueKind.Object && request.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var code = Field("code");
        var installationId = Field("installation_id");

        switch (Field("action"))
        {
            case "register" when !string.IsNullOrEmpty(installationId):
                if (!CodeByInstallation.TryGetValue(installationId!, out code))
                {
                    do
                    {
                        code = Random.Next(1_000_000_000).ToString("D9");
                    }
                    while (InstallationByCode.ContainsKey(code));

                    CodeByInstallation[installationId!] = code;
                    InstallationByCode[code] = installationId!;
                }

                return (200, State(code));
            case "resolve":
                return code is not null && InstallationByCode.TryGetValue(code, out var owner) && owner == installationId
                    ? (200, State(code))
                    : (404, Error("Deze activatiecode is onbekend."));
            case "link":
                if (code is null || !InstallationByCode.ContainsKey(code))
                {
                    return (404, Error("Deze activatiecode is onbekend."));
                }

                var url = Field("url");
                if (string.IsNullOrEmpty(url))
                {
                    UrlByCode.Remove(code);
                }
                else
                {
                    UrlByCode[code] = url!;
                }

                return (200, State(code));
            default:
                return (400, Error("Onbekende actie of ontbrekend veld."));
        }
    }

    private static Dictionary<string, string?> State(string code) => UrlByCode.TryGetValue(code, out var url)
        ? new() { ["status"] = "active", ["code"] = code, ["url"] = url }
        : new() { ["status"] = "pending", ["code"] = code, ["message"] = $"Er is nog geen pagina aan code {code} gekoppeld. Wachten op koppeling…" };

    private static Dictionary<string, string?> Error(string message) => new() { ["status"] = "error", ["message"] = message };
}
