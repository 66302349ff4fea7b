// Stand-in : connexion, sessions, invitations, comptes, groupes, permissions et journal d'audit.
using System.Globalization;
using System.Security.Cryptography;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Security;

namespace LauncherApiServer;

public sealed partial class Server
{
    readonly Dictionary<string, (string KeyId, string Nonce, DateTimeOffset ExpiresAt)> _challenges = new();

    IEnumerable<string> AllPermissions => AdminPermissions.BuiltIn.Concat(State.CustomPermissions.Select(p => p.Name));

    StoredGroup? Group(string id) => State.Groups.FirstOrDefault(g => g.Id == id);

    public IReadOnlyList<string> PermissionsOf(StoredAdmin admin) =>
        admin.Role == "owner" ? AllPermissions.ToList()
        : Group(admin.Role)?.Permissions.Where(AllPermissions.Contains).ToList() ?? [];

    AdminProfile Profile(StoredAdmin admin, StoredKey key) => new()
    {
        Id = admin.Id, DisplayName = admin.DisplayName, Role = admin.Role, RoleName = Group(admin.Role)?.Name ?? admin.Role,
        Permissions = PermissionsOf(admin), KeyId = key.KeyId, KeyLabel = key.Label,
    };

    AdminSummary Summary(StoredAdmin admin) => new()
    {
        Id = admin.Id, DisplayName = admin.DisplayName, Role = admin.Role, RoleName = Group(admin.Role)?.Name ?? admin.Role,
        Permissions = PermissionsOf(admin), Status = admin.Status, CreatedAt = admin.CreatedAt,
        Keys = admin.Keys.Select(k => new AdminKeySummary
        {
            KeyId = k.KeyId, Label = k.Label, Status = k.Status, PublicKey = k.PublicKey, AddedAt = k.AddedAt, LastUsedAt = k.LastUsedAt,
            Fingerprint = AdminKeys.ComputeFingerprint(Convert.FromBase64String(k.PublicKey)),
        }).ToList(),
    };

    InvitationSummary Summary(StoredInvitation i) => new()
    {
        Id = i.Id, DisplayName = i.DisplayName, Role = i.Role, RoleName = Group(i.Role)?.Name ?? i.Role, ForAdminId = i.ForAdminId,
        CreatedAt = i.CreatedAt, CreatedBy = i.CreatedBy, CreatedById = i.CreatedById, ExpiresAt = i.ExpiresAt,
    };

    IEnumerable<StoredInvitation> LiveInvitations => State.Invitations.Where(i => i.ExpiresAt > DateTimeOffset.UtcNow);

    static string Token() => Base64Url.Encode(RandomNumberGenerator.GetBytes(32));

    void CloseSessions(Func<Session, bool> which)
    {
        foreach (var s in Sessions.Values.Where(which).ToList()) Sessions.Remove(s.Token);
    }

