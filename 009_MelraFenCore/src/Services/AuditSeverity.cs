namespace MelraFen.Core.Services
{
    /// <summary>감사 권고 심각도.</summary>
    public enum AuditSeverity
    {
        /// <summary>
        /// The order here is the reverse of AlertSeverity: Critical comes first. Do not compare
        /// these values across the two enums.
        /// </summary>
        Critical,
        Warning,
        Info
    }
}
