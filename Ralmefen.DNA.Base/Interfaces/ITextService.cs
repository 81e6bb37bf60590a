using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// The app's texts by key, loaded per language by Setup.
    /// </summary>
    public interface ITextService
    {
        string GetText(string key);
        Task Setup(string language);
    }
}
