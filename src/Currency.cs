namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// Turns the prize groups in <see cref="Slots.PreferredPrefab"/> into something
    /// this world can actually pay out.
    /// </summary>
    /// <remarks>
    /// The list is a proposal, and it has to be checked against the real ObjectDB
    /// before use: a prefab name that does not exist does not throw, it just quietly
    /// pays out nothing, which is a far worse failure than paying in something
    /// ordinary.
    ///
    /// The result is cached against the ObjectDB instance. Those prefabs do not
    /// change while a world stays loaded.
    /// </remarks>
    internal static class Currency
    {
        private static string[] _resolved;
        private static int _resolvedFor = -1;

        /// <summary>
        /// The prefab each prize group pays out in, verified to exist.
        ///
        /// A prize is resolved independently of the rest, so exactly one group
        /// falls back and the others keep paying the way they always did.
        /// </summary>
        internal static string[] Resolved()
        {
            var db = ObjectDB.instance;
            // Before ObjectDB exists nothing can be checked, so the raw config list is returned
            // without caching, and it may be null.
            if (db == null) return ConfigSync.Prefabs;

            int key = db.GetInstanceID();
            if (_resolved != null && key == _resolvedFor) return _resolved;

            _resolvedFor = key;
            _resolved = new string[Slots.PreferredPrefab.Length];
            bool fellBack = false;

            for (int i = 0; i < _resolved.Length; i++)
            {
                // A config entry overrides the preferred prefab for its index. Groups past the end
                // of a shorter config list, or all groups when there is no config list, use the
                // preferred prefab.
                string wanted = ConfigSync.Prefabs != null && i < ConfigSync.Prefabs.Length
                    ? ConfigSync.Prefabs[i] : Slots.PreferredPrefab[i];

                if (Exists(db, wanted)) { _resolved[i] = wanted; continue; }

                // Assumes PlainPrefab is at least as long as PreferredPrefab.
                string plain = Slots.PlainPrefab[i];
                if (Exists(db, plain)) { _resolved[i] = plain; fellBack = true; continue; }

                _resolved[i] = Slots.PreferredPrefab[0];
                fellBack = true;
            }

            // Logged once per resolution, not once per group.
            if (fellBack)
                HuskarlPlugin.Log.LogInfo("Huskarl: some slot prizes are not installed here, so the machine is paying in ordinary items instead. " +
                    "Change them under 'item' in " + ConfigSync.FileName + " if you would rather it paid something else.");
            return _resolved;
        }

        internal static string[] Sensible() => Resolved();

        /// <summary>
        /// The prefab a prize pays out in, indexed by <see cref="Symbol"/>.
        /// </summary>
        internal static string Of(Symbol symbol)
        {
            var all = Resolved();
            int i = (int)symbol;
            // Relies on Symbol values matching group order. A null list or an out-of-range symbol
            // pays in group 0's preferred prefab.
            return all != null && i >= 0 && i < all.Length ? all[i] : Slots.PreferredPrefab[0];
        }

        private static bool Exists(ObjectDB db, string prefabName)
        {
            // Null or empty names count as missing without querying ObjectDB.
            return !string.IsNullOrEmpty(prefabName) && db.GetItemPrefab(prefabName) != null;
        }

        /// <summary>
        /// Invalidated when the world changes. ObjectDB instances are per-scene, so
        /// the instance-id check alone would normally catch this - but a cache keyed
        /// on "did the object change" is the one that bites when it false-positives.
        /// </summary>
        internal static void Forget()
        {
            _resolved = null;
            _resolvedFor = -1;
        }
    }
}
