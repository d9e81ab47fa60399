namespace SimpleHQ
{
    /// <summary>Read-only tournament state for other code.</summary>
    public static class TournamentInfo
    {
        /// <summary>
        /// Set only inside this assembly; other code reads it to learn whether the bank is frozen.
        /// </summary>
        public static bool Active { get; internal set; }
        public static string KitName { get; internal set; }
    }
}
