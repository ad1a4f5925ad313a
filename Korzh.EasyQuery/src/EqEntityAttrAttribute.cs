using System;

namespace Korzh.EasyQuery
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EqEntityAttrAttribute : Attribute
    {
        /// <summary>
        /// Indicates if the entity attribute is supposed to be used in the search result 
        /// </summary>
        public bool UseInResult { get; set; }

        /// <summary>
        /// Indicates if the entity attribute is supposed to be used in search conditions 
        /// </summary>
        public bool UseInConditions { get; set; }

        /// <summary>
        /// Both flags default to true, so marking a property keeps it in results and conditions
        /// unless turned off explicitly.
        /// </summary>
        public EqEntityAttrAttribute()
        {
            UseInConditions = true;
            UseInResult = true;
        }
    }
}
