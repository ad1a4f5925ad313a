/*
 * Extends Operator with the list of tables the operator is tied to. The list is filled from a
 * comma-separated "tables" attribute when the operator is loaded, and written back in the same
 * form when it is saved.
 */
using System;
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    public class DbOperator : Operator
    {
        private TableList tables;

        public DbOperator() : this(null)
        {}

        /// <summary>
        /// Every constructor creates an empty table list, so Tables is never null.
        /// </summary>
        public DbOperator(DbModel model)
            : base(model)
        {
            tables = new TableList();
        }

        public DbOperator(DbModel model, string id, string aCaption,
                         string aExpr, string aDisplayFormat)
            : base(model, id, aCaption, aExpr, aDisplayFormat)
        {
            tables = new TableList();
        }

        #region Public Properties

        public DbModel Model
        {
            // Returns null when the base model is not a DbModel.
            get { return base.Model as DbModel; }
        }

        #endregion

        protected override void LoadAttribute(string propname, string propvalue)
        {
            // The base class handles the shared attributes first. Only a non-empty "tables" value
            // is processed here.
            base.LoadAttribute(propname, propvalue);
            if (!string.IsNullOrEmpty(propvalue))
                if (Utils.TextEq(propname, "tables"))
                {
                    // Tokens are used as-is, without trimming. Aliases not found in Model.Tables
                    // are skipped, and found tables are appended to the existing list. For
                    // example, "Orders,Customers" adds both tables when both aliases exist.
                    string[] tokens = propvalue.Split(',');
                    Table tbl = null;
                    foreach (string aliasName in tokens)
                    {
                        tbl = Model.Tables.FindByAlias(aliasName);
                        if (tbl != null)
                            this.Tables.Add(tbl);
                    }
                }
        }

        public TableList Tables
        {
            get
            {
                return tables;
            }
        }

        protected override void SaveAttributes(XmlWriter writer)
        {
            base.SaveAttributes(writer);
            // The attribute is left out when no tables are set, which matches the load side
            // skipping empty values.
            if (this.Tables.Count > 0)
                writer.WriteAttributeString("tables", this.Tables.GetCommaText());
        }

    }
}
