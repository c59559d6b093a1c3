/*
 * Find looks a type up by full name across every loaded assembly and caches the outcome. A found
 * type is kept for good. A miss is tagged with a generation number that the AssemblyLoad handler
 * raises on each load, so the cached miss is used only while no assembly has loaded since. One
 * lock guards both dictionaries and the counter, but the scan runs outside it, so two callers may
 * scan the same name at once and the later write overwrites the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SignalInterference
{
    // Finds a type by its full name in any loaded assembly, so types from optional mods
    // that load later are found too. Hits are kept; misses are remembered only until
    // another assembly loads.
    internal static class QuietTypes
    {
        private static readonly Dictionary<string, Type> _hits = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> _misses = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly object _lock = new object();
        private static int _generation;

        static QuietTypes()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyLoad += (s, e) =>
                {
                    lock (_lock)
                    {
                        _generation++;
                    }
                };
            }
            catch
            {
                // Losing the forget-the-misses part of this is minor.
            }
        }

        internal static Type Find(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }
            int seen;
            lock (_lock)
            {
                Type hit;
                if (_hits.TryGetValue(fullName, out hit))
                {
                    return hit;
                }
                // A miss recorded at generation 3 returns null while the counter is still 3. One
                // assembly load makes it 4, and the next call scans again.
                if (_misses.TryGetValue(fullName, out seen) && seen == _generation)
                {
                    return null;
                }
                // Taken before the scan, so an assembly that loads during the scan leaves this
                // miss already stale, and the name is tried again next time.
                seen = _generation;
            }
            Type found = Scan(fullName);
            lock (_lock)
            {
                if (found != null)
                {
                    _hits[fullName] = found;
                    _misses.Remove(fullName);
                }
                else
                {
                    _misses[fullName] = seen;
                }
            }
            return found;
        }

        private static Type Scan(string fullName)
        {
            Assembly[] asms;
            try
            {
                asms = AppDomain.CurrentDomain.GetAssemblies();
            }
            catch
            {
                return null;
            }
            for (int i = 0; i < asms.Length; i++)
            {
                Type t = null;
                try
                {
                    t = asms[i].GetType(fullName, false);
                }
                catch
                {
                }
                if (t != null)
                {
                    return t;
                }
            }
            return null;
        }
    }
}
