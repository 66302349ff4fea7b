// Stand-in : transport commun des routes (erreurs, sessions, requêtes signées, réponses JSON).
using System.Text.Json;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Security;
using GameLauncher.Contracts.Signing;
using Microsoft.AspNetCore.Http.Features;

namespace LauncherApiServer;

/// <summary>Erreur renvoyée telle quelle : <c>{"status","code","message"}</c>.</summary>
public sealed class ApiFail(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public IResult ToResult() => Results.Json(new ApiError { Status = Status, Code = Code, Message = Message },
        ApiJson.Options, statusCode: Status);
}

public sealed class Session
{
    public string Token = "", SessionId = "", KeyId = "";
    public Guid AdminId;
    public DateTimeOffset ExpiresAt, IdleExpiresAt;
    public Dictionary<string, DateTimeOffset> Nonces = new(StringComparer.Ordinal);
}

/// <summary>Une requête en cours : session, administrateur, clé et corps brut.</summary>
public sealed class Call(Server server, HttpContext http, byte[] body)
{
    public Server Server { get; } = server;
    public HttpContext Http { get; } = http;
    public byte[] Body { get; } = body;
    public Session Session = null!;
    public StoredAdmin Admin = null!;
    public StoredKey Key = null!;

    public string Route(string name) => Http.GetRouteValue(name)?.ToString() ?? "";
    public string? Query(string name) => Http.Request.Query.TryGetValue(name, out var v) ? v.ToString() : null;
    public long Offset => long.TryParse(Query("offset"), out var v) ? v : -1;
    public bool Has(string permission) => Server.PermissionsOf(Admin).Contains(permission, StringComparer.Ordinal);

    public T Read<T>() where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(Body, ApiJson.Options)
                   ?? throw new ApiFail(400, "invalid_request", "Corps de requête vide.");
        }
        catch (JsonException e) { throw new ApiFail(400, "invalid_request", "Corps de requête illisible : " + e.Message); }
    }

    public void Audit(string action, string? target = null, string? details = null, string result = "ok") =>
        Server.Audit(action, result, Http, Admin, Key, target, details);
}

