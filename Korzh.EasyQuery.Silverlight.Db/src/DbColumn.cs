/*
 * Defines a condition expression made of raw SQL text. Whenever the text is set, it records which
 * model tables the text references and whether it contains aggregate functions. The expression can
 * be loaded and saved as XML attributes or dictionary entries named "sql", "text" and
 * "baseAttrId". Two small creator classes build compound and subquery expressions for a given
 * model.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Korzh.EasyQuery.Silverlight.Db
{

    public class CustomSqlExpr : EqExpression, ISqlExpression, IDbCondition
    {
        private string sqlExpr = "";
        private TableList tables = new TableList();
        private DbModel model;
        private bool isAggregate;
        private EntityAttr baseAttr;

        public static string STypeName
        {
            get
            {
                return "CUSTOMSQL";
            }
        }

        public override string TypeName
        {
            get
            {
                return STypeName;
            }
        }

        #region Construction/destructuion

        public CustomSqlExpr(DataModel model): base()
        {
            // The explicit cast throws InvalidCastException unless the model is a DbModel or null.
            this.model = (DbModel)model;
        }

        #endregion

        public override string Value
        {
            get
            {
                return sqlExpr;
            }
            set
            {
                // Setting the same text again does nothing: tables are not re-extracted and no
                // change event fires.
                if (sqlExpr != value)
                {
                    sqlExpr = value;
                    // The tables referenced by the new SQL text are extracted into the shared
                    // tables list, which GetUsedTables later reports.
                    model.ExtractTablesByExpr(sqlExpr, tables);
                    isAggregate = DbUtils.ContainsAggregateFunctions(sqlExpr);
                    OnContentChange(EventArgs.Empty);
                }
            }
        }

        public override bool IsAggregate
        {
            get { return isAggregate; }
        }


        /// <summary>
        /// Does the same derived-state updates as the Value setter, and also sets the display text,
        /// but never raises OnContentChange.
        /// </summary>
        public override void SetContentSilent(string val, string txt)
        {
            sqlExpr = val;
            text = txt;
            isAggregate = DbUtils.ContainsAggregateFunctions(sqlExpr);
            model.ExtractTablesByExpr(sqlExpr, tables);
        }

        public EntityAttr BaseAttr
        {
            get { return baseAttr; }
        }

        #region ISqlExpression Members
        /// <summary>
        /// Returns the stored SQL unchanged; formats and extras have no effect.
        /// </summary>
        public string GetSqlExpr(DbQueryFormats formats, SqlExtras extras = null)
        {
            return sqlExpr;
        }

        #endregion
        #region IDbCondition Members
        public void GetUsedTables(TableList usedTables)
        {
            // Appends to the caller's list, so the caller controls any de-duplication or clearing.
            usedTables.AddRange(tables);
        }
        #endregion

        public override void LoadFromXmlReader(System.Xml.XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                // Loading "sql" goes through the Value setter, so it refreshes tables and the
                // aggregate flag and can raise a change event. Attribute names not listed here are
                // ignored.
                if (Utils.TextEq(reader.Name, "sql"))
                    this.Value = reader.Value;
                else if (Utils.TextEq(reader.Name, "text"))
                    this.Text = reader.Value;
                else if (Utils.TextEq(reader.Name, "baseAttrId"))
                    this.baseAttr = model.EntityRoot.FindAttribute(EntityAttrProp.ID, reader.Value);
            }
        }

        public override void SaveToXmlWriter(System.Xml.XmlWriter writer, string tagName)
        {
            WriteXmlTagStart(writer, tagName);
            writer.WriteAttributeString("sql", sqlExpr);
            writer.WriteAttributeString("text", text);
            // The base attribute ID is written only when set, and loading resolves it again
            // through the model's entity tree.
            if (baseAttr != null)
                writer.WriteAttributeString("baseAttrId", baseAttr.ID);
            writer.WriteEndElement();
        }

        public override void LoadFromDictionary(System.Collections.Generic.IDictionary<string, object> dict)
        {
            foreach (var item in dict)
            {
                if (Utils.TextEq(item.Key, "sql"))
                    this.Value = item.Value.ToString();
                else if (Utils.TextEq(item.Key, "text"))
                    this.Text = item.Value.ToString();
                else if (Utils.TextEq(item.Key, "baseAttrId"))
                    this.baseAttr = model.EntityRoot.FindAttribute(EntityAttrProp.ID, item.Value.ToString());
            }
        }

        protected override void SaveToDictionaryCore(System.Collections.Generic.IDictionary<string, object> dict)
        {
            dict.Add("sql", sqlExpr);
            dict.Add("text", text);
            if (baseAttr != null)
                dict.Add("baseAttrId", baseAttr.ID);
        }
    }

    /// <summary>
    /// Factory that gives each model a new CompoundExpr through the IExpressionCreator interface.
    /// </summary>
    internal class CompoundExprCreator : IExpressionCreator
    {
        public EqExpression Create(DataModel model)
        {
            return new CompoundExpr(model);
        }
    }

    internal class SubQueryExprCreator : IExpressionCreator
    {
        public EqExpression Create(DataModel model)
        {
            return new SubQueryExpr(model);
        }
    }
}
