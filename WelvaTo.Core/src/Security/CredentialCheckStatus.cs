/*
 * Outcomes of a credential check, separating specific logon failure causes from unverifiable
 * cases.
 */
namespace WelvaTo.Core.Security;

/// <summary>Credential-Check-Status.</summary>
public enum CredentialCheckStatus
{
    NotConfigured,
    Valid,
    WrongUserOrPassword,
    AccountLocked,
    AccountDisabled,
    PasswordExpired,
    AccountExpired,
    LogonRestricted,
    NotVerifiable,
}
