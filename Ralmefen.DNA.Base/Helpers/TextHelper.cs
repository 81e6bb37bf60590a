/*
 * Small string helpers: ToUpperFirstLetterOnly turns "hELLO wORLD" into "Hello world" using
 * current-culture casing, and GetCleanRecipient keeps only the text before the first comma.
 */
using Ralmefen.DNA.Base.Interfaces;
using System;

namespace Ralmefen.DNA.Base.Helpers
{
    public static class TextHelper
    {
        public static string ToUpperFirstLetterOnly(string text)
        {
            if(string.IsNullOrEmpty(text))
            {
                return text;
            }

            return text[0].ToString().ToUpper() + text.Substring(1).ToLower();
        }

        public static string GetCleanRecipient(string text)
        {
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}

            return text.Split(',')[0];
        }
    }
}
