namespace FenbeBex.Protocol;

/// <summary>
/// Canonical outcome codes for submit_result.result.
/// </summary>
public static class Outcomes
{
    // These strings are sent to the server, so changing one changes the protocol.
    public const string Ok = "ok";
    public const string TallyUnreachable = "tally_unreachable"; // reachability/network only — NEVER for a real Tally error
    public const string CompanyNotOpen = "company_not_open";
    public const string Timeout = "timeout";
    public const string TallyError = "tally_error"; // a <LINEERROR> — never mapped to tally_unreachable
    // SignatureInvalid and Expired correspond to the non-Ok VerifyResult values.
    public const string SignatureInvalid = "signature_invalid";
    public const string Expired = "expired";
    public const string RejectedByPolicy = "rejected_by_policy";
    public const string BackupPathMissing = "backup_path_missing"; // a delete/alter preflight with no backup_path
}

/// <summary>Result of validating a signed command envelope before executing it.</summary>
public enum VerifyResult
{
    // Values are explicit. Ok is 0, so default(VerifyResult) is Ok.
    Ok = 0,
    SignatureInvalid = 1,
    Expired = 2,
}
