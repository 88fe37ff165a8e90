/*
 * Disables the CA1416 platform warning and defines an immutable record of one process execution
 * event.
 */
#pragma warning disable CA1416
namespace AllaRel;

public sealed record ExecutionEvent(string Source, int EventId, bool IsStart, uint ProcessId, string Image, DateTimeOffset Time, string? ProcessGuid = null, long Sequence = 0, bool ActiveSnapshot = false, bool Boundary = false);
