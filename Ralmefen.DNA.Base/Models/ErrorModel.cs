/*
 * Groups an error's title, code and detail text with the Exception object behind it; it has no
 * attributes or logic.
 */
using System;

namespace Ralmefen.DNA.Base.Models
{
    public class ErrorModel
    {
        public string Title { get; set; }

        public Exception Exception { get; set; }

        public string ErrorCode { get; set; }

        public string DetailMessage { get; set; }
    }
}
