using GameLauncher.Contracts.Dtos;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Clé créée sur ce PC. <see cref="Enrollment"/> et <see cref="EnrollmentUnconfirmed"/> tous deux
/// null : clé créée sans enregistrement auprès du serveur.
/// </summary>
/// <param name="EnrollmentUnconfirmed">Le serveur n'a pas répondu à l'enregistrement : le message à montrer.</param>
public sealed record AdminKeyCreation(
    string KeyPath,
    string PublicKeyPath,
    string Fingerprint,
    string KeyId,
    bool IsTpm,
    EnrollmentResponse? Enrollment,
    string? EnrollmentUnconfirmed);
