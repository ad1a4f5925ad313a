using System;
using System.Collections.Generic;
using System.Xml;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// Represents row SQL expression
    /// </summary>
    public class CustomSqlExpr : EqExpression, ISqlExpression, IDbCondition
    {
        private string sqlExpr = "";
        private TableList tables = new TableList();
        private DbModel model;
        private bool isAggregate = false;

        private EntityAttr baseAttr;

        public static string STypeName
        {
            get { return "CUSTOMSQL"; }
        }

        public override string TypeName
        {
            get { return STypeName; }
        }

        /// <summary>
        /// The row SQL expression
        /// </summary>
        public override string Value
        {
            get
            {
                return sqlExpr;
            }
            set
            {
                if (sqlExpr != value)
                {
                    sqlExpr = value;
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
        /// Constructs the instance of <see cref="CustomSqlExpr"/> class
        /// </summary>
        /// <param name="model">Data model</param>
        public CustomSqlExpr(DataModel model) : base()
        {
            this.model = (DbModel)model;
        }
        /// <summary> 
        /// Fills the expression properties without triggering events
        /// </summary>
        /// <param name="val">The row SQL expression</param>
        /// <param name="txt">The expression text</param>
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

        public string GetSqlExpr(DbQueryFormats formats, SqlExtras extras = null)
        {
            return sqlExpr;
        }

        public void GetUsedTables(TableList usedTables)
        {
            usedTables.AddRange(tables);
        }

        /// <summary>
        /// Loads the state of the expression from XML
        /// </summary>
        /// <param name="reader">XML reader object</param>
        public override void LoadFromXmlReader(XmlReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                if (Utils.TextEq(reader.Name, "sql"))
                    Value = reader.Value;
                else if (Utils.TextEq(reader.Name, "text"))
                    Text = reader.Value;
                else if (Utils.TextEq(reader.Name, "baseAttrId"))
                    baseAttr = ((DbModel)model).EntityRoot.FindAttribute(EntityAttrProp.None, reader.Value);
            }
        }
        /// <summary>
        /// Writes the state of the expression to XML
        /// </summary>
        /// <param name="writer">XML writer object</param>
        /// <param name="tagName">Tag for the expression (usually &lt;expr&gt;)</param>
        public override void SaveToXmlWriter(XmlWriter writer, string tagName)
        {
            WriteXmlTagStart(writer, tagName);
            writer.WriteAttributeString("sql", sqlExpr);
            writer.WriteAttributeString("text", text);
            if (baseAttr != null) 
                writer.WriteAttributeString("baseAttrId", baseAttr.ID);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Loads the state of the expression from dictionary
        /// </summary>
        /// <param name="dict">Dictionary object</param>
        public override void LoadFromDictionary(IDictionary<string, object> dict)
        {
            foreach (var kv in dict)
            {
                if (Utils.TextEq(kv.Key, "sql"))
                    Value = kv.Value.ToString();
                else if (Utils.TextEq(kv.Key, "text"))
                    Text = kv.Value.ToString();
                else if (Utils.TextEq(kv.Key, "baseAttrId"))
                    baseAttr = ((DbModel)model).EntityRoot.FindAttribute(EntityAttrProp.None, kv.Value.ToString());
            }
        }

        /// <summary>
        /// Writes the state of the expression to dictionary
        /// </summary>
        /// <param name="dict">Dictionary object</param>
        protected override void SaveToDictionaryCore(IDictionary<string, object> dict)
        {
            dict.Add("sql", sqlExpr);
            dict.Add("text", text);
            if (baseAttr != null)
                dict.Add("baseAttrId", baseAttr.ID);
        }
    }
}
