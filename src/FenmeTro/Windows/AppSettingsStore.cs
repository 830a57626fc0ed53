/*
 * Keeps the kiosk's installation id, activation code and last active URL in a JSON file under the
 * user's local application data folder. Load repairs or replaces what it reads, and an invalid or
 * missing file gets a fresh record that is saved at once. Save writes a temporary file first,
 * which then replaces or becomes the real one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FenmeTro.Windows;

internal sealed class AppSettings
{
    /// <summary>
    /// Each new record gets a random GUID; Load rejects files whose id is not a GUID.
    /// </summary>
    public string InstallationId { get; set; } = Guid.NewGuid().ToString();
    public string? ActivationCode { get; set; }
    public string? LastActiveUrl { get; set; }
}

internal sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _settingsPath;

    public AppSettingsStore()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PinPortal", "Kiosk");
        Directory.CreateDirectory(folder);
        _settingsPath = Path.Combine(folder, "settings.json");
    }

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath), JsonOptions);
                // A file that deserializes but has no parseable GUID id is discarded as a whole,
                // so a new id is issued below.
                if (settings is not null && Guid.TryParse(settings.InstallationId, out _))
                {
                    // Only a nine-digit code is kept; e.g. "12345" or "12345678a" is cleared, so
                    // the next check registers again.
                    if (settings.ActivationCode is not { Length: 9 } || !settings.ActivationCode.All(char.IsDigit))
                    {
                        settings.ActivationCode = null;
                    }

                    return settings;
                }
            }
        }
        catch
        {
        }

        // Reached for a missing, unreadable or invalid file; saving the fresh record right away
        // keeps its id for later loads.
        var created = new AppSettings();
        Save(created);
        return created;
    }

    public void Save(AppSettings settings)
    {
        var tempPath = _settingsPath + ".tmp";
        // Writing to the .tmp file first means a failed write leaves the existing settings file
        // untouched.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, JsonOptions));
        if (File.Exists(_settingsPath))
        {
            // File.Replace needs an existing target, so a first save moves the temp file into
            // place instead.
            File.Replace(tempPath, _settingsPath, null);
        }
        else
        {
            File.Move(tempPath, _settingsPath);
        }
    }
}
