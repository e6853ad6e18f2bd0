/*
 * Contract through which transfer code reports phases, per-object progress and outcomes, and the
 * final copy result.
 */
using SqlCopy.Models;

namespace SqlCopy.Services.Interfaces;

public interface IProgressReporter
{
    void ReportPhase(string phaseName, int totalItems = 0);
    void ReportProgress(string objectName, int current, int total);
    void ReportObjectProcessed(string objectName, bool success, string? errorMessage = null);
    void ReportComplete(CopyResult result);
    void IncrementProgress();
}
