/*
 * Tests admin key creation, login and lookup in a temporary folder removed on Dispose.
 * LauncherApiClient sends its requests through a StubHandler that counts calls. CreateAsync makes
 * a key without TPM under a fixed passphrase, optionally with an invitation code. The tests check
 * that a key without an invitation makes no server call, that a root key is refused for login, how
 * the server's answer decides whether the key files stay, that existing files are never
 * overwritten, and which files the locator lists.
 */
using System.Net;
using System.Security.Cryptography;
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Security;
using GameLauncher.Modules.Admin.Services;

namespace GameLauncher.Modules.Tests;

public sealed class AdminKeyTests : IDisposable
{
    private const string Passphrase = "une phrase de passe assez longue";
    private readonly TempDir _dir = new();
    private readonly StubHandler _server = new();
    private readonly LauncherApiClient _client;

    /// <summary>
    /// Every request goes through _server, whose Calls count the tests check.
    /// </summary>
    public AdminKeyTests() => _client = new LauncherApiClient(new Uri("http://127.0.0.1:9/api/"), "tests", _server);

    public void Dispose()
    {
        _client.Dispose();
        _dir.Dispose();
    }

    private Task<AdminKeyCreation> CreateAsync(string path, string invitation = "") =>
        new AdminEnrollmentService(_client, tpm: null).CreateKeyAsync(path, Passphrase, invitation, "PC de test", useTpm: false);

    [Fact]
    public async Task Une_cle_creee_sans_invitation_est_retrouvee_dans_le_dossier_des_cles()
    {
        var created = await CreateAsync(AdminKeyLocator.SuggestNewKeyPath(_dir.Path, tpm: false));

        Assert.Null(created.Enrollment);
        Assert.Null(created.EnrollmentUnconfirmed);
        // Without an invitation no enrollment request is made, so the stub is never called.
        Assert.Equal(0, _server.Calls);
        Assert.Equal(AdminKeys.ComputeFingerprint(AdminKeyFile.ReadPublicKey(created.KeyPath)!), created.Fingerprint);
        var entry = Assert.Single(AdminKeyLocator.Find(_dir.Path, []));
        Assert.Equal(created.KeyPath, entry.Path);
        Assert.Equal(created.KeyId, entry.KeyId);
        Assert.False(entry.IsTpm);
        // A file key without TPM reports its passphrase as the secret.
        Assert.Equal("Phrase de passe de la clé", entry.SecretLabel);
    }

    [Fact]
    public async Task La_cle_racine_du_launcher_ne_sert_pas_a_se_connecter()
    {
        var created = await CreateAsync(_dir.File("racine.key"));
        // Once the new key is declared a launcher root key, login must fail with
        // CryptographicException before any request is sent.
        var login = new AdminLoginService(_client, "tests", tpm: null,
            rootKeys: [(created.KeyId, AdminKeyFile.ReadPublicKey(created.KeyPath)!)]);

        await Assert.ThrowsAsync<CryptographicException>(() => login.LoginAsync(created.KeyPath, Passphrase));
        Assert.Equal(0, _server.Calls);
    }

    [Theory]
    [InlineData("refus")]
    [InlineData("muet")]
    [InlineData("corps coupé")]
    public async Task Un_refus_du_serveur_supprime_la_cle_un_serveur_muet_la_garde(string server)
    {
        var serverRefuses = server == "refus";
        // In the refusal case the stub answers 403 with an error body, and in the cut-body case it
        // answers 200 with a CutBody stream. The silent case keeps the stub's default answer.
        if (serverRefuses)
            _server.Respond = _ => StubHandler.Json(HttpStatusCode.Forbidden, """{"code":"invitation_invalid","message":"Invitation expirée."}""");
        if (server == "corps coupé")
            _server.Respond = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new CutBody()) };
        var path = _dir.File("invite.key");

        if (serverRefuses)
        {
            var refused = await Assert.ThrowsAsync<ApiException>(() => CreateAsync(path, InvitationCodes.Generate()));
            Assert.Equal("Invitation expirée.", refused.Message);
            // An explicit refusal surfaces the server's message and leaves no key file in the
            // folder.
            Assert.Empty(Directory.GetFiles(_dir.Path));
        }
        else
        {
            // Without a usable answer the key is kept and enrollment is marked unconfirmed, with
            // both the private and public key files on disk.
            var created = await CreateAsync(path, InvitationCodes.Generate());
            Assert.Null(created.Enrollment);
            Assert.NotNull(created.EnrollmentUnconfirmed);
            Assert.True(File.Exists(path) && File.Exists(created.PublicKeyPath));
        }
        // Each case makes exactly one enrollment call.
        Assert.Equal(1, _server.Calls);
    }

    [Fact]
    public async Task Une_cle_existante_n_est_jamais_ecrasee()
    {
        var path = AdminKeyLocator.SuggestNewKeyPath(_dir.Path, tpm: false);
        await File.WriteAllTextAsync(path, "contenu précieux");

        // Creating a key at an existing path fails with IOException and leaves the content
        // untouched, and the next suggested name gets a -2 suffix.
        await Assert.ThrowsAsync<IOException>(() => CreateAsync(path));
        Assert.Equal("contenu précieux", await File.ReadAllTextAsync(path));
        Assert.EndsWith("-2.key", AdminKeyLocator.SuggestNewKeyPath(_dir.Path, tpm: false));
    }

    [Fact]
    public async Task Le_localisateur_ecarte_la_cle_racine_et_les_fichiers_qui_ne_sont_pas_des_cles()
    {
        var keys = Directory.CreateDirectory(_dir.File("keys")).FullName;
        var own = await CreateAsync(Path.Combine(keys, "poste.key"));
        // update-signing.key is a reserved name and must not appear among the results.
        await CreateAsync(Path.Combine(keys, "update-signing.key"));
        await File.WriteAllTextAsync(Path.Combine(keys, "notes.key"), "pas une clé");
        var elsewhere = await CreateAsync(_dir.File("ailleurs.key"));

        // Keys in the folder come first, then the extra paths. The own path, passed twice, is
        // listed once, and the missing disparue.key is skipped.
        var found = AdminKeyLocator.Find(keys, [elsewhere.KeyPath, own.KeyPath, _dir.File("disparue.key")]).ToList();

        Assert.Equal([own.KeyPath, elsewhere.KeyPath], found.Select(k => k.Path));
        Assert.True(AdminKeyLocator.IsReserved(Path.Combine(keys, "update-signing.key")));
        Assert.Null(AdminKeyLocator.Describe(Path.Combine(keys, "notes.key")));
    }
}