    void MapAuth(WebApplication app)
    {
        Public(app, "GET", "v1/info", _ => new ServerInfo
        {
            ServerId = State.ServerId, Origin = Origin, ApiVersion = "v1", ServerVersion = "stand-in 1.0",
            KeyAlgorithms = ["ECDSA-P256-SHA256"],
        });

        // Une clé inconnue reçoit un défi normal : le refus vient à l'étape suivante.
        Public(app, "POST", "v1/auth/challenge", call =>
        {
            var request = call.Read<ChallengeRequest>();
            var now = DateTimeOffset.UtcNow;
            foreach (var old in _challenges.Where(c => c.Value.ExpiresAt < now).ToList()) _challenges.Remove(old.Key);
            var id = Files.Hex(16);
            _challenges[id] = (request.KeyId, Token(), now.AddMinutes(2));
            return new ChallengeResponse
            {
                ChallengeId = id, Nonce = _challenges[id].Nonce, ServerId = State.ServerId, Origin = Origin,
                ExpiresAt = _challenges[id].ExpiresAt, ServerTime = now,
            };
        });

        Public(app, "POST", "v1/auth/login", call =>
        {
            var request = call.Read<LoginRequest>();
            var refused = new ApiFail(401, "unauthorized", "Clé non reconnue, en attente d'approbation, ou révoquée.");
            if (!_challenges.Remove(request.ChallengeId, out var challenge) || challenge.ExpiresAt < DateTimeOffset.UtcNow ||
                challenge.KeyId != request.KeyId)
                throw refused;
            var admin = State.Admins.FirstOrDefault(a => a.Status == "active" && a.Keys.Any(k => k.KeyId == request.KeyId && k.Status == "active"));
            var key = admin?.Keys.First(k => k.KeyId == request.KeyId);
            var signature = AdminKeys.DecodeSignature(request.Signature);
            if (admin is null || key is null || signature is null || !AdminKeys.Verify(AdminKeys.ParsePublicKey(key.PublicKey),
                    SignedMessages.Login(Origin, State.ServerId, request.ChallengeId, challenge.Nonce, key.KeyId), signature))
                throw refused;
            var now = DateTimeOffset.UtcNow;
            key.LastUsedAt = now;
            var session = new Session
            {
                Token = Token(), SessionId = Files.Hex(16), AdminId = admin.Id, KeyId = key.KeyId,
                ExpiresAt = now + SessionLife, IdleExpiresAt = now + IdleLife,
            };
            Sessions[session.Token] = session;
            Audit("auth.login", "ok", call.Http, admin, key, null, request.ClientName);
            return new LoginResponse
            {
                Token = session.Token, SessionId = session.SessionId, Admin = Profile(admin, key),
                ExpiresAt = session.ExpiresAt, IdleExpiresAt = session.IdleExpiresAt,
            };
        });

        Admin(app, "GET", "v1/auth/me", null, false, call => new SessionInfo
        {
            Admin = Profile(call.Admin, call.Key), IdleExpiresAt = call.Session.IdleExpiresAt,
        });

        Admin(app, "POST", ApiRoutes.Logout, null, false, call =>
        {
            Sessions.Remove(call.Session.Token);
            call.Audit("auth.logout");
            return null;
        });

        Public(app, "POST", "v1/enrollment", call =>
        {
            var request = call.Read<EnrollmentRequest>();
            byte[] spki;
            try { spki = AdminKeys.ParsePublicKey(request.PublicKey); }
            catch (CryptographicException) { throw new ApiFail(400, "invalid_request", "Clé publique illisible ou d'un autre type que ECDSA P-256."); }
            var keyId = AdminKeys.ComputeKeyId(spki);
            var code = InvitationCodes.Normalize(request.InvitationCode ?? "");
            var hash = code is null ? "" : SignedMessages.HashInvitationCode(code);
            var invitation = LiveInvitations.FirstOrDefault(i => i.CodeHash == hash)
                ?? throw new ApiFail(400, "invitation_invalid", "Code d'invitation inconnu, expiré ou déjà utilisé.");
            var proof = AdminKeys.DecodeSignature(request.Proof);
            if (proof is null || !AdminKeys.Verify(spki, SignedMessages.Enrollment(Origin, State.ServerId, hash, keyId), proof))
                throw new ApiFail(400, "proof_invalid", "Preuve de possession de la clé invalide.");
            if (State.Admins.Any(a => a.Keys.Any(k => k.KeyId == keyId)))
                throw new ApiFail(409, "conflict", "Cette clé est déjà enregistrée.");
            var now = DateTimeOffset.UtcNow;
            var key = new StoredKey
            {
                KeyId = keyId, Label = ApiText.CleanLine(request.KeyLabel, 80) ?? "Appareil", Status = "pending",
                PublicKey = Convert.ToBase64String(spki), AddedAt = now,
            };
            var admin = invitation.ForAdminId is { } forId ? State.Admins.FirstOrDefault(a => a.Id == forId && a.Status != "revoked") : null;
            if (invitation.ForAdminId is not null && admin is null)
                throw new ApiFail(400, "invitation_invalid", "Le compte de cette invitation n'existe plus.");
            if (admin is null)
            {
                admin = new StoredAdmin { Id = Guid.NewGuid(), DisplayName = invitation.DisplayName, Role = invitation.Role, Status = "pending", CreatedAt = now };
                State.Admins.Add(admin);
            }
            admin.Keys.Add(key);
            State.Invitations.Remove(invitation);
            Audit("admins.enroll", "ok", call.Http, admin, key, admin.DisplayName, key.Label);
            return new EnrollmentResponse
            {
                AdminId = admin.Id, DisplayName = admin.DisplayName, KeyId = keyId, Status = "pending",
                Fingerprint = AdminKeys.ComputeFingerprint(spki),
            };
        });
    }

