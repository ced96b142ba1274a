/*
 * Immutable records carrying a disk-usage change summary: net byte delta, growing and shrinking
 * buckets, and a sentence.
 */
using System.Collections.Generic;

namespace DiskSpace.Core;

/// <summary>
/// DeltaBytes is a signed long, so it can hold negative as well as positive byte changes.
/// </summary>
public sealed record NarrativeBucket(string Bucket, long DeltaBytes, string RuleId);

public sealed record NarrativeSummary(
    long NetDelta,
    IReadOnlyList<NarrativeBucket> Growers,
    IReadOnlyList<NarrativeBucket> Shrinkers,
    string Sentence);
