/*
 * Pairs an auth method enum value with its name and a display name.
 */
using IO.Swagger.Model;
using System;

namespace Ralmefen.DNA.Base.Models
{
    public class AuthcMethod
    {
        public AuthMethodEnum Enum { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public AuthcMethod()
        {
        }
        /// <summary>
        /// Enum is read from nameEnum.Value first, so a null argument throws
        /// InvalidOperationException; Name is the enum member's name.
        /// </summary>
        public AuthcMethod(AuthMethodEnum? nameEnum, string displayName)
        {
            Enum = nameEnum.Value;
            Name = nameEnum.ToString();
            DisplayName = displayName;
        }
    }
}
