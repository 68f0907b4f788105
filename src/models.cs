/*
 * Holds a survivor profile's named queue builds and picks the active one by a clamped index.
 */
using System.Collections.Generic;

namespace ItemVault
{
    internal class SurvivorProfile
    {
        public string displayName;
        public int active;
        public readonly List<QueueBuild> builds = new List<QueueBuild>();

        /// <summary>
        /// Clamps active into range, so 5 with three builds gives index 2 and -1 gives 0; an empty
        /// list still throws.
        /// </summary>
        public QueueBuild Active => builds[System.Math.Max(0, System.Math.Min(active, builds.Count - 1))];
    }

    internal class QueueBuild
    {
        public string name;
        public string queue = "";
    }

    internal enum QueueReset { Off, Restore, Clear }
}
