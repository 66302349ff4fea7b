// Stand-in : demandes des joueurs (défi à preuve de travail, dépôt, captures) et boîte de réception
// de la console (synthèse, liste, détail, traitement, suppression, captures).
using System.Globalization;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Contracts.Security;

namespace LauncherApiServer;

public sealed partial class Server
{
    readonly Dictionary<string, (string Nonce, DateTimeOffset ExpiresAt)> _feedbackChallenges = new();
    readonly Dictionary<string, (string FeedbackId, DateTimeOffset ExpiresAt)> _uploadTokens = new();

    string AttachmentPath(StoredFeedback f, FeedbackAttachmentInfo a) =>
        Path.Combine(DataDir, "feedback", f.Summary.Id, $"{a.Index}.{a.Format}");

    FeedbackDetail Detail(StoredFeedback f) => new()
    {
        Summary = f.Summary with { AttachmentCount = f.Attachments.Count, HasNote = f.AdminNote is not null },
        FormVersion = f.FormVersion, FormRevision = f.FormRevision, Form = f.Form, Fields = f.Fields, Tech = f.Tech,
        Attachments = f.Attachments, AdminNote = f.AdminNote, StatusChangedBy = f.StatusChangedBy,
    };

    StoredFeedback FindFeedback(Call call)
    {
        var gameId = CheckGame(call.Route("gameId"));
        return State.Feedback.FirstOrDefault(f => f.Summary.Id == call.Route("id") && f.Summary.GameId == gameId)
               ?? throw new ApiFail(404, "not_found", "Demande introuvable.");
    }

