using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.Interfaces
{
    public interface IFileReaderService
    {
        /// <summary>
        /// The text of a resource file shipped with the app, or null when it cannot be read.
        /// </summary>
        Task<string> GetTextFromFile(string path);
    }
}
