/*
 * Named table category, equal and hashed by name only, plus a list that finds a category by exact
 * name and returns null when none matches.
 */
using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db {
    public class TableCategory : IEquatable<TableCategory> {
        public string Name { get; private set; }

        public TableCategory(string name) {
            Name = name;
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison; a null argument throws NullReferenceException.
        /// </summary>
        public bool Equals(TableCategory other) => Name.Equals(other.Name);

        public override bool Equals(object obj) =>
            obj is TableCategory other && Name.Equals(other.Name);

        public override int GetHashCode() =>Name.GetHashCode();
        public override string ToString() => Name;

    }

    public class TableCategoryList : List<TableCategory> {

        public TableCategoryList() : base() { }

        public TableCategoryList(IEnumerable<TableCategory> items) : base(items) { }


        /// <summary>
        /// Returns the first match, so with duplicate names the earlier entry wins.
        /// </summary>
        public TableCategory FindByName(string name) {
            foreach (TableCategory cat in this) {
                if (cat.Name.Equals(name)) return cat;
            }
            return null;
        }
                       
    }

}
