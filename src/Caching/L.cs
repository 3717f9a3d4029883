namespace VelraTro.Caching
{
    /// <summary>
    /// Localized texts by name; no translations ship, so the given text comes back.
    /// </summary>
    public static class L
    {
        public static string Get(string name, string text)
        {
            return text;
        }
    }
}
