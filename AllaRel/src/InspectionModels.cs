/*
 * Immutable records that carry a scan's state from start to verdict. The report holds the chosen
 * categories, the findings, the warnings and an optional analysis. Progress gives stage counts.
 */
using System.Collections.Generic;

namespace AllaRel;

public sealed record InspectionReport(
    string Version,
    string SessionId,
    DateTimeOffset StartedUtc,
    IReadOnlyList<string> SelectedCategories,
    IReadOnlyList<Finding> Findings,
    IReadOnlyList<string> Warnings,
    bool Completed = false,
    int OmittedRecords = 0,
    AnalysisAssessment? Analysis = null);

public sealed record ScanProgress(string Stage, int Completed, int Total, string Detail)
{
    /// <summary>The step form: the stage text with its number among all steps.</summary>
    public ScanProgress(int completed, int total, string stage) : this(stage, completed, total, "") { }
}

public sealed record AnalysisAssessment(
    string RuleVersion,
    DateTimeOffset CreatedUtc,
    string Verdict,
    string Summary,
    IReadOnlyList<AnalysisReason> Reasons,
    IReadOnlyList<string> Limitations,
    IReadOnlyList<string> Sources,
    int RecordCount,
    bool Complete,
    IReadOnlyList<SteamProfile>? SteamProfiles = null)
{
    /// <summary>Reasons at level "review" or "priority": the cases a moderator has to look at.</summary>
    public int ReviewItemCount => Reasons.Count(r => r.Level is "review" or "priority");
}
