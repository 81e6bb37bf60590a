/*
 * Loads key-to-text pairs from JSON resource files for a language and looks them up by key. Setup
 * must finish before GetText, because Setup creates and fills the dictionary that GetText reads.
 * Setup reads the language file, or the "en" file if that comes back null. It then layers an
 * optional pt file, with its own "en" fallback, whose entries override or extend the base ones.
 */
using Ralmefen.DNA.Base.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.Services
{
    public class TextService : ITextService
    {
        private readonly IFileReaderService _fileReaderService;
        /// <summary>
        /// Null until Setup runs, and replaced with a fresh dictionary on each Setup call.
        /// </summary>
        private Dictionary<string,string> _items;

        public TextService(IFileReaderService fileReaderService)
        {
            _fileReaderService = fileReaderService;
        }

        /// <summary>
        /// Returns "NA" for a null key. It returns the key itself when the key is absent or maps to
        /// a null or empty value, so the result is never null.
        /// </summary>
        public string GetText(string key)
        {

            if (key == null)
            {
                return "NA";
            }
            // Dictionary keys are unique, so at most one pair matches; a missing key yields a
            // default pair whose Value is null, which the check below turns into returning the
            // key.
            var item = _items
                .Where(i => i.Key == key)
                .SingleOrDefault();

            if (String.IsNullOrEmpty(item.Value))
            {
                return key;
            }
                
            return item.Value;
         
        }

        public async Task Setup(string language) {
            _items = new Dictionary<string,string>();

			// A null result is treated as a missing file.
			var textContent = await _fileReaderService.GetTextFromFile($"stringresources.{language}.json");

            if (textContent == null) {
                textContent = await _fileReaderService.GetTextFromFile($"stringresources.en.json");
             }

            if (textContent == null)
            {
                throw new InvalidOperationException("setup the resource files before using");
            }   

            // Unlike the base file, missing pt content is not an error: if both lookups return
            // null, the override step below is skipped.
            var ptResourceFileContent = await _fileReaderService.GetTextFromFile($"stringresources.pt.{language}.json");
            if (ptResourceFileContent == null) {
                ptResourceFileContent = await _fileReaderService.GetTextFromFile($"stringresources.pt.en.json");
            }


            IEnumerable<JProperty> properties;

            try {
                properties = (JObject.Parse(textContent)).Properties();
            } catch (Exception ex) {
                throw new InvalidOperationException("invalid resource file",ex);          
            }
            
            foreach(JProperty resourceString in properties) {

                // A key repeated within the base file throws, whereas the pt file below overwrites
                // existing keys instead.
                if (_items.ContainsKey(resourceString.Name)) {
                    throw new Exception($"contains a dupliate string in {language} resources {resourceString.Name}");
                }

                _items.Add(resourceString.Name,(string)resourceString.Value);
            }

            if (ptResourceFileContent != null)
            {
                //additional items for the countries version
                IEnumerable<JProperty> portugalProperties;
                try
                {
                    portugalProperties = (JObject.Parse(ptResourceFileContent)).Properties();
                }
                catch (Exception ex) {
                    throw new InvalidOperationException("invalid resource file", ex);
                }

                foreach (JProperty pt in portugalProperties) {
                    
                    // For example, base "title" → "A" plus pt "title" → "B" leaves "B".
                    if (_items.ContainsKey(pt.Name))
                    {
                        _items[pt.Name] = (string)pt.Value;
                    }
                    else {
                        _items.Add(pt.Name, (string)pt.Value);
                    }
                }
            }
        }
    }
}
