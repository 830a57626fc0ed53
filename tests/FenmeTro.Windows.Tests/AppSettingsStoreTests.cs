/*
 * Tests AppSettingsStore's Load and Save against settings.json in each test's own data folder. A
 * first Load makes a GUID installation id and writes it, and a saved code and URL load back. On
 * load, a code that is not nine digits, broken JSON or an id that is not a GUID is repaired.
 */
using System;
using System.IO;
using Xunit;

namespace FenmeTro.Windows.Tests;

public class AppSettingsStoreTests : KioskTestBase
{
    [Fact]
    public void FirstLoadCreatesAndSavesAnInstallationId()
    {
        var settings = new AppSettingsStore().Load();

        Assert.True(Guid.TryParse(settings.InstallationId, out _));
        Assert.Null(settings.ActivationCode);
        // A second store reads the same id, which shows that the first Load wrote the file and did
        // not only keep the id in memory.
        Assert.Equal(settings.InstallationId, new AppSettingsStore().Load().InstallationId);
    }

    [Fact]
    public void SavedCodeAndUrlLoadBack()
    {
        var store = new AppSettingsStore();
        var settings = store.Load();
        settings.ActivationCode = "123456789";
        settings.LastActiveUrl = "https://example.test/page";
        store.Save(settings);

        var loaded = new AppSettingsStore().Load();

        Assert.Equal((settings.InstallationId, "123456789", "https://example.test/page"), (loaded.InstallationId, loaded.ActivationCode, loaded.LastActiveUrl));
    }

    [Fact]
    public void StoredCodeThatIsNotNineDigitsIsCleared()
    {
        var id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        // The id is a valid GUID and only the code is bad, with a letter in its ninth place. The
        // id must survive while the code is dropped.
        File.WriteAllText(SettingsPath, $"{{\"InstallationId\":\"{id}\",\"ActivationCode\":\"12345678a\"}}");

        var settings = new AppSettingsStore().Load();

        Assert.Equal(id, settings.InstallationId);
        Assert.Null(settings.ActivationCode);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("{\"InstallationId\":\"kiosk-1\",\"ActivationCode\":\"123456789\"}")]
    public void UnreadableFileOrNonGuidIdGivesFreshSavedSettings(string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        File.WriteAllText(SettingsPath, content);

        var settings = new AppSettingsStore().Load();

        Assert.True(Guid.TryParse(settings.InstallationId, out _));
        Assert.Null(settings.ActivationCode);
        // Finding the new id in the file shows that the repaired settings were saved during Load
        // and not only returned.
        Assert.Contains(settings.InstallationId, File.ReadAllText(SettingsPath));
    }
}