    void MapFeedback(WebApplication app)
    {
        Public(app, "POST", "v1/feedback/challenge", _ =>
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var old in _feedbackChallenges.Where(c => c.Value.ExpiresAt < now).ToList()) _feedbackChallenges.Remove(old.Key);
            var id = Files.Hex(16);
            _feedbackChallenges[id] = (Base64Url.Encode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)), now.AddMinutes(10));
            return new FeedbackChallenge { ChallengeId = id, Nonce = _feedbackChallenges[id].Nonce, Difficulty = FeedbackProof.MinDifficulty, ExpiresAt = now.AddMinutes(10) };
        });

        Public(app, "POST", "v1/feedback", call =>
        {
            var submission = call.Read<FeedbackSubmission>();
            if (!_feedbackChallenges.Remove(submission.ChallengeId, out var challenge) || challenge.ExpiresAt < DateTimeOffset.UtcNow ||
                !Base64Url.TryDecode(challenge.Nonce, out var nonce) || !FeedbackProof.Verify(nonce, FeedbackProof.MinDifficulty, submission.Solution))
                throw new ApiFail(400, "proof_invalid", "Vérification anti-abus échouée : renvoyez la demande.");
            var gameId = CheckGame(submission.GameId);
            var forms = State.Forms ?? FeedbackFormRules.Defaults();
            var form = forms.Find(submission.Kind);
            if (submission.FormRevision != forms.Revision || form is null || form.Hidden)
                throw new ApiFail(409, "feedback_form_changed", "Les formulaires ont changé : vérifiez votre demande puis renvoyez-la.");
            var errors = new List<string>();
            var clean = FeedbackRules.Validate(submission, form, errors);
            if (clean is null || errors.Count > 0) throw new ApiFail(400, "invalid_request", errors.FirstOrDefault() ?? "Demande invalide.");
            var feedback = new StoredFeedback
            {
                Summary = new FeedbackSummary
                {
                    Id = Files.Hex(16), Reference = FeedbackRules.NewReference(), GameId = gameId, Kind = clean.Kind, Title = clean.Title,
                    Status = FeedbackStatuses.New, ReceivedAt = DateTimeOffset.UtcNow, Badge = form.Badge(clean.Fields) ?? "", Revision = 1,
                    HasLinks = FeedbackLinks.Contains(clean.Title) || clean.Fields.Values.Any(FeedbackLinks.Contains),
                },
                FormVersion = clean.FormVersion, FormRevision = clean.FormRevision, Form = form, Fields = clean.Fields, Tech = clean.Tech,
                Announced = form.AllowAttachments ? Math.Clamp(clean.AttachmentCount, 0, 3) : 0,
            };
            State.Feedback.Add(feedback);
            string? token = null;
            if (feedback.Announced > 0)
                _uploadTokens[token = Base64Url.Encode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))] =
                    (feedback.Summary.Id, DateTimeOffset.UtcNow.AddMinutes(30));
            Audit("feedback.submit", "ok", call.Http, null, null, feedback.Summary.Reference, $"{gameId} / {clean.Kind}");
            return new FeedbackSubmitted { Reference = feedback.Summary.Reference, UploadToken = token };
        }, FeedbackRules.MaxRequestBytes);

        Public(app, "PUT", "v1/feedback/attachments/{index:int}", call =>
        {
            var token = call.Http.Request.Headers["X-GL-Feedback-Upload"].ToString();
            if (!_uploadTokens.TryGetValue(token, out var upload) || upload.ExpiresAt < DateTimeOffset.UtcNow ||
                State.Feedback.FirstOrDefault(f => f.Summary.Id == upload.FeedbackId) is not { } feedback)
                throw new ApiFail(410, "upload_token_expired", "Délai d'envoi des captures dépassé.");
            var index = int.Parse(call.Route("index"), CultureInfo.InvariantCulture);
            if (index < 1 || index > feedback.Announced) throw new ApiFail(400, "invalid_request", "Capture non annoncée.");
            if (feedback.Attachments.Any(a => a.Index == index)) throw new ApiFail(409, "conflict", "Capture déjà reçue.");
            if (FeedbackImages.Sanitize(call.Body, out var info, out var clean) is { } problem) throw new ApiFail(400, "invalid_request", problem);
            var attachment = new FeedbackAttachmentInfo { Index = index, Format = info!.Format, Width = info.Width, Height = info.Height, Bytes = clean!.Length };
            Files.WriteAtomic(AttachmentPath(feedback, attachment), clean);
            feedback.Attachments.Add(attachment);
            Audit("feedback.attachment", "ok", call.Http, null, null, feedback.Summary.Reference, $"capture {index}");
            return new FeedbackAttachmentStored { Index = index };
        }, FeedbackImages.MaxRequestBytes);

        Admin(app, "GET", ApiRoutes.FeedbackOverview, "feedback.read", false, _ => new FeedbackOverview
        {
            Enabled = true, RetentionClosedMonths = 6, RetentionMaxMonths = 24,
            Games = State.Games.Select(g => new FeedbackGameCounts
            {
                GameId = g, New = State.Feedback.Count(f => f.Summary.GameId == g && f.Summary.Status == FeedbackStatuses.New),
                Open = State.Feedback.Count(f => f.Summary.GameId == g && !FeedbackStatuses.IsClosed(f.Summary.Status)),
                Total = State.Feedback.Count(f => f.Summary.GameId == g),
            }).ToList(),
        });

        Admin(app, "GET", "v1/games/{gameId}/feedback", "feedback.read", false, call =>
        {
            var gameId = CheckGame(call.Route("gameId"));
            string? kind = call.Query("kind"), status = call.Query("status");
            // « open » et « closed » regroupent les statuts (à traiter ; traitées, rejetées, doublons).
            var matches = State.Feedback.Where(f => f.Summary.GameId == gameId && (kind is null || f.Summary.Kind == kind) && status switch
                {
                    null => true,
                    "open" => !FeedbackStatuses.IsClosed(f.Summary.Status),
                    "closed" => FeedbackStatuses.IsClosed(f.Summary.Status),
                    _ => f.Summary.Status == status,
                })
                .OrderByDescending(f => f.Summary.ReceivedAt).ToList();
            var start = int.TryParse(call.Query("cursor"), out var c) ? c : 0;
            var limit = Math.Clamp(int.TryParse(call.Query("limit"), out var l) ? l : 100, 1, 100);
            return new FeedbackPage
            {
                Items = matches.Skip(start).Take(limit).Select(f => Detail(f).Summary).ToList(), Total = matches.Count,
                NextCursor = start + limit < matches.Count ? (start + limit).ToString(CultureInfo.InvariantCulture) : null,
            };
        });

        Admin(app, "GET", "v1/games/{gameId}/feedback/{id}", "feedback.read", false, call =>
        {
            var feedback = FindFeedback(call);
            call.Audit("feedback.view", feedback.Summary.Reference);
            Save();
            return Detail(feedback);
        });

        Admin(app, "PUT", "v1/games/{gameId}/feedback/{id}", "feedback.manage", true, call =>
        {
            var feedback = FindFeedback(call);
            var request = call.Read<FeedbackUpdateRequest>();
            if (request.Revision != feedback.Summary.Revision)
                throw new ApiFail(409, "revision_conflict", "Cette demande a été modifiée entre-temps : rechargez-la.");
            if (!FeedbackStatuses.IsValid(request.Status)) throw new ApiFail(400, "invalid_request", "Statut inconnu.");
            var note = FeedbackRules.CleanAdminNote(request.AdminNote, out var valid);
            if (!valid) throw new ApiFail(400, "invalid_request", $"Note : {FeedbackRules.MaxAdminNoteLength} caractères au plus, sans caractère spécial.");
            var now = DateTimeOffset.UtcNow;
            if (request.Status != feedback.Summary.Status)
            {
                feedback.Summary = feedback.Summary with { Status = request.Status, StatusChangedAt = now };
                feedback.StatusChangedBy = call.Admin.DisplayName;
            }
            feedback.AdminNote = note;
            feedback.Summary = feedback.Summary with { Revision = feedback.Summary.Revision + 1 };
            call.Audit("feedback.update", feedback.Summary.Reference, request.Status);
            return Detail(feedback);
        });

        Admin(app, "DELETE", "v1/games/{gameId}/feedback/{id}", "feedback.manage", true, call =>
        {
            var feedback = FindFeedback(call);
            State.Feedback.Remove(feedback);
            var folder = Path.Combine(DataDir, "feedback", feedback.Summary.Id);
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            call.Audit("feedback.delete", feedback.Summary.Reference);
            return null;
        });

        Admin(app, "GET", "v1/games/{gameId}/feedback/{id}/attachments/{index:int}", "feedback.read", false, call =>
        {
            var feedback = FindFeedback(call);
            var attachment = feedback.Attachments.FirstOrDefault(a => a.Index.ToString(CultureInfo.InvariantCulture) == call.Route("index"))
                ?? throw new ApiFail(404, "not_found", "Capture introuvable.");
            return Results.File(File.ReadAllBytes(AttachmentPath(feedback, attachment)), attachment.Format == "png" ? "image/png" : "image/jpeg");
        });
    }
}
