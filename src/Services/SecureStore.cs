using System.Security.Cryptography;
using System.Text.Json;

namespace ErpPos.Services;

/// <summary>
/// Encrypted JSON files: AES under a random 256-bit key kept in a key file beside the data, with a
/// fresh random IV in front of the ciphertext.
/// </summary>
public static class SecureStore
{
    private static string KeyPath(string path) => path + ".key";

    public static void SaveEncrypted<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var keyPath = KeyPath(path);
        if (!File.Exists(keyPath))
            File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
        using var aes = Aes.Create();
        aes.Key = File.ReadAllBytes(keyPath);
        var iv = RandomNumberGenerator.GetBytes(16);
        var cipher = aes.EncryptCbc(JsonSerializer.SerializeToUtf8Bytes(value), iv);
        File.WriteAllBytes(path, [.. iv, .. cipher]);
    }

    /// <summary>The stored value, or null when the file or key is missing or doesn't decrypt or parse.</summary>
    public static T? LoadEncrypted<T>(string path) where T : class
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = File.ReadAllBytes(KeyPath(path));
            var bytes = File.ReadAllBytes(path);
            return JsonSerializer.Deserialize<T>(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
        }
        catch { return null; }
    }

    public static void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
