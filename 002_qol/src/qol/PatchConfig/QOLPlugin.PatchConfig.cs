using System;

namespace qol.PatchConfig {
    /// <summary>
    /// Marks a class as a patch configuration entry.
    /// Usage: [PatchConfig("category", "key", true, "description")]
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class PatchConfigAttribute : Attribute {
        public string Category { get; }
        public string Key { get; }
        public bool DefaultEnabled { get; }
        public string Description { get; }

        /// <summary>
        /// Attribute arguments must be compile-time constants.
        /// </summary>
        public PatchConfigAttribute(string category, string key, bool defaultEnabled, string description) {
            this.Category = category;
            this.Key = key;
            this.DefaultEnabled = defaultEnabled;
            this.Description = description;
        }
    }

    /// <summary>
    /// Marks a field inside a patch config class holding a configurable value.
    /// Usage: [PatchValue("key")]
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public class PatchValueAttribute : Attribute {
        public string Key { get; }
        public string Description { get; }

        /// <summary>
        /// Description is optional and defaults to an empty string.
        /// </summary>
        public PatchValueAttribute(string key, string description = "") {
            this.Key = key;
            this.Description = description;
        }
    }
}
