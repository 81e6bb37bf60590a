using System;

namespace Ralmefen.DNA.Base.Util
{
    public static class UriUtil
    {
        /// <summary>
        /// The unescaped value of the first query parameter called name in url, or null when the
        /// url has no such parameter.
        /// </summary>
        public static string GetQueryParam(string url, string name)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            var start = url.IndexOf('?');
            if (start < 0)
            {
                return null;
            }

            var end = url.IndexOf('#', start);
            var query = end < 0 ? url.Substring(start + 1) : url.Substring(start + 1, end - start - 1);
            foreach (var pair in query.Split('&'))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                if (Uri.UnescapeDataString(parts[0]) == name)
                {
                    return parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
                }
            }

            return null;
        }
    }
}
