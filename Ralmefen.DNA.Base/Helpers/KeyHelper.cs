using System.Collections.Generic;
using System.Linq;

namespace Ralmefen.DNA.Base.Helpers
{
    /// <summary>
    /// Filters out navigation, function and modifier key codes so that only keys meant to produce
    /// input pass through.
    /// </summary>
    public static class KeyHelper
    {
        private static List<int> _keyList = new List<int>(new int[] {
            9,//tab
            13,//return/enter
            18,//alt
            19,//Pause Break
            27,//esc
            33,//page up
            34,//page down
            35,//end
            36,//home
            37,//left arrow 
            38,//up arrow
            39,//right arrow
            40,//down arrow
            45,//Insert
            92,//windows left/right
            93,//Context Meny Open-close
            112,//F1
            113,//F2
            114,//F3
            115,//F4
            116,//f5
            117,//F6
            118,//F7
            119,//F8
            120,//F9
            121,//F10
            122,//F11
            123,//F12
            144,//Num Lock
            145,//Scroll Lock
            225//Left Alt
        });

        /// <summary>
        /// Returns null for a filtered key and otherwise the code unchanged. For example, 13
        /// (enter) gives null and 65 gives 65.
        /// </summary>
        public static int? GetKey(int keyNum)
        {
            if(_keyList.Any(i=> i == keyNum))
            {
                return null;
            }

            return keyNum;
        }
    }
}
