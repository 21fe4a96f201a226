/*
 * Static fields hold a list of assets, a list of Guids and a flag, shared process-wide.
 */
namespace Welrolor
{
    using Welrolor.AssetLibrary;
    using System;
    using System.Collections.Generic;

    public static class Welrolor_MaterialApplyBridge
    {
        /// <summary>
        /// Both lists start null and PendingAddOnly false until assigned.
        /// </summary>
        public static IReadOnlyList<Asset> PendingAssets;
        public static IReadOnlyList<Guid> PendingTargets;
        public static bool PendingAddOnly;
    }
}
