using System.Net;

namespace GameLauncher.Modules.Tests;

/// <summary>Dossier temporaire supprimé à la fin du test.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("gl-modules-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Transport du client d'API sans réseau : compte les requêtes et répond par <see cref="Respond"/>
/// (par défaut : serveur injoignable).
/// </summary>
internal sealed class StubHandler : HttpMessageHandler
{
    public int Calls { get; private set; }

    public Func<HttpRequestMessage, HttpResponseMessage> Respond { get; set; } =
        _ => throw new HttpRequestException("connexion refusée");

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Calls++;
        return Task.FromResult(Respond(request));
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}

/// <summary>Corps de réponse coupé après les en-têtes : la lecture lève IOException, comme une connexion réinitialisée.</summary>
internal sealed class CutBody : MemoryStream
{
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
        throw new IOException("connexion réinitialisée");
}