public sealed partial class Server
{
    public const string ApiPrefix = "/api/";
    static readonly TimeSpan IdleLife = TimeSpan.FromMinutes(15), SessionLife = TimeSpan.FromHours(10);
    public readonly object Lock = new();
    public readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);

    /// <summary>Route publique (sans session).</summary>
    public void Public(WebApplication app, string method, string pattern, Func<Call, object?> handler, long maxBody = 64 * 1024) =>
        app.MapMethods(ApiPrefix + pattern, [method], (HttpContext http) => Run(http, maxBody, handler));

    /// <summary>Route d'administration : jeton, signature si <paramref name="signed"/>, puis permission
    /// (une liste « a|b » : l'une d'elles suffit).</summary>
    public void Admin(WebApplication app, string method, string pattern, string? permission, bool signed,
        Func<Call, object?> handler, long maxBody = 1024 * 1024) =>
        app.MapMethods(ApiPrefix + pattern, [method], (HttpContext http) => Run(http, maxBody, call =>
        {
            Authenticate(call);
            if (signed) CheckRequestSignature(call);
            if (permission is not null && !permission.Split('|').Any(call.Has))
                throw new ApiFail(403, "forbidden", "Action non autorisée pour votre groupe.");
            return handler(call);
        }));

    async Task Run(HttpContext http, long maxBody, Func<Call, object?> handler)
    {
        IResult response;
        try
        {
            var body = await ReadBodyAsync(http, maxBody);
            var call = new Call(this, http, body);
            object? result;
            lock (Lock)
            {
                result = handler(call);
                if (!HttpMethods.IsGet(http.Request.Method)) Save();
            }
            response = result switch
            {
                null => Results.NoContent(),
                IResult r => r,
                _ => Results.Json(result, ApiJson.Options),
            };
        }
        catch (ApiFail fail) { response = fail.ToResult(); }
        await response.ExecuteAsync(http);
    }

    static async Task<byte[]> ReadBodyAsync(HttpContext http, long max)
    {
        if (http.Request.ContentLength > max) throw TooLarge();
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await http.Request.Body.ReadAsync(chunk)) > 0)
        {
            if (buffer.Length + read > max) throw TooLarge();
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    static ApiFail TooLarge() => new(413, "invalid_request", "Requête trop volumineuse.");

    static ApiFail LostSession() => new(401, "unauthorized", "Session expirée ou révoquée : reconnectez-vous.");

    /// <summary>Jeton → session vivante ; l'administrateur et la clé sont relus à chaque requête.</summary>
    void Authenticate(Call call)
    {
        var header = call.Http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
            !Sessions.TryGetValue(header["Bearer ".Length..].Trim(), out var session))
            throw LostSession();
        var now = DateTimeOffset.UtcNow;
        var admin = State.Admins.FirstOrDefault(a => a.Id == session.AdminId);
        var key = admin?.Keys.FirstOrDefault(k => k.KeyId == session.KeyId);
        if (now >= session.ExpiresAt || now >= session.IdleExpiresAt || admin is not { Status: "active" } || key is not { Status: "active" })
        {
            Sessions.Remove(session.Token);
            throw LostSession();
        }
        session.IdleExpiresAt = Min(now + IdleLife, session.ExpiresAt);
        (call.Session, call.Admin, call.Key) = (session, admin, key);
    }

    static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    /// <summary>Vérifie X-GL-* : cible brute de la requête, empreinte du corps, horloge, nonce, signature.</summary>
    void CheckRequestSignature(Call call)
    {
        var headers = call.Http.Request.Headers;
        string timestamp = headers[SignedRequestHeaders.Timestamp].ToString(),
               nonce = headers[SignedRequestHeaders.Nonce].ToString(),
               signature = headers[SignedRequestHeaders.Signature].ToString();
        if (timestamp.Length == 0 || nonce.Length == 0 || signature.Length == 0)
            throw new ApiFail(403, "signature_missing", "Requête non signée.");
        var now = DateTimeOffset.UtcNow;
        if (!long.TryParse(timestamp, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var seconds) ||
            (now - DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(seconds, 0, 253402300799))).Duration() > SignedRequestHeaders.MaxClockSkew)
            throw new ApiFail(403, "signature_expired", "Requête signée expirée : vérifiez l'heure de Windows.");
        foreach (var old in call.Session.Nonces.Where(n => now - n.Value > 2 * SignedRequestHeaders.MaxClockSkew).ToList())
            call.Session.Nonces.Remove(old.Key);
        if (nonce.Length > 64 || call.Session.Nonces.ContainsKey(nonce))
            throw new ApiFail(403, "signature_replayed", "Requête signée déjà reçue.");
        var target = call.Http.Features.Get<IHttpRequestFeature>()!.RawTarget;
        var message = SignedMessages.Request(Origin, State.ServerId, call.Session.SessionId, call.Http.Request.Method,
            target, call.Body, seconds, nonce);
        var raw = AdminKeys.DecodeSignature(signature);
        if (raw is null || !AdminKeys.Verify(AdminKeys.ParsePublicKey(call.Key.PublicKey), message, raw))
        {
            call.Audit("request.signature", target, null, "denied");
            Save();
            throw new ApiFail(403, "signature_invalid", "Signature de la requête invalide.");
        }
        call.Session.Nonces[nonce] = now;
    }

    /// <summary>Signature de contenu faite par la clé de la session (catalogue, formulaires, maintenance, manifeste).</summary>
    public void CheckContentSignature(Call call, string kind, string id, string digest, ContentSignature? signature)
    {
        if (signature is null)
            throw new ApiFail(400, "signature_invalid", "Contenu non signé.");
        if (signature.KeyId != call.Key.KeyId)
            throw new ApiFail(400, "signature_invalid", "Contenu signé par une autre clé que celle de la session.");
        if ((DateTimeOffset.UtcNow - signature.SignedAt).Duration() > ContentSigning.MaxSignedAtSkew)
            throw new ApiFail(400, "signature_invalid", "Signature du contenu trop ancienne : vérifiez l'heure de Windows.");
        if (!ContentSigning.VerifyWithKey(kind, id, digest, signature, AdminKeys.ParsePublicKey(call.Key.PublicKey)))
            throw new ApiFail(400, "signature_invalid", "Signature du contenu invalide (contenu modifié après signature).");
    }

    public void Audit(string action, string result, HttpContext? http, StoredAdmin? admin, StoredKey? key,
        string? target = null, string? details = null) =>
        State.Audit.Add(new AuditEntry
        {
            Timestamp = DateTimeOffset.UtcNow, Action = action, Result = result,
            ActorId = admin?.Id, ActorName = admin?.DisplayName, KeyId = key?.KeyId, KeyLabel = key?.Label,
            Ip = http?.Connection.RemoteIpAddress?.ToString(), Target = target, Details = details,
        });
}
