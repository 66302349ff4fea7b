using System.Buffers.Binary;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Disponibilité du TPM 2.0 côté launcher. <see cref="IsAvailable"/>=true signifie seulement
/// « un TPM est joignable ».
/// </summary>
public sealed record TpmAvailability(bool IsAvailable, string Message)
{
    /// <summary>TPM non pris en charge sur ce système.</summary>
    public static readonly TpmAvailability Unsupported = new(false,
        "Puce de sécurité (TPM) non prise en charge par ce launcher sur ce système.");
}

/// <summary>
/// État du verrouillage anti-martèlement du TPM 2.0, décodé depuis la réponse à
/// TPM2_GetCapability(TPM_CAP_TPM_PROPERTIES) par <see cref="FromCapabilityResponse"/>.
/// </summary>
public sealed record TpmLockoutInfo(int Failures, int MaxTries, TimeSpan RecoveryInterval, bool InLockout)
{
    // TPM_PT_PERMANENT, TPM_PT_LOCKOUT_COUNTER, TPM_PT_MAX_AUTH_FAIL, TPM_PT_LOCKOUT_INTERVAL.
    private const uint PtPermanent = 512;
    private const uint PtLockoutCounter = 526;
    private const uint PtMaxAuthFail = 527;
    private const uint PtLockoutInterval = 528;
    // Bit inLockout de TPMA_PERMANENT.
    internal const uint PermanentInLockout = 512;

    /// <summary>
    /// Locked when the chip reports lockout, or when failures reach a nonzero limit; a limit of
    /// zero alone never locks.
    /// </summary>
    public bool IsLockedOut => InLockout || (MaxTries > 0 && Failures >= MaxTries);
    public int RemainingTries => Math.Max(0, MaxTries - Failures);
    public bool HealsWithTime => RecoveryInterval > TimeSpan.Zero;

    public TimeSpan MaxWait =>
        IsLockedOut && HealsWithTime
            ? RecoveryInterval * Math.Max(1, Failures - MaxTries + 1)
            : TimeSpan.Zero;

    /// <summary>Décode la réponse brute ; null si elle n'a pas la forme attendue ou s'il manque
    /// une des propriétés de verrouillage.</summary>
    public static TpmLockoutInfo? FromCapabilityResponse(ReadOnlySpan<byte> response)
    {
        // 19 bytes is the fixed header before the first property: tag, size, response code,
        // moreData, capability and count.
        if (response.Length < 19) return null;
        if (BinaryPrimitives.ReadUInt16BigEndian(response) != 0x8001) return null;            // tag
        if (BinaryPrimitives.ReadUInt32BigEndian(response[6..]) != 0) return null;             // responseCode [6..9]
        if (BinaryPrimitives.ReadUInt32BigEndian(response[11..]) != 6) return null;            // capability = TPM_CAP_TPM_PROPERTIES

        var properties = BinaryPrimitives.ReadUInt32BigEndian(response[15..]);                 // nombre de propriétés
        uint? permanent = null, lockoutCounter = null, maxAuthFail = null, lockoutInterval = null;
        // The loop stops at the declared count or at the end of the buffer, whichever comes first,
        // so a wrong count never reads out of range; a long index avoids overflow.
        for (var i = 0L; i < properties && 19 + (i + 1) * 8 <= response.Length; i++)
        {
            var entry = response.Slice(19 + (int)i * 8, 8);
            var value = BinaryPrimitives.ReadUInt32BigEndian(entry[4..]);
            switch (BinaryPrimitives.ReadUInt32BigEndian(entry))
            {
                case PtPermanent: permanent = value; break;
                case PtLockoutCounter: lockoutCounter = value; break;
                case PtMaxAuthFail: maxAuthFail = value; break;
                case PtLockoutInterval: lockoutInterval = value; break;
            }
        }

        // A missing permanent property is treated as not in lockout rather than rejecting the
        // response.
        if (lockoutCounter == null || maxAuthFail == null || lockoutInterval == null) return null;
        var inLockout = permanent is { } value0 && (value0 & PermanentInLockout) != 0;

        // Compteurs bornés à int.MaxValue.
        return new TpmLockoutInfo(
            (int)Math.Min(lockoutCounter.Value, int.MaxValue),
            (int)Math.Min(maxAuthFail.Value, int.MaxValue),
            TimeSpan.FromSeconds(lockoutInterval.Value),
            inLockout);
    }
}
