namespace Ralmefen.DNA.Base.Services
{
    /// <summary>
    /// App-wide flags shared by the platform services and the views.
    /// </summary>
    public class BasePlatformService
    {
        /// <summary>
        /// Set when the stored accounts changed and the account views must reload them.
        /// </summary>
        public static bool AccountUpdateRequired { get; set; }

        /// <summary>
        /// Set once the start-up navigation (lock screen or home) has been decided.
        /// </summary>
        public static bool NavigationChecked { get; set; }
    }
}
