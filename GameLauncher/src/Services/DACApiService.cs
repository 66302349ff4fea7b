/*
 * Wraps one HttpClient with a ten-second timeout for the launcher server's init and login
 * endpoints. FetchInitAsync lets only one request run at a time, through a semaphore. It caches
 * the reply text only after it parses as JSON. LoginAsync maps connection failures and timeouts to
 * fixed status strings and builds a LoginResult from any reply that carries a status.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services;

/// <summary>
/// 启动器服务器接口：GET {BaseUrl}init 取初始化 JSON，POST {BaseUrl}login 登录。
/// init JSON 形如 { "app": { "ChinaHost", "LauncherVersion", "LauncherUrl" }, "game": { "versions": { "&lt;ICF1 MD5&gt;": "版本" } } }，
/// 最后一次成功取得的内容缓存在 LastInitJson，供 UpdateService 使用。
/// </summary>
public class DACApiService
{
    /// <summary>默认服务器地址；由设置 DacApi:BaseUrl 覆盖。</summary>
    public const string DefaultBaseUrl = "https://api.example/DACLauncher/";

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching; the model types also name
    /// each property explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// Serialises FetchInitAsync so overlapping fetches cannot interleave their writes to
    /// LastInitJson.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public DACApiService(string baseUrl)
    {
        // Without the slash, a relative path replaces the last segment: ".../DACLauncher" plus
        // "init" would resolve to ".../init".
        if (!baseUrl.EndsWith('/'))
            baseUrl += "/";
        _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>最后一次成功取得的 init JSON；从未成功时为 null。</summary>
    public string? LastInitJson { get; private set; }

    /// <summary>取初始化 JSON；失败时返回 null（保留上一次的缓存）。</summary>
    public async Task<string?> FetchInitAsync()
    {
        await _initLock.WaitAsync().ConfigureAwait(false);
        try
        {
            using var response = await _http.GetAsync("init").ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            using (JsonDocument.Parse(json))
            {
                // 只缓存合法 JSON
            }
            // The cache is replaced only after the parse above succeeds, so a malformed reply
            // returns null and leaves the previous value.
            LastInitJson = json;
            return json;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A timeout surfaces as TaskCanceledException. Other exception types propagate, after
            // the finally block has released the lock.
            return null;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// 登录。连接失败返回 network_error，超时返回 timeout；不带 status 的失败应答返回 server_error；
    /// 成功应答无法解析时抛出异常，由调用方显示。
    /// </summary>
    public async Task<LoginResult> LoginAsync(string account, string password)
    {
        HttpResponseMessage response;
        try
        {
            // Error status codes do not throw here, so 4xx and 5xx replies reach the body handling
            // below.
            response = await _http.PostAsJsonAsync("login", new LoginRequest { Account = account, Password = password }, JsonOptions)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            return new LoginResult { Status = "network_error" };
        }
        catch (TaskCanceledException)
        {
            return new LoginResult { Status = "timeout" };
        }

        using (response)
        {
            // 失败应答也可能带有 status（如 401 + auth_failed）；没有时按服务器错误处理。
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            LoginResponse? body;
            try
            {
                // A body that is the JSON literal null deserialises to null and is handled like a
                // missing status.
                body = JsonSerializer.Deserialize<LoginResponse>(text, JsonOptions);
            }
            catch (JsonException) when (!response.IsSuccessStatusCode)
            {
                body = null;
            }

            // For example, a 500 reply with an HTML page gives server_error, while a 200 reply of
            // {} throws.
            if (body?.Status == null)
            {
                if (!response.IsSuccessStatusCode)
                    return new LoginResult { Status = "server_error" };
                throw new JsonException("login response has no status");
            }

            // Missing lists become empty lists, so callers never receive null for them.
            return new LoginResult
            {
                Status = body.Status,
                Remaining = body.Remaining,
                MachineSerials = body.MachineSerials ?? new(),
                CardAccessCodes = body.CardAccessCodes ?? new()
            };
        }
    }
}
