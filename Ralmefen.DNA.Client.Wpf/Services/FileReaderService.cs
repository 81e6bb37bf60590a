/*
 * Reads a text resource from under the application's Resources folder and returns its full
 * contents, or null if any step throws.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public class FileReaderService : IFileReaderService
    {
        public async Task<string> GetTextFromFile(string path)
        {
            try
            {
                string response;
                // The path is appended to "Resources\\", so "a.txt" resolves to Resources\a.txt
                // relative to the application.
                var resource = System.Windows.Application.GetResourceStream(new Uri("Resources\\" + path, UriKind.Relative));
                using (var reader = new StreamReader(resource.Stream))
                {
                    response = await reader.ReadToEndAsync();
                }
                return response;
            }
            catch (Exception)
            {
                return null;
            }
        }

    }
}
