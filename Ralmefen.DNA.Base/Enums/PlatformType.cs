namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// The platform head the app runs in.
    /// </summary>
    public enum PlatformType
    {
        Android,
        IOS,
        UWP,
        WPF,
        Mac,
        GTK
    }
}
