namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// Firebase push messaging of the mobile heads; the view models call no member of it.
    /// </summary>
    public interface IFirebaseService
    {
    }
}
