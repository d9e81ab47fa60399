namespace SimpleHQ
{
    /// <summary>Read-only bank readout for UI.</summary>
    public static class BankInfo
    {
        /// <summary>
        /// Both values read the store directly, so they change as soon as the store does, with no
        /// caching here.
        /// </summary>
        public static int Total => Core.BankStore.Total;
        public static int Count => Core.BankStore.Items.Count;
    }
}
