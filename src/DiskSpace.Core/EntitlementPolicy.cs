namespace DiskSpace.Core
{
    /// <summary>
    /// Pure entitlement decision logic for DiskSpace. Takes abstract inputs
    /// and produces a decision; has no side effects and performs no I/O.
    /// </summary>
    public static class EntitlementPolicy
    {
        /// <summary>
        /// Number of UTC days a premium cache stays usable past its expiry date due to a cached premium state during an offline license check.
        /// </summary>
        public const int OfflineGraceDays = 30;
        /// <summary>
        /// Number of UTC hours after which a cached premium state is considered stale and should trigger a fresh on-device license check.
        /// </summary>
        public const int CacheFreshnessHours = 24;

        /// <summary>Validates that a disk cache entitlement is still consistent with its issuance timestamp.</summary>
        /// <remarks>Determines if the <see cref="EntitlementCache"/> instance is valid by verifying formatting and locked versioning.
        /// Cache is invalid if the version differs from the locked value, the expiry predates or equals the issuance,
        /// or the "issued at" time is more than an hour in the future compared to the given current time.</remarks>
        /// <param name="cache">The current cached <see cref="EntitlementCache"/> to verify.</param>
        /// <param name="nowUtc">The current time. I use UTC.</param>
        /// <returns><see langword="true"/> if <paramref name="cache"/> is valid, was formatted correctly, and was not issued beyond the allowed clock skew.</returns>
        public static bool IsCacheValid(EntitlementCache cache, System.DateTimeOffset nowUtc)
        {
            if (cache is null)          return false;
            // Ordinal comparison, so any other version string, including a different casing,
            // invalidates the cache.
            if (!string.Equals(cache.Version, "ds_entitlement_v2", System.StringComparison.Ordinal))
                return false;
            // A zero or negative lifetime is rejected; IssueCache always sets expiry
            // OfflineGraceDays after issuance.
            if (cache.ExpiresUtc <= cache.IssuedUtc)
                return false;
            // Allows IssuedUtc up to one hour ahead of nowUtc to tolerate clock differences;
            // anything further ahead is treated as invalid.
            if (cache.IssuedUtc > nowUtc.AddHours(1))
                return false;    // clock-skew grace
            return true;

        }
        /// <summary>Magicks up a fresh cache state with the given premium status.</summary>
        /// <param name="premium">The premium state confirmed by the store being checked and cached.</param>
        /// <param name="nowUtc">The exact UTC time when the cache was created.</param>
        /// <param name="source">Where the premium status comes from; recorded only for premium caches.</param>
        /// <returns>An <see cref="EntitlementCache"/> object, pre-populated with the current version, the issuance time, and the expiry grace period.</returns>
        public static EntitlementCache IssueCache(bool premium, System.DateTimeOffset nowUtc, EntitlementSource source = EntitlementSource.Store)
            => new("ds_entitlement_v2", premium, nowUtc, nowUtc.AddDays(OfflineGraceDays), premium ? source : EntitlementSource.None);

        /// <summary>Evaluates whether a local entitlement cache needs a fresh online verification check.</summary>
        /// <param name="cache">The current state of the cached entitlement being evaluated.</param>
        /// <param name="nowUtc">The current time. I usually use <see cref="System.DateTimeOffset.UtcNow"/> for this.</param>
        /// <returns><c>true</c> if the cache validity fails or the time since issuance reaches the freshness threshold.</returns>
        /// <threadsafety instance="false">Uses no shared state or resources, but the accessed cache object must not be mutated concurrently.</threadsafety>
        public static bool ShouldRefresh(EntitlementCache cache, System.DateTimeOffset nowUtc)
        {
            // An invalid or null cache always needs refreshing, whatever its age. Otherwise a
            // cache issued at 08:00 becomes due at 08:00 the next day (CacheFreshnessHours = 24).
            if (!IsCacheValid(cache, nowUtc)) return true;
            // freshness threshold
            return nowUtc >= cache.IssuedUtc.AddHours(CacheFreshnessHours);
        }
        
        /// <summary>Merges store and Polar entitlement checks to resolve the final premium access status.</summary>
        /// <returns>The merged answer and the source that confirmed premium; a <see langword="null"/> answer means no confident result.</returns>
        /// <remarks>
        /// - If the store confirms premium, the result is premium from the store.
        /// - Otherwise, if Polar confirms premium, the result is premium from Polar.
        /// - A "free" answer is only confident if the source the cache came from answered "free" (or both sources did when the cache has no source).
        /// - Otherwise the answer is <see langword="null"/> with no source.</remarks>
        public static (bool? Answer, EntitlementSource Source) Merge(bool? storeAnswer, bool? polarAnswer, EntitlementSource cachedSource = EntitlementSource.None)
        {
            if (storeAnswer == true) return (true, EntitlementSource.Store);
            // Treats a null Polar answer as not premium; a null here can still yield a confident
            // free result below when the store alone is authoritative.
            if ((polarAnswer ?? false) == true)     return (true, EntitlementSource.Polar);
            bool storeC = storeAnswer == false;
            bool polarC = polarAnswer == false;
            // A "free" answer counts only from the source that granted the cached premium, so a
            // Polar purchase is not revoked just because the store says free. With no cached
            // source, both must answer false; one false and one null yields null, so the caller
            // falls back to the cache.
            bool confident = cachedSource switch
            {
                EntitlementSource.Store => storeC,
                EntitlementSource.Polar => polarC,
                _ => storeC && polarC,
            };
            // Source is None for both outcomes, because only premium answers record where they
            // came from.
            return confident ? (false, EntitlementSource.None) : (null, EntitlementSource.None);
        }

        /// <summary>Resolves the final entitlement state based on live store/Polar answers first, then falls back to cached verification.</summary>
        /// <remarks>If a live answer is available (answer != null), the result follows it; a premium answer records which source answered (store or Polar).
        /// Without a live answer the local cache is used for the offline grace period.</remarks>
        public static EntitlementState Resolve(bool? answer, EntitlementCache cache, System.DateTimeOffset nowUtc,
                                                EntitlementSource source = EntitlementSource.Store)
        {
            if (answer.HasValue)
            {
                bool owns = answer.Value;
                // Any source other than Polar, including None, is reported as store-confirmed
                // premium; a live false answer is always tagged StoreConfirmedFree, even when
                // Polar supplied it.
                return owns ? new EntitlementState(Tier.Premium, source == EntitlementSource.Polar ? EntitlementReason.PolarConfirmedPremium : EntitlementReason.StoreConfirmedPremium, false, null, source)
                            : EntitlementState.Free(EntitlementReason.StoreConfirmedFree);
            }
            // A cache that fails validation reports CacheTampered rather than Unknown, so this
            // check must stay ahead of the null check; IsCacheValid also returns false for null,
            // which is why the null case is excluded here.
            if (cache is not null && !IsCacheValid(cache, nowUtc))
                return EntitlementState.Free(EntitlementReason.CacheTampered);
            if (cache is null)
                return EntitlementState.Free(EntitlementReason.Unknown);
            if (!cache.Premium)
                return EntitlementState.Free(EntitlementReason.StoreConfirmedFree);
            // Expiry is exclusive: at exactly ExpiresUtc the grace has ended. With a cache issued
            // at day 0, premium survives offline until day 30 (OfflineGraceDays).
            if (nowUtc >= cache.ExpiresUtc)
                return EntitlementState.Free(EntitlementReason.GraceExpired);
            // The flag marks this premium as coming from the offline cache, and the expiry is
            // passed on so callers can tell when the grace ends.
            return new EntitlementState(Tier.Premium, EntitlementReason.CachedPremiumOffline, true, cache.ExpiresUtc, cache.Source);
        }
    }
}
