/*
 * Tests client pieces that need no server: CartTab's change announcements, the boolean converter's
 * accepted JSON forms, and the encrypted catalog cache. A module initializer first points the
 * application-data folder at a new temp directory, so CatalogCache reads and writes there during
 * the run.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ErpPos.Services;
using ErpPos.ViewModels;

namespace ErpPos.Tests;

/// <summary>
/// [ModuleInitializer] runs when the assembly loads, before any test reads the folder. On Linux,
/// .NET takes ApplicationData from XDG_CONFIG_HOME, so both CatalogCache and CacheFile resolve
/// inside the temp folder.
/// </summary>
internal static class TestSetup
{
    /// <summary>Points ApplicationData, where the caches live, at a fresh folder for this run.</summary>
    [ModuleInitializer]
    internal static void IsolateAppData()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("erppos-tests").FullName);
}

public class CartTabTests
{
    [Fact]
    public void Count_announces_itself_and_HasItems_only_when_it_changes()
    {
        var tab = new CartTab { Index = 1 };
        var raised = new List<string?>();
        tab.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Moving Count from its initial value to 2 announces Count and then HasItems, because
        // HasItems turns true. Setting 2 again is an equal value, so nothing is raised.
        tab.Count = 2;
        Assert.Equal(["Count", "HasItems"], raised);
        Assert.True(tab.HasItems);

        raised.Clear();
        tab.Count = 2;
        Assert.Empty(raised);

        // IsActive has no dependent property, so it is announced alone.
        tab.IsActive = true;
        Assert.Equal(["IsActive"], raised);
    }
}

public class FlexibleBoolConverterTests
{
    /// <summary>
    /// JSON booleans, the numbers 1 and 0, the quoted strings "1", "0", "true" and "yes", and null
    /// must all read as a bool, with null reading as false.
    /// </summary>
    [Theory]
    [InlineData("true", true)]
    [InlineData("false", false)]
    [InlineData("1", true)]
    [InlineData("0", false)]
    [InlineData("\"1\"", true)]
    [InlineData("\"0\"", false)]
    [InlineData("\"true\"", true)]
    [InlineData("\"yes\"", true)]
    [InlineData("null", false)]
    public void Reads_the_servers_boolean_forms(string json, bool expected)
    {
        // Registering the converter in the options makes it handle every bool this deserializer
        // reads.
        var options = new JsonSerializerOptions { Converters = { new FlexibleBoolConverter() } };
        Assert.Equal(expected, JsonSerializer.Deserialize<bool>(json, options));
    }
}

public class CatalogCacheTests
{
    /// <summary>
    /// Must match the file name CatalogCache uses. It is computed after the module initializer, so
    /// it points into the temp folder.
    /// </summary>
    private static readonly string CacheFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ErpPos", "catalog-cache.bin");

    [Fact]
    public void Saved_snapshot_loads_back_from_an_encrypted_file_until_cleared()
    {
        var snapshot = new CatalogCache.Snapshot
        {
            BaseUrl = "http://pos.test",
            Products =
            [
                new() { Id = 1, Name = "Mineral Water 500ml", Price = 1.20m, Stock = 50, ImageUrl = "http://pos.test/storage/products/water.png" },
                new() { Id = 2, Name = "Orange Juice 1L", Price = 3.50m, CategoryId = 1 }
            ],
            Categories = [new() { Id = 1, Name = "Drinks" }],
            Warehouses = [new() { Id = 1, Name = "Main Store" }],
            Accounts = [new() { Id = 1, Name = "Cash Drawer" }]
        };
        CatalogCache.Save(snapshot);

        var loaded = CatalogCache.Load();
        Assert.NotEqual(default, loaded.SavedAtUtc);
        // Comparing the JSON of both objects checks every field round-tripped, including the image
        // URL and null fields.
        Assert.Equal(JsonSerializer.Serialize(snapshot), JsonSerializer.Serialize(loaded));
        // Reading the raw bytes as Latin-1 finds no product name in plain text, showing the file
        // is stored encrypted.
        Assert.DoesNotContain("Mineral Water", Encoding.Latin1.GetString(File.ReadAllBytes(CacheFile)));

        CatalogCache.Clear();
        // After Clear, Load gives an empty snapshot, not null.
        Assert.Empty(CatalogCache.Load().Products);
    }

    [Fact]
    public void Unreadable_file_loads_as_an_empty_snapshot()
    {
        // Saving first creates the folder and the cache. Overwriting it with text leaves bytes
        // that neither decrypt nor parse, and Load must then give an empty snapshot instead of
        // throwing.
        CatalogCache.Save(new CatalogCache.Snapshot { Products = [new() { Id = 1, Name = "Kept" }] });
        File.WriteAllText(CacheFile, "not a catalog");
        Assert.Empty(CatalogCache.Load().Products);
    }
}
