/*
 * Immutable record pairing an Id and Bucket with an array of Needles strings.
 */
namespace DiskSpace.Core;

public sealed record AttributionRule(string Id, string Bucket, string[] Needles)
{
}