    void MapAccounts(WebApplication app)
    {
        Admin(app, "GET", ApiRoutes.Admins, "admins.manage", false, _ => State.Admins.Select(Summary).ToList());

        Admin(app, "GET", "v1/admins/me", null, false, call => new MyAccount
        {
            Admin = Summary(call.Admin),
            Invitations = LiveInvitations.Where(i => i.ForAdminId == call.Admin.Id).Select(Summary).ToList(),
        });

        Admin(app, "GET", ApiRoutes.Invitations, "admins.manage", false, _ => LiveInvitations.Select(Summary).ToList());

        Admin(app, "POST", ApiRoutes.Invitations, null, true, call =>
        {
            var request = call.Read<CreateInvitationRequest>();
            var invitation = new StoredInvitation
            {
                Id = Guid.NewGuid(), CreatedAt = DateTimeOffset.UtcNow, ExpiresAt = DateTimeOffset.UtcNow.AddDays(7),
                CreatedBy = call.Admin.DisplayName, CreatedById = call.Admin.Id, ForAdminId = request.ForAdminId,
            };
            if (request.ForAdminId is { } forId)
            {
                var target = State.Admins.FirstOrDefault(a => a.Id == forId && a.Status != "revoked")
                    ?? throw new ApiFail(404, "not_found", "Compte introuvable.");
                if (target.Id != call.Admin.Id && !call.Has("admins.manage"))
                    throw new ApiFail(403, "forbidden", "Vous ne pouvez inviter un appareil que pour votre propre compte.");
                (invitation.DisplayName, invitation.Role) = (target.DisplayName, target.Role);
            }
            else
            {
                if (!call.Has("admins.manage")) throw new ApiFail(403, "forbidden", "Action non autorisée pour votre groupe.");
                invitation.DisplayName = ApiText.CleanLine(request.DisplayName, 60)
                    ?? throw new ApiFail(400, "invalid_request", "Nom de la personne invitée : 60 caractères au plus, sur une ligne.");
                invitation.Role = CheckGrantable(call, request.Role ?? "editor");
            }
            var code = InvitationCodes.Generate();
            invitation.CodeHash = SignedMessages.HashInvitationCode(InvitationCodes.Normalize(code)!);
            State.Invitations.Add(invitation);
            call.Audit("admins.invite", invitation.DisplayName, invitation.ForAdminId is null ? invitation.Role : "appareil");
            return new InvitationCreated { Invitation = Summary(invitation), Code = code };
        });

        Admin(app, "DELETE", "v1/invitations/{id:guid}", null, true, call =>
        {
            var invitation = State.Invitations.FirstOrDefault(i => i.Id == Guid.Parse(call.Route("id")))
                ?? throw new ApiFail(404, "not_found", "Invitation introuvable.");
            if (invitation.CreatedById != call.Admin.Id && !call.Has("admins.manage"))
                throw new ApiFail(403, "forbidden", "Action non autorisée pour votre groupe.");
            State.Invitations.Remove(invitation);
            call.Audit("admins.invite_deleted", invitation.DisplayName);
            return null;
        });

        Admin(app, "POST", "v1/admins/{adminId:guid}/keys/{keyId}/approve", null, true, call =>
        {
            var (admin, key) = FindKey(call);
            if (admin.Id != call.Admin.Id && !(call.Has("admins.manage") && admin.Status == "pending"))
                throw new ApiFail(403, "forbidden", "Seul le titulaire du compte peut approuver ce nouvel appareil.");
            if (key.Status != "pending") throw new ApiFail(409, "conflict", "Cette clé n'est pas en attente d'approbation.");
            var typed = AdminKeys.NormalizeFingerprint(call.Read<ApproveKeyRequest>().Fingerprint);
            if (typed is null || typed != AdminKeys.NormalizeFingerprint(AdminKeys.ComputeFingerprint(Convert.FromBase64String(key.PublicKey))))
                throw new ApiFail(409, "fingerprint_mismatch", "L'empreinte saisie ne correspond pas à celle de la clé : approbation refusée.");
            key.Status = "active";
            if (admin.Status == "pending") admin.Status = "active";
            call.Audit("admins.key_approve", admin.DisplayName, key.Label);
            return Summary(admin);
        });

        Admin(app, "POST", "v1/admins/{adminId:guid}/keys/{keyId}/revoke", null, true, call =>
        {
            var (admin, key) = FindKey(call);
            if (admin.Id != call.Admin.Id && !call.Has("admins.manage"))
                throw new ApiFail(403, "forbidden", "Action non autorisée pour votre groupe.");
            if (key.KeyId == call.Key.KeyId) throw new ApiFail(409, "conflict", "Impossible de révoquer la clé de la session en cours.");
            key.Status = "revoked";
            CloseSessions(s => s.KeyId == key.KeyId);
            call.Audit("admins.key_revoke", admin.DisplayName, key.Label);
            return Summary(admin);
        });

        Admin(app, "POST", "v1/admins/{adminId:guid}/role", "admins.manage", true, call =>
        {
            var admin = FindAdmin(call);
            if (admin.Id == call.Admin.Id) throw new ApiFail(409, "conflict", "Vous ne pouvez pas changer votre propre groupe.");
            if (admin.Status == "revoked") throw new ApiFail(409, "conflict", "Ce compte est révoqué.");
            var role = CheckGrantable(call, call.Read<ChangeRoleRequest>().Role);
            if (admin.Role == "owner" && role != "owner") KeepAnOwner(admin);
            admin.Role = role;
            call.Audit("admins.role", admin.DisplayName, role);
            return Summary(admin);
        });

        Admin(app, "POST", "v1/admins/{adminId:guid}/revoke", "admins.manage", true, call =>
        {
            var admin = FindAdmin(call);
            if (admin.Id == call.Admin.Id) throw new ApiFail(409, "conflict", "Vous ne pouvez pas révoquer votre propre compte.");
            if (admin.Role == "owner") KeepAnOwner(admin);
            admin.Status = "revoked";
            admin.Keys.ForEach(k => k.Status = "revoked");
            State.Invitations.RemoveAll(i => i.ForAdminId == admin.Id);
            CloseSessions(s => s.AdminId == admin.Id);
            call.Audit("admins.revoke", admin.DisplayName);
            return Summary(admin);
        });

        Admin(app, "GET", ApiRoutes.Groups, "admins.manage", false, _ => GroupsState());

        Admin(app, "POST", ApiRoutes.Groups, "admins.manage", true, call =>
        {
            var request = call.Read<GroupRequest>();
            var group = new StoredGroup { Revision = 1, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = call.Admin.DisplayName };
            ApplyGroup(call, group, request, []);
            var slug = new string(group.Name.Normalize(System.Text.NormalizationForm.FormD).ToLowerInvariant()
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .Select(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' ? c : '-').ToArray()).Trim('-');
            if (!AdminGroups.IsValidGroupId(slug)) slug = "groupe";
            group.Id = slug;
            for (var n = 2; Group(group.Id) is not null || !AdminGroups.IsValidGroupId(group.Id); n++) group.Id = $"{slug}-{n}";
            State.Groups.Add(group);
            call.Audit("admins.group_create", group.Name, string.Join(", ", group.Permissions));
            return GroupsState();
        });

        Admin(app, "PUT", "v1/groups/{groupId}", "admins.manage", true, call =>
        {
            var group = Group(call.Route("groupId")) ?? throw new ApiFail(404, "not_found", "Groupe introuvable.");
            if (AdminGroups.IsSystem(group.Id)) throw new ApiFail(409, "conflict", "Le groupe Propriétaire ne se modifie pas.");
            var request = call.Read<GroupRequest>();
            if (request.Revision != group.Revision)
                throw new ApiFail(409, "revision_conflict", "Ce groupe a été modifié entre-temps : rechargez la page.");
            if (group.Id == call.Admin.Role && !(request.Permissions ?? []).ToHashSet().SetEquals(group.Permissions))
                throw new ApiFail(409, "conflict", "Vous ne pouvez pas changer les permissions de votre propre groupe.");
            ApplyGroup(call, group, request, group.Permissions);
            group.Revision++;
            (group.UpdatedAt, group.UpdatedBy) = (DateTimeOffset.UtcNow, call.Admin.DisplayName);
            call.Audit("admins.group_update", group.Name, string.Join(", ", group.Permissions));
            return GroupsState();
        });

        Admin(app, "DELETE", "v1/groups/{groupId}", "admins.manage", true, call =>
        {
            var group = Group(call.Route("groupId")) ?? throw new ApiFail(404, "not_found", "Groupe introuvable.");
            if (AdminGroups.IsSystem(group.Id) || group.Id == call.Admin.Role)
                throw new ApiFail(409, "conflict", "Ce groupe ne peut pas être supprimé.");
            if (State.Admins.Any(a => a.Role == group.Id && a.Status != "revoked") || LiveInvitations.Any(i => i.Role == group.Id))
                throw new ApiFail(409, "conflict", "Ce groupe a encore des membres ou des invitations.");
            State.Groups.Remove(group);
            call.Audit("admins.group_delete", group.Name);
            return GroupsState();
        });

        Admin(app, "POST", ApiRoutes.Permissions, "admins.manage", true, call =>
        {
            var request = call.Read<CreatePermissionRequest>();
            if (!AdminGroups.IsValidPermissionName(request.Name) || request.Name != request.Name.ToLowerInvariant())
                throw new ApiFail(400, "invalid_request", "Nom de permission invalide (module.action, en minuscules).");
            if (AllPermissions.Contains(request.Name)) throw new ApiFail(409, "conflict", "Cette permission existe déjà.");
            var label = ApiText.CleanLine(request.Label, 40)
                ?? throw new ApiFail(400, "invalid_request", "Libellé : 40 caractères au plus, sur une ligne.");
            var description = AdminGroups.CleanDescription(request.Description, 200, out var valid);
            if (!valid) throw new ApiFail(400, "invalid_request", "Description : 200 caractères au plus, sur une ligne.");
            State.CustomPermissions.Add(new StoredPermission
            {
                Name = request.Name, Label = label, Description = description ?? "", CreatedAt = DateTimeOffset.UtcNow, CreatedBy = call.Admin.DisplayName,
            });
            call.Audit("admins.permission_create", request.Name, label);
            return GroupsState();
        });

        Admin(app, "DELETE", "v1/permissions/{name}", "admins.manage", true, call =>
        {
            var permission = State.CustomPermissions.FirstOrDefault(p => p.Name == call.Route("name"))
                ?? throw new ApiFail(404, "not_found", "Permission personnalisée introuvable.");
            if (!call.Has(permission.Name)) throw new ApiFail(403, "forbidden", "Vous ne détenez pas cette permission.");
            State.CustomPermissions.Remove(permission);
            State.Groups.ForEach(g => g.Permissions.Remove(permission.Name));
            call.Audit("admins.permission_delete", permission.Name);
            return GroupsState();
        });

        Admin(app, "GET", "v1/audit", "audit.read", false, call =>
        {
            var limit = Math.Clamp(int.TryParse(call.Query("limit"), out var l) ? l : 50, 1, 200);
            var start = int.TryParse(call.Query("cursor"), out var c) ? Math.Min(c, State.Audit.Count) : State.Audit.Count;
            DateTimeOffset? before = DateTimeOffset.TryParse(call.Query("before"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var b) ? b : null;
            var entries = new List<AuditEntry>();
            var index = start;
            while (index > 0 && entries.Count < limit)
                if (State.Audit[--index] is var e && (before is null || e.Timestamp < before)) entries.Add(e);
            return new AuditPage { Entries = entries, NextCursor = index > 0 ? index.ToString(CultureInfo.InvariantCulture) : null };
        });

        Admin(app, "POST", ApiRoutes.AuditExport, "audit.read", true, call =>
        {
            var request = call.Read<AuditExportRequest>();
            call.Audit("audit.export", null, $"{request.Count} entrées ; du {request.From} au {request.To} ; {request.Filters}");
            return null;
        });
    }

    (StoredAdmin, StoredKey) FindKey(Call call)
    {
        var admin = FindAdmin(call);
        return (admin, admin.Keys.FirstOrDefault(k => k.KeyId == call.Route("keyId")) ?? throw new ApiFail(404, "not_found", "Clé introuvable."));
    }

    StoredAdmin FindAdmin(Call call) =>
        State.Admins.FirstOrDefault(a => a.Id == Guid.Parse(call.Route("adminId"))) ?? throw new ApiFail(404, "not_found", "Compte introuvable.");

    /// <summary>Groupe que l'appelant peut attribuer : Propriétaire seulement par un propriétaire, sinon
    /// un groupe dont il détient toutes les permissions.</summary>
    string CheckGrantable(Call call, string role)
    {
        var group = Group(role) ?? throw new ApiFail(400, "invalid_request", $"Groupe inconnu : « {role} ».");
        var mine = PermissionsOf(call.Admin);
        if (AdminGroups.IsSystem(group.Id) ? call.Admin.Role != "owner" : group.Permissions.Except(mine).Any())
            throw new ApiFail(403, "forbidden", "Vous ne pouvez pas attribuer un groupe qui a plus de droits que le vôtre.");
        return group.Id;
    }

    void KeepAnOwner(StoredAdmin leaving)
    {
        if (!State.Admins.Any(a => a != leaving && a.Role == "owner" && a.Status == "active"))
            throw new ApiFail(409, "conflict", "Il doit rester au moins un propriétaire actif.");
    }

    /// <summary>Vérifie toute la demande avant de modifier le groupe : un refus le laisse intact.</summary>
    void ApplyGroup(Call call, StoredGroup group, GroupRequest request, List<string> before)
    {
        var name = AdminGroups.CleanName(request.Name) ?? throw new ApiFail(400, "invalid_request", "Nom du groupe : 40 caractères au plus, sur une ligne.");
        if (State.Groups.Any(g => g != group && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new ApiFail(409, "conflict", "Un groupe porte déjà ce nom.");
        var description = AdminGroups.CleanDescription(request.Description, 200, out var valid);
        if (!valid) throw new ApiFail(400, "invalid_request", "Description : 200 caractères au plus, sur une ligne.");
        var permissions = (request.Permissions ?? []).Distinct().ToList();
        if (permissions.Except(AllPermissions).Any()) throw new ApiFail(400, "invalid_request", "Permission inconnue.");
        if (permissions.Except(before).Except(PermissionsOf(call.Admin)).Any())
            throw new ApiFail(403, "forbidden", "Vous ne pouvez donner que des permissions que vous détenez.");
        (group.Name, group.Description, group.Permissions) = (name, description, permissions);
    }

    GroupsState GroupsState()
    {
        var all = AllPermissions.ToList();
        List<string> Of(StoredGroup g) => g.Id == "owner" ? all : g.Permissions;
        return new GroupsState
        {
            Groups = State.Groups.OrderBy(g => !AdminGroups.IsSystem(g.Id)).ThenBy(g => g.Name, StringComparer.CurrentCulture)
                .Select(g => new GroupSummary
                {
                    Id = g.Id, Name = g.Name, Description = g.Description, System = AdminGroups.IsSystem(g.Id), Permissions = Of(g),
                    MemberCount = State.Admins.Count(a => a.Role == g.Id && a.Status != "revoked"),
                    InvitationCount = LiveInvitations.Count(i => i.Role == g.Id && i.ForAdminId is null),
                    UpdatedAt = g.UpdatedAt, UpdatedBy = g.UpdatedBy, Revision = g.Revision,
                }).ToList(),
            Permissions = AdminPermissions.BuiltIn.Select(p => new PermissionSummary { Name = p, Label = AdminPermissions.BuiltInLabel(p)!, BuiltIn = true })
                .Concat(State.CustomPermissions.Select(p => new PermissionSummary
                    { Name = p.Name, Label = p.Label, Description = p.Description, CreatedAt = p.CreatedAt, CreatedBy = p.CreatedBy }))
                .Select(p => p with { GroupCount = State.Groups.Count(g => Of(g).Contains(p.Name)) }).ToList(),
        };
    }
}
