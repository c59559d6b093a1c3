namespace Example
{
    internal static class Mods
    {
        internal static void Load() { }
    }
}
