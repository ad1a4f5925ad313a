using System;

namespace Korzh.EasyQuery
{
    [AttributeUsage(AttributeTargets.Class)]
    public class EqEntityAttribute : Attribute
    {
        /// <summary>
        /// Display name of the entity or info/db attribute's collection of attributes
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Indicates if the the entity or infodb attribute is supposed to be used in the result 
        /// </summary>
        public bool UseInResult { get; set; }

        /// <summary>
        /// Indicates if the the entity or infodb attribute is supposed to be used in search conditions 
        /// </summary>
        public bool UseInConditions { get; set; }

        /// <summary>
        /// Both flags default to true, so a marked class appears in results and conditions unless
        /// turned off; DisplayName starts empty rather than null.
        /// </summary>
        public EqEntityAttribute()
        {
            DisplayName = "";
            UseInConditions = true;
            UseInResult = true;
        }

    }

    /// <summary>
    /// Kept so older code using EntityAttribute still compiles; it adds nothing to
    /// EqEntityAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    [Obsolete("Use EqEntityAttribute instead")]
    public class EntityAttribute : EqEntityAttribute {
    }
}
