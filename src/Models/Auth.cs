/*
 * JSON shapes for signing in: the request carries email, password and device_name, and the reply
 * carries a token and the signed-in user.
 */
using System.Text.Json.Serialization;

namespace ErpPos.Models;

public sealed class UserInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
}

public sealed class LoginRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    [JsonPropertyName("device_name")] public string DeviceName { get; set; } = "";
}

public sealed class LoginResponse
{
    public string Token { get; set; } = "";
    public UserInfo User { get; set; } = new();
}
