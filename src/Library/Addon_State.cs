namespace QuateRix.Library
{
    public enum Addon_State
    {
        /// <summary>
        /// As the first member, Unknown is the enum's default value (0).
        /// </summary>
        Unknown,
        NotInstalled,
        Installed,
        UpdateAvailable
    }
}
