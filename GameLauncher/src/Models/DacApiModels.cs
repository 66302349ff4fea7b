/*
 * Defines the JSON bodies for the server login call. The request carries the account and password.
 * The reply carries the status, a remaining count, and lists of machine serials and card access
 * codes, each left null when absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GameLauncher.Models;

/// <summary>登录请求体（POST login）。</summary>
public sealed class LoginRequest
{
    [JsonPropertyName("account")]
    public string Account { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}

/// <summary>登录应答体：status 为 success / error / auth_failed / banned / auth_banned。</summary>
public sealed class LoginResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("remaining")]
    public int? Remaining { get; set; }

    [JsonPropertyName("machineSerials")]
    public List<string>? MachineSerials { get; set; }

    [JsonPropertyName("cardAccessCodes")]
    public List<string>? CardAccessCodes { get; set; }
}
