namespace Ralmefen.DNA.Base.Enums
{
    /// <summary>
    /// State of one finger button when training fingerprints: 0 free, 1 registered, 2 selected
    /// again (duplicate).
    /// </summary>
    public enum status
    {
        FREE = 0,
        REGISTERED = 1,
        DUPLICATE = 2
    }
}
