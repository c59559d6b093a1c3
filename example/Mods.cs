using System;
using System.IO;
using System.Reflection;

namespace Example
{
    /// <summary>
    /// The other mods (stubs/Mods), loaded as BepInEx loads every installed mod's assembly; the
    /// example reaches them only through reflection, so without --mods they are never loaded.
    /// </summary>
    internal static class Mods
    {
        private static Assembly _mods;

        internal static bool Loaded => _mods != null;

        internal static void Load() { _mods = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Mods.dll")); }

        internal static void Call(string type, string method, params object[] args)
        {
            _mods.GetType(type, true).GetMethod(method).Invoke(null, args);
        }
    }
}
