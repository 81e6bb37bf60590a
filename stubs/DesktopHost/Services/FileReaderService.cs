// Stand-in for the WPF head's FileReaderService (001 Services/FileReaderService.cs), which reads the head's bundled
// Resources (Ralmefen.DNA.Client.Wpf/Resources, copied next to this program by the csproj). Null when missing.
using System;
using System.IO;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class FileReaderService : IFileReaderService
    {
        public async Task<string> GetTextFromFile(string path)
        {
            try
            {
                return await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Resources", path));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
