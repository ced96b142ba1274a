namespace DiskSpace.Core;

/// <summary>One entry in the history-view range-preset list.</summary>
/// <param name="Label">Display label, e.g. "Last 24 hours".</param>
/// <param name="Window">The look-back interval.</param>
/// <param name="PremiumOnly">When <c>true</c>, the entry is meant for the Premium tier only.</param>
public sealed record RangePreset(string Label, TimeSpan Window, bool PremiumOnly);
