using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Contracts.Security;

namespace GameLauncher.ApiClient;

/// <summary>Client HTTP de l’API du serveur d’administration.</summary>
public sealed class LauncherApiClient : IDisposable
	{
	// Timeout par requête appliqué autour de SendAsync : il couvre les en-têtes ET la lecture du
	// corps. À l’expiration, la requête est interrompue sans détruire le client partagé.
	private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

	/// <summary>Écart d’horloge toléré avec le serveur avant de refuser la connexion.</summary>
	public static readonly TimeSpan MaxClockOffset = TimeSpan.FromHours(1);

	private const long MaxResponseBytes = 1024 * 1024;

	private readonly HttpClient _http;
	private readonly bool _ownsHttp;

	/// <param name="handler">Transport enfichable pour les TESTS (serveur en mémoire) : quand non
	/// nul, le client ne dispose ni du handler NI du HttpClient, dont le propriétaire est l’appelant.</param>
	public LauncherApiClient(Uri apiBaseUrl, string userAgent, HttpMessageHandler? handler = null)
		{
		// Plain http is allowed only for a loopback host; any other http address or a relative URI
		// is rejected.
		if (!apiBaseUrl.IsAbsoluteUri ||
		    (apiBaseUrl.Scheme != Uri.UriSchemeHttps &&  // http:// n'est admis qu'en loopback (tests/dev)
		     (apiBaseUrl.Scheme != Uri.UriSchemeHttp || !apiBaseUrl.IsLoopback)))
			throw new ArgumentException("L'adresse de l'API doit être en https://.", nameof(apiBaseUrl));
		// Origine canonique du signé : exclut paramètres et fragment.
		if (!string.IsNullOrEmpty(apiBaseUrl.Query) || !string.IsNullOrEmpty(apiBaseUrl.Fragment))
			throw new ArgumentException("L'adresse de l'API ne doit contenir ni paramètres ni fragment.", nameof(apiBaseUrl));
		BaseUrl = apiBaseUrl.AbsoluteUri.EndsWith('/') ? apiBaseUrl : new Uri(apiBaseUrl.AbsoluteUri + "/");
		Origin = SignedMessages.NormalizeOrigin(BaseUrl);
		// Ownership follows the handler: the same flag is passed to HttpClient so it disposes the
		// transport only when this class created it, and Dispose skips the HttpClient otherwise.
		_ownsHttp = handler is null;
		var transport = handler ?? new SocketsHttpHandler
			{
			AllowAutoRedirect = false,                        // jamais suivre une redirection post-TLS
			ConnectTimeout = TimeSpan.FromSeconds(15),
			AutomaticDecompression = DecompressionMethods.None,
			PooledConnectionLifetime = TimeSpan.FromMinutes(5)   // renouvelle DNS/sockets (éviter de sticker à une IP morte)
			};
		// Le timeout GLOBAL du HttpClient reste désactivé (Infinite) : chaque SendAsync porte SON propre timeout.
		_http = new HttpClient(transport, handler is null) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
		_http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
		_http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		}

	public Uri BaseUrl { get; }
	public string Origin { get; }

	/// <summary>Infos publiques du serveur (non authentifié).</summary>
	public Task<ServerInfo> GetInfoAsync(CancellationToken ct = default) =>
		SendAsync<ServerInfo>(HttpMethod.Get, "v1/info", body: null, prepare: null, ct, maxResponseBytes: MaxResponseBytes);

	/// <summary>
	/// Authentifié : challenge (nonce + état serveur) puis preuve signée du compte. Le client
	/// vérifie l'origine renvoyée par le serveur (mauvaise URL détectée avant envoi de la preuve).
	/// </summary>
	public async Task<AdminSession> LoginAsync(IAdminSigner signer, string? clientName = null, CancellationToken ct = default)
		{
		var challenge = await SendAsync<ChallengeResponse>(
			HttpMethod.Post, "v1/auth/challenge",
			Serialize(new ChallengeRequest { KeyId = signer.KeyId }), prepare: null, ct,
			maxResponseBytes: MaxResponseBytes).ConfigureAwait(false);
		// Écart d'horloge avec le serveur : au-delà de MaxClockOffset, la connexion est refusée avec
		// un message explicite ; sinon l'écart est transmis à la session.
		var skew = challenge.ServerTime == default ? TimeSpan.Zero : challenge.ServerTime - DateTimeOffset.UtcNow;
		// Duration() makes the limit symmetric, so a client clock ahead or behind by more than an
		// hour is refused; a server that sends no time yields a zero skew and always passes.
		if (skew.Duration() > MaxClockOffset)
			throw new ApiException(0, "clock_skew",
				$"L'horloge de votre PC diffère de plus d'une heure de celle du serveur ({skew.TotalHours:+0.0;-0.0} h) : corrigez la date et l'heure de Windows.");
		// Checked before signing, so no proof is produced for an origin other than the one this
		// client was built with.
		EnsureSameOrigin(challenge.Origin);
		var message = SignedMessages.Login(Origin, challenge.ServerId, challenge.ChallengeId, challenge.Nonce, signer.KeyId);
		var signature = await signer.SignAsync(message, ct).ConfigureAwait(false);
		var login = await SendAsync<LoginResponse>(
			HttpMethod.Post, "v1/auth/login",
			Serialize(new LoginRequest
				{
				ChallengeId = challenge.ChallengeId,
				KeyId = signer.KeyId,
				Signature = Convert.ToBase64String(signature),
				ClientName = clientName
				}),
			prepare: null, ct, maxResponseBytes: MaxResponseBytes).ConfigureAwait(false);
		return new AdminSession(this, signer, challenge.ServerId, login, skew);
		}

	/// <summary>Invitation : preuve signée par la CLÉ QUI SERA ADMIN (prouve la possession du privé).</summary>
	public async Task<EnrollmentResponse> EnrollAsync(string invitationCode, IAdminSigner signer, string keyLabel, CancellationToken ct = default)
		{
		// Normalization happens before any request, so a malformed code fails locally with a
		// 400-style error and no server round trip.
		var code = InvitationCodes.Normalize(invitationCode) ??
		           throw new ApiException(400, "invitation_invalid", "Code d'invitation mal saisi.");
		var info = await GetInfoAsync(ct).ConfigureAwait(false);
		// Enrollment fetches the server identity through GetInfoAsync and verifies its origin
		// before the key signs anything.
		EnsureSameOrigin(info.Origin);
		var hash = SignedMessages.HashInvitationCode(code);
		var proof = await signer.SignAsync(
			SignedMessages.Enrollment(Origin, info.ServerId, hash, signer.KeyId), ct).ConfigureAwait(false);
		return await SendAsync<EnrollmentResponse>(
			HttpMethod.Post, "v1/enrollment",
			Serialize(new EnrollmentRequest
				{
				InvitationCode = code,
				PublicKey = Convert.ToBase64String(signer.PublicKey),
				KeyLabel = keyLabel,
				Proof = Convert.ToBase64String(proof)
				}), prepare: null, ct, maxResponseBytes: MaxResponseBytes).ConfigureAwait(false);
		}

	/// <summary>Retour joueur : défi anti-abus (preuve de travail, solution calculée EN ARRIÈRE-PLAN)
	/// puis dépôt. Les captures éventuelles sont envoyées une par une après le dépôt : un échec
	/// n'efface PAS le dépôt ; il est remonté via <see cref="FeedbackSendResult"/>.</summary>
	public async Task<FeedbackSubmitted> SendFeedbackAsync(FeedbackSubmission submission, CancellationToken ct = default) =>
		(await SendFeedbackAsync(submission, Array.Empty<byte[]>(), ct).ConfigureAwait(false)).Submitted;

	public async Task<FeedbackSendResult> SendFeedbackAsync(
		FeedbackSubmission submission, IReadOnlyList<byte[]> attachments, CancellationToken ct = default)
		{
		// Checked before any network call, so an oversized list costs neither a challenge nor a
		// proof of work.
		if (attachments.Count > 3)
			throw new ArgumentException("Trop de captures.", nameof(attachments));
		// AttachmentCount is set from the actual list before the proof of work, so the deposit
		// announces exactly how many uploads will follow.
		var sent = await SendSubmissionAsync(submission with { AttachmentCount = attachments.Count }, ct).ConfigureAwait(false);
		var uploaded = 0;
		string? acceptError = null;
		// Uploads only run when the server returned an upload token; without one the loop does
		// nothing and the result reports zero uploaded with no error.
		for (var i = 0; i < attachments.Count && sent.UploadToken is { } token; i++)
			{
			var index = i + 1;
			// At most two attempts per attachment: a status 0 failure on attempt 1 loops again,
			// any other ApiException or a second failure records the message and moves to the next
			// attachment.
			for (var attempt = 1; ; attempt++)
				{
				try
					{
					await SendAsync<FeedbackAttachmentStored>(
						HttpMethod.Put, ApiRoutes.FeedbackAttachment(index), attachments[i],
						request => request.Headers.Add("X-GL-Feedback-Upload", token),
						ct, contentType: "application/octet-stream", timeout: TimeSpan.FromMinutes(2),
						maxResponseBytes: MaxResponseBytes).ConfigureAwait(false);
					uploaded++;
					break;
					}
				catch (ApiException e) when (e.Status == 0 && attempt < 2)
					{
					// Échec de transport (pas de réponse du serveur) : un seul nouvel essai.
					}
				catch (ApiException e)
					{
					// Le serveur a répondu par un refus, ou le nouvel essai a échoué : pas d'autre essai,
					// l'erreur est remontée pour un message honnête.
					acceptError = e.Message;
					// Only the last failure's message is kept; an earlier attachment's error is
					// overwritten if a later one also fails.
					break;
					}
				}
			}
		return new FeedbackSendResult(sent, uploaded, acceptError);
		}

	private async Task<FeedbackSubmitted> SendSubmissionAsync(FeedbackSubmission submission, CancellationToken ct)
		{
		var challenge = await SendAsync<FeedbackChallenge>(
			HttpMethod.Post, "v1/feedback/challenge", body: null, prepare: null, ct,
			maxResponseBytes: MaxResponseBytes).ConfigureAwait(false);
		// Bounds the work before solving: a difficulty above 26 or a nonce empty or longer than 64
		// bytes is treated as an unreadable response rather than sent to the solver.
		if (challenge.Difficulty < 0 || challenge.Difficulty > 26 ||
		    !Base64Url.TryDecode(challenge.Nonce, out var nonce) || nonce.Length is 0 or > 64)
			throw new ApiException(0, "invalid_response", "Réponse du serveur illisible.");
		// CPU coûteux : jamais sur le thread appelant (UI). Le token d'annulation est honoré dans la boucle.
		var solution = await Task.Run(() => FeedbackProof.Solve(nonce, challenge.Difficulty, ct), ct).ConfigureAwait(false);
		return await SendAsync<FeedbackSubmitted>(
			HttpMethod.Post, "v1/feedback",
			Serialize(submission with { ChallengeId = challenge.ChallengeId, Solution = solution }),
			prepare: null, ct, maxResponseBytes: MaxResponseBytes).ConfigureAwait(false);
		}

	// ------------------------------------------------------------------ transport

	internal static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, ApiJson.Options);

	internal Uri Resolve(string route)
		{
		// Rejecting leading slashes, backslashes and schemes keeps a route relative; otherwise new
		// Uri(BaseUrl, route) would replace the base path or host.
		if (string.IsNullOrEmpty(route) || route.StartsWith('/') || route.StartsWith('\\') ||
		    route.Contains("://", StringComparison.Ordinal))
			throw new ArgumentException($"Route invalide : « {route} ».", nameof(route));
		var uri = new Uri(BaseUrl, route);
		// A second check after resolution catches routes such as "../" that climb above the base
		// path while staying relative.
		if (uri.Scheme != BaseUrl.Scheme || uri.Host != BaseUrl.Host || uri.Port != BaseUrl.Port ||
		    !uri.AbsolutePath.StartsWith(BaseUrl.AbsolutePath, StringComparison.Ordinal))
			throw new ArgumentException($"Route hors de l'API : « {route} ».", nameof(route));
		return uri;
		}

	/// <summary>Corps binaire optionnel ; préparation de requête optionnelle (en-têtes).
	/// <paramref name="timeout"/> remplace le défaut 30 s.
	/// <paramref name="maxResponseBytes"/> : plafond du corps lu, appliqué AVANT le parsing.</summary>
	internal async Task<T> SendAsync<T>(HttpMethod method, string route, byte[]? body, Action<HttpRequestMessage>? prepare,
		CancellationToken ct, string contentType = "application/json", TimeSpan? timeout = null,
		long maxResponseBytes = MaxResponseBytes)
		{
		using var request = new HttpRequestMessage(method, Resolve(route));
		if (body is not null)
			{
			request.Content = new ByteArrayContent(body);
			request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType)
				{
				// charset n'a de sens que pour le JSON : binaire = type nu.
				CharSet = contentType == "application/json" ? "utf-8" : null
				};
			}
		prepare?.Invoke(request);
		// The linked source cancels on either the caller's token or the deadline; the catch
		// filters below tell them apart by checking ct, so a caller cancellation surfaces as
		// OperationCanceledException rather than a timeout ApiException.
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		deadline.CancelAfter(timeout ?? RequestTimeout);
		HttpResponseMessage response;
		try
			{
			// ResponseHeadersRead returns once headers arrive, which lets ReadBoundedAsync enforce
			// the size cap instead of the whole body being buffered first.
			response = await _http
				.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
				.ConfigureAwait(false);
			}
		catch (HttpRequestException e)
			{
			throw new ApiException(0, "unreachable", $"Serveur d'administration injoignable ({e.Message}).", e);
			}
		catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
			{
			throw new ApiException(0, "timeout", "Le serveur d'administration ne répond pas.", e);
			}
		using (response)
			{
			byte[] raw;
			try
				{
				// The same deadline token covers the body read, so a server that sends headers
				// quickly but trickles the body still hits the per-request timeout.
				raw = await ReadBoundedAsync(response, deadline.Token, maxResponseBytes).ConfigureAwait(false);
				}
			catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
				{
				throw new ApiException(0, "timeout", "Le serveur d'administration ne répond pas.", e);
				}
			catch (Exception e) when (e is HttpRequestException or IOException)   // coupure en plein corps (reset, CDN) : panne NETTE, pas exception brute
				{
				throw new ApiException(0, "unreachable", $"Connexion au serveur d'administration interrompue ({e.Message}).", e);
				}
			if (!response.IsSuccessStatusCode)
				throw ToException(response, raw);
			// NoContent and byte[] skip JSON parsing; byte[] returns the raw bounded body, which
			// may be empty.
			if (typeof(T) == typeof(NoContent))
				return (T)(object)NoContent.Value;
			if (typeof(T) == typeof(byte[]))
				return (T)(object)raw;
			try
				{
				// A literal JSON null is turned into a JsonException so it is reported as
				// invalid_response instead of returning null.
				return JsonSerializer.Deserialize<T>(raw, ApiJson.Options) ??
				       throw new JsonException("réponse vide");
				}
			catch (JsonException e)
				{
				throw new ApiException((int)response.StatusCode, "invalid_response",
					"Réponse du serveur illisible.", e);
				}
			}
		}

	/// <summary>Lecture plafonnée du corps : une longueur déclarée trop grande est refusée sans
	/// lecture, un corps sans longueur déclarée est borné pendant la lecture.</summary>
	private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken ct, long maxBytes)
		{
		// A Content-Length equal to maxBytes passes; only a strictly larger declared length is
		// refused without reading.
		if (response.Content.Headers.ContentLength > maxBytes)   // déclaré : refus sans lire
			throw new ApiException((int)response.StatusCode, "invalid_response",
				"Réponse du serveur trop volumineuse.");
		await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
		using var buffer = new MemoryStream();
		var chunk = new byte[16 * 1024];
		int read;
		while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
			{
			// The check runs before the chunk is written, so the buffer never grows past maxBytes;
			// a body of exactly maxBytes is accepted. A missing Content-Length makes the earlier
			// comparison false, so only this bound applies.
			if (buffer.Length + read > maxBytes)             // non déclaré (chunked) : borne vérifiée en lecture
				throw new ApiException((int)response.StatusCode, "invalid_response",
					"Réponse du serveur trop volumineuse.");
			buffer.Write(chunk, 0, read);
			}
		return buffer.ToArray();
		}

	private static ApiException ToException(HttpResponseMessage response, byte[] body)
		{
		var status = (int)response.StatusCode;
		// Retry-After lu d'abord : remonté sur tous les chemins d'erreur.
		var retryAfter = RetryAfterOf(response);
		try
			{
			// A JSON error with an empty message falls through to the status-based text, so the
			// user never sees a blank error.
			if (body.Length > 0 &&
			    JsonSerializer.Deserialize<ApiError>(body, ApiJson.Options) is { Message.Length: > 0 } error)
				return new ApiException(status, error.Code, error.Message) { RetryAfter = retryAfter };
			}
		catch (JsonException) { } // corps non-JSON (proxy) : message générique ci-dessous
		var (code, message) = status switch
			{
			401 => ("unauthorized", "Session expirée : reconnectez-vous."),
			403 => ("forbidden", "Action non autorisée."),
			404 => ("not_found", "Adresse inconnue sur le serveur (version de l'API ?)."),
			413 => ("invalid_request", "Requête trop volumineuse pour le serveur (envoi de fichiers : vérifiez nginx-publications.conf sur le VPS)."),
			429 => ("rate_limited", "Trop de requêtes : patientez une minute."),
			_ when status >= 500 => ("error", $"Erreur du serveur ({status})."),
			_ => ("error", $"Réponse inattendue du serveur ({status})."),
			};
		return new ApiException(status, code, message) { RetryAfter = retryAfter };
		}

	private static TimeSpan? RetryAfterOf(HttpResponseMessage response)
		{
		// Delta takes precedence; a Date form is turned into a remaining delay against the local
		// clock.
		var delta = response.Headers.RetryAfter?.Delta
		            ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : (TimeSpan?)null);
		// A negative result, such as a Date already in the past, is dropped instead of being
		// returned as a negative wait.
		return delta is { } d && d >= TimeSpan.Zero ? d : null;
		}

	private void EnsureSameOrigin(string? serverOrigin)
		{
		// Compared case-insensitively; a null origin from the server never matches and is refused.
		if (!string.Equals(serverOrigin, Origin, StringComparison.OrdinalIgnoreCase))
			throw new ApiException(0, "origin_mismatch",
				$"Le serveur se présente comme « {serverOrigin} » au lieu de « {Origin} » : configuration à vérifier (PublicOrigin).");
		}

	public void Dispose()
		{
		if (_ownsHttp)
			_http.Dispose();
		}
	}
