// Stand-in : état du serveur de l'API (en mémoire, instantané JSON sur disque).
using System.Security.Cryptography;
using System.Text.Json;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Contracts.Maintenance;
using GameLauncher.Contracts.Signing;

namespace LauncherApiServer;

public sealed class StoredKey
{
    public string KeyId = "", Label = "", Status = "pending", PublicKey = "";
    public DateTimeOffset AddedAt;
    public DateTimeOffset? LastUsedAt;
}

public sealed class StoredAdmin
{
    public Guid Id;
    public string DisplayName = "", Role = "", Status = "pending";
    public DateTimeOffset CreatedAt;
    public List<StoredKey> Keys = new();
}

public sealed class StoredGroup
{
    public string Id = "", Name = "";
    public string? Description, UpdatedBy;
    public List<string> Permissions = new();
    public long Revision = 1;
    public DateTimeOffset? UpdatedAt;
}

public sealed class StoredPermission
{
    public string Name = "", Label = "", Description = "";
    public DateTimeOffset CreatedAt;
    public string? CreatedBy;
}

public sealed class StoredInvitation
{
    public Guid Id;
    public string CodeHash = "", DisplayName = "", Role = "";
    public Guid? ForAdminId, CreatedById;
    public string? CreatedBy;
    public DateTimeOffset CreatedAt, ExpiresAt;
}

public sealed class StoredFeedback
{
    public FeedbackSummary Summary = new();
    public int FormVersion;
    public long FormRevision;
    public FeedbackForm? Form;
    public Dictionary<string, string> Fields = new();
    public FeedbackTechInfo? Tech;
    public List<FeedbackAttachmentInfo> Attachments = new();
    public int Announced;
    public string? AdminNote, StatusChangedBy;
}

public sealed class StoredPublication
{
    public string Id = "", GameId = "", Version = "", ManifestSha256 = "", CreatedBy = "";
    public long ManifestSize, ManifestReceived;
    public bool ManifestAccepted;
    public Dictionary<string, long> Objects = new();          // plan : empreinte → taille
    public HashSet<string> Received = new();                   // objets reçus en entier
    public Dictionary<string, long> Partial = new();           // objets en cours : empreinte → octets
    public string ArchiveName = "", ArchiveSha256 = "";
    public long ArchiveSize, ArchiveReceived;
    public bool ArchiveComplete, ArchiveUploaded;
    public DateTimeOffset LastActivity, ExpiresAt;
}

public sealed class State
{
    public string ServerId = Guid.NewGuid().ToString("D");
    public List<string> Games = new();
    public List<StoredAdmin> Admins = new();
    public List<StoredGroup> Groups = new();
    public List<StoredPermission> CustomPermissions = new();
    public List<StoredInvitation> Invitations = new();
    public List<AuditEntry> Audit = new();
    public List<StoredFeedback> Feedback = new();
    public List<StoredPublication> Publications = new();
    public CatalogDocument? Catalog;
    public FeedbackFormsDocument? Forms;
    public MaintenanceDocument? Maintenance;
    public KeyringDocument? Keyring;
    public string? FormsBy, MaintenanceBy;

    static readonly JsonSerializerOptions SnapshotOptions =
        new(GameLauncher.Contracts.ApiJson.Options) { IncludeFields = true, WriteIndented = true };

    /// <summary>Charge l'instantané, ou crée l'état initial (groupes intégrés).</summary>
    public static State Load(string path)
    {
        var state = File.Exists(path)
            ? JsonSerializer.Deserialize<State>(File.ReadAllBytes(path), SnapshotOptions) ?? new State()
            : new State();
        if (state.Groups.Count == 0)
            state.Groups.AddRange(
            [
                new StoredGroup { Id = "owner", Name = "Propriétaire", Description = "Tous les droits, y compris les permissions ajoutées plus tard." },
                new StoredGroup { Id = "admin", Name = "Administrateur", Description = "Jeux, notes de version, publication et journal d'audit.",
                    Permissions = ["games.edit", "changelog.edit", "releases.publish", "audit.read"] },
                new StoredGroup { Id = "editor", Name = "Éditeur", Description = "Jeux et notes de version.",
                    Permissions = ["games.edit", "changelog.edit"] },
            ]);
        return state;
    }

    public void Save(string path) => Files.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(this, SnapshotOptions));
}

public static class Files
{
    /// <summary>Écriture atomique : fichier temporaire puis remplacement.</summary>
    public static void WriteAtomic(string path, ReadOnlySpan<byte> bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes.ToArray());
        File.Move(temp, path, overwrite: true);
    }

    public static void WriteAtomic(string path, string text) => WriteAtomic(path, System.Text.Encoding.UTF8.GetBytes(text));

    public static string Sha256(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static void Append(string path, ReadOnlySpan<byte> data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write);
        stream.Write(data);
    }

    public static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
