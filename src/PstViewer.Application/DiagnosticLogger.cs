/*
 * Declares logging contracts: where diagnostic logs live, which case is active, three-level
 * logging, and startup maintenance that clears diagnostics and records processing failures.
 */
using System;

namespace PstViewer.Application
{
    public interface IDiagnosticLogLocation
    {
        string DiagnosticLogFolder { get; }
    }

    public interface ICaseDiagnosticLogContext
    {
        void SetCase(string caseRoot, string caseId);

        void ClearCase();
    }

    public interface IDiagnosticLogger
    {
        /// <summary>
        /// Info and warning calls carry text details while error calls carry an exception; the
        /// correlation and case ids default to null.
        /// </summary>
        void Info(string eventCode, string operation, string details, string correlationId = null, string caseId = null);

        void Warning(string eventCode, string operation, string details, string correlationId = null, string caseId = null);

        void Error(string eventCode, string operation, Exception exception, string correlationId = null, string caseId = null);
    }

    public interface IStartupDiagnosticLogMaintenance
    {
        void ClearStartupDiagnostics();

        void RecordProcessingFailure(string eventCode, string operation, Exception exception, string correlationId = null, string caseId = null);
    }
}
