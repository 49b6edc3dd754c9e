using ErpPos.Models;

namespace ErpPos.Services;

/// <summary>
/// Session state shared across all windows. Holds the configured API client,
/// the authenticated user, and the cashier's selected branch (warehouse) and
/// cash account.
/// </summary>
public sealed class AppState
{
    public string BaseUrl { get; private set; } = "";
    private AppState() { }

    public ApiClient? Api { get; private set; }
    public string? Token { get; private set; }
    public UserInfo? User { get; private set; }

    public Warehouse? Warehouse { get; set; }
    public CashAccount? CashAccount { get; set; }

    /// <summary>True when running against the last saved catalog snapshot.</summary>
    public bool IsOffline { get; set; }

    public void SignIn(string baseUrl, string token, UserInfo user)
    {
        // The same trimming as ApiClient, so BaseUrl here matches Api.BaseUrl.
        BaseUrl = baseUrl.TrimEnd('/');
        Token = token;
        User = user;
        Api = new ApiClient(BaseUrl, token);
        // A fresh sign-in always clears offline mode.
        IsOffline = false;
    }

    public void SignOut()
    {
        // BaseUrl is kept on sign-out so the next login can reuse it.
        Token = null;
        User = null;
        Api = null;
        Warehouse = null;
        CashAccount = null;
        IsOffline = false;
    }

    /// <summary>
    /// Both Api and Token must be set; SignIn always sets them together and SignOut clears them
    /// together.
    /// </summary>
    public bool IsAuthenticated => Api != null && !string.IsNullOrEmpty(Token);

    /// <summary>
    /// A single instance shared by every window; the private constructor stops any other copy.
    /// </summary>
    public static AppState Current { get; } = new();
}

/// <summary>Last successful catalog — drives offline picker + lookup.</summary>
public static class CatalogCache
{
    private static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ErpPos", "catalog-cache.bin");

    public sealed class Snapshot
    {
        public DateTime SavedAtUtc { get; set; }
        public string? BaseUrl { get; set; }
        public List<Product> Products { get; set; } = new();
        public List<Category> Categories { get; set; } = new();
        public List<Warehouse> Warehouses { get; set; } = new();
        public List<CashAccount> Accounts { get; set; } = new();
    }

    /// <summary>
    /// A missing or unreadable cache yields an empty snapshot, so callers never get null.
    /// </summary>
    public static Snapshot Load() =>
        SecureStore.LoadEncrypted<Snapshot>(Path) ?? new Snapshot();

    public static void Save(Snapshot snapshot)
    {
        // The timestamp is stamped on the passed snapshot object itself, so the caller sees the
        // saved time.
        snapshot.SavedAtUtc = DateTime.UtcNow;
        SecureStore.SaveEncrypted(Path, snapshot);
    }

    public static void Clear() => SecureStore.Delete(Path);
}

/// <summary>
/// On-disk cache for product artwork. A local copy shows instantly and
/// survives restarts; remote URLs stay the fallback.
/// </summary>
public static class ImageCache
{
    private static readonly string Dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ErpPos", "images");
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static string FileFor(string url)
    {
        // The URL is hashed into a fixed-length hex name, giving a valid file name for any URL and
        // the same file for the same URL.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(url)));
        return System.IO.Path.Combine(Dir, hash + ".img");
    }

    /// <summary>Local file path for a previously cached URL, or null.</summary>
    public static string? LocalPath(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            var p = FileFor(url);
            return System.IO.File.Exists(p) ? p : null;
        }
        catch { return null; }
    }

    public static async Task CacheAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            var path = FileFor(url);
            // An existing file is never refreshed; a changed image at the same URL keeps the old
            // copy.
            if (System.IO.File.Exists(path)) return;
            System.IO.Directory.CreateDirectory(Dir);
            var bytes = await Http.GetByteArrayAsync(url);
            // An empty download is not saved, so it gets retried later instead of caching a blank
            // image.
            if (bytes.Length == 0) return;
            // Writing to a temporary file and then moving it means a crash mid-write never leaves
            // a truncated .img that LocalPath would report as cached.
            var tmp = path + ".tmp";
            await System.IO.File.WriteAllBytesAsync(tmp, bytes);
            System.IO.File.Move(tmp, path, overwrite: true);
        }
        catch { /* best-effort */ }
    }

    /// <summary>Warms the disk cache for every product image, in the background.</summary>
    public static void CacheAll(IEnumerable<string?> urls)
    {
        var list = urls.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct().ToList();
        if (list.Count == 0) return;
        // Fire-and-forget: downloads run one at a time off the caller's thread, and each failure
        // is swallowed inside CacheAsync.
        _ = Task.Run(async () =>
        {
            foreach (var u in list)
                if (LocalPath(u) == null) await CacheAsync(u!);
        });
    }
}
