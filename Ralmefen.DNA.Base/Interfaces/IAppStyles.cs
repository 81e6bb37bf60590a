namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// Text colours of the app theme, as colour strings.
    /// </summary>
    public interface IAppStyles
    {
        string AppErrorTextColor { get; }
        string AppSuccessTextColor { get; }
        string AppTextColor { get; }
    }
}
