/*
 * Immutable records for inspection results: single findings, findings grouped per collection step
 * with its warnings, explained analysis verdicts, and account profiles.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AllaRel;

/// <summary>
/// Only the first four values are required; Severity defaults to "info" and the rest default to
/// null.
/// </summary>
public sealed record Finding(
    string Category,
    string Kind,
    string Title,
    string Detail,
    string? Path = null,
    string? Url = null,
    DateTimeOffset? Timestamp = null,
    string Severity = "info",
    string? Sha256 = null,
    string? SignatureStatus = null);

public sealed record CollectionResult(
    string Category,
    List<Finding> Findings,
    List<string> Warnings);

public sealed record AnalysisReason(
    string Rule,
    string Level,
    string Title,
    string Evidence,
    string Explanation,
    string Alternative,
    string NextStep);

/// <summary>
/// Url is optional and may be null.
/// </summary>
public sealed record SteamProfile(
    string SteamId,
    string Name,
    string? Url);
