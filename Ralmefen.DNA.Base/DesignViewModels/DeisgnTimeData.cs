/*
 * Supplies design-time preview data: ListOfStrings builds a new two-item list on every read,
 * pairing a short string with a long one to test text layout inside a cell.
 */
using System.Collections.Generic;

namespace Ralmefen.DNA.Base.DesignViewModels
{
    public static class DeisgnTimeData
    {
        public static List<string> ListOfStrings
        {
            get
            {
                return new List<string>()
                {
                    "This is a sample string 1",
                    "This is a sample long string for checking behaviour inside a cell when long string display"
                };
            }
        }
    }
}
