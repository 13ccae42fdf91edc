/*
 * Decides from an event code alone whether a failure belongs in the forensic audit record.
 */
using System;

namespace PstViewer.Application
{
    internal static class ForensicAuditPolicy
    {
        public static bool ShouldRecordFailure(string eventCode)
        {
            // Null, empty or whitespace codes are never recorded.
            if (string.IsNullOrWhiteSpace(eventCode))
            {
                return false;
            }

            // Every check ignores case, so "pst_read" matches and "CASE_UPDATE" does not, while
            // "DATA_EXPORT_FAIL" matches because EXPORT may appear anywhere in the code.
            return eventCode.StartsWith("PST_", StringComparison.OrdinalIgnoreCase)
                || eventCode.StartsWith("CASE_CREATE", StringComparison.OrdinalIgnoreCase)
                || eventCode.StartsWith("CASE_OPEN", StringComparison.OrdinalIgnoreCase)
                || eventCode.StartsWith("CASE_CLOSE", StringComparison.OrdinalIgnoreCase)
                || eventCode.StartsWith("CASE_DELETE", StringComparison.OrdinalIgnoreCase)
                || eventCode.StartsWith("REVIEW_", StringComparison.OrdinalIgnoreCase)
                || eventCode.StartsWith("SEARCH_", StringComparison.OrdinalIgnoreCase)
                || eventCode.IndexOf("EXPORT", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
