using System;

namespace DiskSpace.Core;

public sealed record MachineState(
    bool OnBatterySaver,
    bool FullscreenAppActive,
    bool ScanInProgress,
    bool UserPaused,
    bool SchedulerEnabled,
    bool VolumeAvailable,
    bool AutomaticScansAllowed = true);

public sealed record ScanDecision(ScanVerdict Verdict, string ReasonCode, TimeSpan? RetryAfter)
{
    /// <summary>
    /// Only Run and RunCatchUp start a scan; every other verdict gives false.
    /// </summary>
    public bool ShouldScan => Verdict is ScanVerdict.Run or ScanVerdict.RunCatchUp;
}
