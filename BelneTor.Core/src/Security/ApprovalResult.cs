/*
 * Outcomes of an approval check; Approved, the first, has value zero.
 */
namespace BelneTor.Core.Security;

public enum ApprovalResult
    {
        Approved,
        MissingKey,
        UnknownSession,
        InvalidKey,
        DeviceMismatch,
        Expired
    }
