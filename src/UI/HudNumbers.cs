namespace HeadPoper.UI
{
    /// <summary>
    /// Strings for the small counts the HUD rewrites often (magazine, reserve, level), built once
    /// and reused so the readouts do not allocate a new string each time.
    /// </summary>
    public static class HudNumbers
    {
        /// <summary>0 to 999 are cached; anything outside is formatted on each call.</summary>
        private const int Cached = 1000;

        private static readonly string[] _strings = new string[Cached];

        public static string Get(int value)
        {
            if (value < 0 || value >= Cached) return value.ToString();
            return _strings[value] ?? (_strings[value] = value.ToString());
        }
    }
}
