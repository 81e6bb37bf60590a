/*
 * Data contract for a server policy, generic over the type of its Options so each policy kind
 * carries its own settings object. EmitDefaultValue = false drops any member equal to its type's
 * default. Null strings and null flags are therefore left out, while an explicit false is still
 * written, since the default of bool? is null.
 */
namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A server policy; Options holds the policy kind's own settings.
    /// </summary>
    [DataContract]
    public class Policy<T>
    {
        /// <summary>
        /// Leaves every member null; a call with no arguments binds here rather than to the
        /// constructor whose parameters all have defaults.
        /// </summary>
        public Policy() { }

        /// <summary>
        /// Copies the eight descriptive values one to one; Options is not set here.
        /// </summary>
        public Policy(string Name = default(string), string DisplayName = default(string), string Description = default(string), bool? Enabled = default(bool?), bool? IsTemplate = default(bool?), bool? IsProduct = default(bool?), bool? IsTopLevel = default(bool?), bool? Inherited = default(bool?))
        {
            this.Name = Name;
            this.DisplayName = DisplayName;
            this.Description = Description;
            this.Enabled = Enabled;
            this.IsTemplate = IsTemplate;
            this.IsProduct = IsProduct;
            this.IsTopLevel = IsTopLevel;
            this.Inherited = Inherited;
        }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName { get; set; }

        [DataMember(Name = "description", EmitDefaultValue = false)]
        public string Description { get; set; }

        [DataMember(Name = "enabled", EmitDefaultValue = false)]
        public bool? Enabled { get; set; }

        [DataMember(Name = "isTemplate", EmitDefaultValue = false)]
        public bool? IsTemplate { get; set; }

        [DataMember(Name = "isProduct", EmitDefaultValue = false)]
        public bool? IsProduct { get; set; }

        [DataMember(Name = "isTopLevel", EmitDefaultValue = false)]
        public bool? IsTopLevel { get; set; }

        [DataMember(Name = "inherited", EmitDefaultValue = false)]
        public bool? Inherited { get; set; }

        /// <summary>
        /// With a value-type T, a default Options such as 0 is omitted from the output too.
        /// </summary>
        [DataMember(Name = "options", EmitDefaultValue = false)]
        public virtual T Options { get; set; }
    }
}
