namespace Zalmevik.DirectAudit.AuditTrail
{
    /// <summary>
    /// The ids of the audit trail events the authorization agent writes.
    /// </summary>
    public enum AuditEventId
    {
        ConsoleLogonSuccess = 1,
        ConsoleLogonFailure = 2,
        RemoteLogonSuccess = 3,
        RemoteLogonFailure = 4,
        RunWithRoleSuccess = 5,
        RunWithRoleFailure = 6,
        CreateDesktopSuccess = 7,
        CreateDesktopFailure = 8,
        ZoneUsageSuccess = 9,
        SwitchDesktopSuccess = 10,
        SwitchDesktopFailure = 11,
        MfaChallengeSuccess = 12,
        MfaChallengeFailure = 13
    }
}
