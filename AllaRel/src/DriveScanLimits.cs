/*
 * Default limits for a drive scan and the shape of its outcome: the collected result, any Steam
 * installations found, and whether the scan finished.
 */
using System.Collections.Frozen;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace AllaRel;

public sealed record DriveScanLimits(int MaxEntries = 500000, int MaxDirectories = 100000,
    int MaxMetadata = 50000, int MaxHashes = 5000, int MaxMatches = 4000, int MaxMinutes = 20);

public sealed record DriveScanResult(CollectionResult Result,
    IReadOnlyList<string> SteamInstallations, bool Completed);
