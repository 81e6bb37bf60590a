namespace Ralmefen.DNA.Base.Enums
{
    /// <summary>
    /// The platform's colour theme.
    /// </summary>
    public enum Themes
    {
        Light,
        Black
    }
}
