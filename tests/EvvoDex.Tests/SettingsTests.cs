/*
 * Checks that the operator INN and close-shift counts survive reloading through a new settings
 * store, and that unparsable settings load as defaults.
 */
using EvvoDex.Services;
using Xunit;

namespace EvvoDex.Tests;

public class SettingsTests
{
    [Fact]
    public void InnAndShiftCounters_SurviveReload()
    {
        // The assertions below expect only the digits "7701234567" to be kept from this input.
        InnRuntimeStore.SetAndSave("ИНН 7701-234567", _ => { });
        var store = new AppSettingsStore("EvvoDex");
        var settings = store.Load();
        settings.CloseShiftCounts["2026-12"] = 3;
        store.Save(settings);

        // A fresh instance must read the values back from disk.
        var reloaded = new AppSettingsStore("EvvoDex").Load();
        Assert.Equal("7701234567", reloaded.OperatorInn);
        Assert.Equal("7701234567", InnRuntimeStore.GetCurrentInn());
        Assert.Equal(3, reloaded.CloseShiftCounts["2026-12"]);
        // Settings must resolve under the temporary test root.
        Assert.StartsWith(TestEnvironment.Root, TestEnvironment.AppData);
    }

    [Fact]
    public void UnreadableFile_LoadsDefaults()
    {
        var store = new AppSettingsStore("EvvoDex-broken");
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(TestEnvironment.AppData)!, "EvvoDex-broken"));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(TestEnvironment.AppData)!, "EvvoDex-broken", "settings.json"), "{ not json");
        Assert.Empty(store.Load().CloseShiftCounts);
    }
}
