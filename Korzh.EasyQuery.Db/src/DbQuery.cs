/*
 * Adds database-specific behaviour to the base query model. A static constructor registers
 * expression and condition creators under their type names. Factory overrides make every column,
 * predicate, simple condition, attribute expression and subquery a Db variant, and options and
 * formats are read from and written to XML. Table tracking is central: GetUsedTables rebuilds
 * usedTables on every call from columns, sorted-only columns, extra conditions, the condition tree
 * and extraTables, and both ResultColumns and the parent-query entity tree read that list.
 * DbSimpleCondition and DbPredicate report their tables recursively through IDbCondition and skip
 * disabled nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using System.Xml;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;

namespace Korzh.EasyQuery.Db{
    /// <summary>
    /// 	<para>Provides the functionality of database query designing and execution. The main class of the assembly.</para>
    /// </summary>
    /// <example>
    /// <para>Example of usage EasyQuery.Net classes for creation simple sql select query dynamically 
    /// with conditions selected from some GUI elements (in real app, e.g. set of comboboxes):
    /// <code lang="C#">
    /// public DbQuery CreateQuery(DataModel model)
    /// {
    ///     DbQuery result = new DbQuery();
    ///     result.Model = model;
    ///     result.AddEntity("Category").ForEachAttribute(delegate (EntityAttr attr)
    ///     {
    ///         result.AddColumn(attr);
    ///     }
    ///     );
    ///     SimpleCondition cond;
    /// 
    ///     try
    ///     {
    ///         foreach (string condId in this.GetConditions())
    ///         {
    ///             Operator opr = (Operator)cboOperator.SelectedItem;
    ///             if (opr != null)
    ///             {
    ///                 cond = result.AddCondition(result.CreateAttrExpr(cboAttribute.Text), opr, result.CreateExpression(edValue.Text));
    ///                 if (result.Root.LastIndex &gt; 0)
    ///                 cond.LinkTypeStr = cboLinking.Text;
    ///             }
    ///         }
    ///     }
    ///     catch (Exception ex)
    ///     {
    ///         MessageBox.Show(ex.Message);
    ///     }
    /// 
    ///     return result;
    /// }
    /// </code>
    /// </para>
    /// </example>
    [Serializable, ToolboxBitmap( typeof(Query) )]
    public class DbQuery : Query, ISerializable{

        #region Initialization

        /// <summary>
        /// Runs once before DbQuery is first used, so the Db creators are registered before any
        /// expression or condition is created by type name. "ENTITY" and DbEntityAttrExpr.STypeName
        /// are both mapped to DbEntityAttrExprCreator, so either name yields the same kind of
        /// expression.
        /// </summary>
        static DbQuery(){
            EqExpression.RegisterType("ENTITY", new DbEntityAttrExprCreator()); //left for backward compatibility
            EqExpression.RegisterType(SubQueryExpr.STypeName, new SubQueryExprCreator());

            EqExpression.RegisterType(ParentEntityAttrExpr.STypeName, new ParentEntityAttrExprCreator()); 

            EqExpression.RegisterType(DbAggrFuncExpr.STypeName, new AggrFuncExprCreator());
            EqExpression.RegisterType(CompoundExpr.STypeName, new CompoundExprCreator());
            EqExpression.RegisterType(DbEntityAttrExpr.STypeName, new DbEntityAttrExprCreator()); //main
            EqExpression.RegisterType(CustomSqlExpr.STypeName, new CustomSqlExprCreator());
            Condition.RegisterType(DbSimpleCondition.STypeName, new DbSimpleConditionCreator());
            Condition.RegisterType(DbPredicate.STypeName, new DbPredicateCreator());
        }

        #endregion

        #region Fields and constructors

        /// <summary>
        /// Cache filled by GetParentQueryRootEntity on its first call and returned unchanged
        /// afterwards; it is not serialized, so after deserialization it is null and is built again
        /// on demand.
        /// </summary>
        [NonSerialized]
        private Entity _parentQueryRootEntity;
        
        /// <summary>
        /// Refilled by FillUsedTables; AddTableColumns also reads it to decide which table an
        /// attribute's column belongs to.
        /// </summary>
        private UsedTableList usedTables;
        private DbQueryFormats formats;
        private TableList extraTables;

        /// <summary>
        /// Never set in the constructors, so it holds the enum's default value until the property
        /// setter is used.
        /// </summary>
        private NoPathResolution nopathResolution;

        public DbQuery()
            : this(null){
        }

        /// <summary>
        /// A non-null parentQuery makes this a subquery; AddParentQueryEntities reads that Parent
        /// to copy the parent's attributes.
        /// </summary>
        public DbQuery(Query parentQuery)
            : base(parentQuery){
            formats = new DbQueryFormats();
            usedTables = new UsedTableList();
            extraTables = new TableList();
        }
        
        /// <summary>
        /// Chains to this() first so formats, usedTables and extraTables exist before Deserialize
        /// fills in the stored state.
        /// </summary>
        protected DbQuery(SerializationInfo info, StreamingContext context)
            : this() {
            this.Deserialize(info, context);
        }
        #endregion

        #region Serialization support

        [SecurityCritical]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
            this.Serialize(info, context);
        }
        #endregion


        #region Formats property
        /// <summary>Gets certain formats of query view and data </summary>
        /// <remarks>
        /// <para>Call the <c>Formats</c> property to get query formats object as 
        /// <c>DbQueryFormats</c> instance.
        /// See <see cref="Korzh.EasyQuery.Db.DbQueryFormats">DbQueryFormats</see> class for more details.
        /// </para>
        /// </remarks>
        // The designer generates the serialization code for read-only properties only with the derived return type.
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public new DbQueryFormats Formats{
            // The cast holds because GetFormats returns the DbQueryFormats instance created in the
            // constructor.
            get { return (DbQueryFormats) GetFormats(); }
        }
        protected override QueryFormats GetFormats() {
            return formats;
        }
        #endregion

        #region Results

        /// <summary>
        /// Returns columns of this query which produces results
        /// </summary>
        
        public IEnumerable<Column> ResultColumns {
            // Explicit columns win; only when there are none is a fresh list built. Example: no
            // columns and used tables Orders then Customers gives the result-marked attributes of
            // Orders first, then those of Customers, in used-table order.
            get {
                if (this.Columns.Count > 0)
                    return Columns;
                List<Column> columns = new List<Column>();
                foreach (Table table in GetUsedTables()) 
                    AddTableColumns(Model.EntityRoot, table, columns);
                return columns;
            }
        }
        /// <summary>
        /// Walks the entity tree depth-first and adds one column per attribute that is marked
        /// UseInResult and maps to the given table. An attribute bound to several used tables gets
        /// one column, for the first of them.
        /// </summary>
        private void AddTableColumns(Entity parent, Table table, ICollection<Column> result) {
            DbColumn clmn = new DbColumn();
            DbColumn column;
            // The cast in the foreach throws InvalidCastException if an attribute in the tree is
            // not a DbEntityAttr.
            foreach (DbEntityAttr attr in parent.Attributes) {
                // An attribute with none of its tables in usedTables gets null from
                // FirstOrDefault, which never equals the table passed in, so it gets no column.
                if (attr.UseInResult && attr.Tables.FirstOrDefault(t => usedTables.Contains(t)) == table) {
                    column = new DbColumn();
                    column.Expr = new DbEntityAttrExpr(Model, attr);
                    result.Add(column);
                }
            }
            // Recursion covers the whole entity tree under parent, so one call per table visits
            // every attribute.
            foreach (Entity subEntity in parent.SubEntities){
                AddTableColumns(subEntity, table, result);
            }
        }

        #endregion

        /// <summary>
        /// Clears the base query state and also empties the extra tables, so a cleared query adds
        /// no tables to FROM.
        /// </summary>
        protected override void CoreClear() {
            base.CoreClear();
            if (extraTables != null)
                extraTables.Clear();
        }


        #region Options property
        /// <summary>
        /// Returns a reference to the <c>DbQueryOptions</c> object.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public new DbQueryOptions Options {
            get { return (DbQueryOptions) base.Options; }
        }
        protected override QueryOptions CreateOptionsObject() {
            return new DbQueryOptions();
        }
        #endregion

        /// <summary>
        /// Gets the list of tables, which will be included into result query
        /// sql statement, even if they don't produce any actual result.
        /// </summary>
        public TableList ExtraTables {
            get { return extraTables; }
        }

        /// <summary>
        /// The base class handles the node first. Options are loaded when the IncludeOptions flag
        /// is set or StoreOptions is true; Formats only when the IncludeFormats flag is set. Both
        /// are tested as bit masks, so other flags in rwOptions do not matter.
        /// </summary>
        protected override void LoadNode(XmlReader reader, RWOptions rwOptions){
            base.LoadNode(reader, rwOptions);
            if (Utils.TextEq(reader.Name, "Options")) {
                if ((rwOptions & RWOptions.IncludeOptions) == RWOptions.IncludeOptions || StoreOptions) 
                    LoadOptionsFromXmlReader(reader);
            } else if (Utils.TextEq(reader.Name, "Formats") && (rwOptions & RWOptions.IncludeFormats) == RWOptions.IncludeFormats)
            {
                formats.LoadFromXmlReader(reader);
            }
        }
        /// <summary>
        /// Reads child elements until the loop reaches an EndElement. Unknown elements are ignored,
        /// and an empty Options element leaves the current options unchanged. Boolean.Parse throws
        /// FormatException for any text other than true or false, case-insensitive.
        /// </summary>
        private void LoadOptionsFromXmlReader(XmlReader reader){
            if (!reader.IsEmptyElement){
                while(reader.Read()){
                    if (reader.NodeType == XmlNodeType.Element){
                        if (Utils.TextEq(reader.Name, "SelectDistinct")){
                            Options.SelectDistinct = Boolean.Parse(Utils.GetElementContentAsString(reader));
                        } else if (Utils.TextEq(reader.Name, "LazyJoins")){
                           Options.LazyJoins = Boolean.Parse(Utils.GetElementContentAsString(reader));
                        }
                    } else if (reader.NodeType == XmlNodeType.EndElement) {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors LoadNode with the same flag tests. Boolean.ToString writes "True" or "False",
        /// which Boolean.Parse reads back on load.
        /// </summary>
        protected override void SaveNodes(XmlWriter writer, RWOptions rwOptions){
                if ((rwOptions & RWOptions.IncludeOptions) == RWOptions.IncludeOptions || StoreOptions){
                    writer.WriteStartElement("Options");
                    writer.WriteElementString("SelectDistinct", Options.SelectDistinct.ToString());
                    writer.WriteElementString("LazyJoins", Options.LazyJoins.ToString());
                    writer.WriteEndElement();
                }
            if ((rwOptions & RWOptions.IncludeFormats) == RWOptions.IncludeFormats)
                formats.SaveToXmlWriter(writer, "Formats");
        }

        #region UsedTables

        /// <summary>
        /// Gathers usedTables data-member  
        /// </summary>
        private void FillUsedTables() {
            // Cleared first so that tables from earlier calls don't remain; with no Model the list
            // stays empty.
            this.usedTables.Clear();
            if (this.Model != null) {
                foreach (DbColumn col in this.Columns) {
                    this.AddUsedTables(col.UsedTables);
                }

                // Columns used only for sorting still need their tables in the statement, so they
                // count as used.
                foreach (DbColumn col in this.JustSortedColumns) {
                    this.AddUsedTables(col.UsedTables);
                }

                ((DbPredicate)this.ExtraConditions).GetUsedTables(usedTables);
                ((DbPredicate)this.root).GetUsedTables(usedTables);
                // Added last: tables in extraTables count as used even when nothing else refers to
                // them.
                this.AddUsedTables(extraTables);
            }
        }
        /// <summary>
        /// Returns a reference for a TableList with tables used in this query 
        /// (e.g. in columns, conditions, sortings, groupings, etc.)
        /// </summary>
        /// <returns></returns>
        public TableList GetUsedTables() {
            // Returns the internal list itself, refilled on every call, so a list obtained earlier
            // changes when this is called again.
            FillUsedTables();
            return this.usedTables;
        }

        #endregion

        /// <summary>
        /// Collects entities in this order: columns, sorted-only columns, then conditions. An
        /// entity is added once per reference, so the list can contain the same entity several
        /// times. Columns without a base attribute add nothing.
        /// </summary>
        public List<Entity> GetUsedEntities() {
            List<Entity> result = new List<Entity>();
            foreach (DbColumn column in Columns)
                if (column.BaseAttr != null)
                    result.Add(column.BaseAttr.Entity);
            foreach (DbColumn column in JustSortedColumns)
                if (column.BaseAttr != null)
                    result.Add(column.BaseAttr.Entity);

            foreach (Entity entity in Root.GetUsedEntities()) {
                result.Add(entity);
            }
            return result;
        }

        #region Parent Queries

        /// <summary>
        /// Lazily builds a separate entity tree that holds copies of the attributes reachable
        /// through the parent query's used tables.
        /// </summary>
        public override Entity GetParentQueryRootEntity() {
            if (_parentQueryRootEntity == null) {
                _parentQueryRootEntity = Model.CreateRootEntity();
                AddParentQueryEntities(Model.EntityRoot, _parentQueryRootEntity);
            }
            return _parentQueryRootEntity;
        }

        private void AddParentQueryEntities(Entity sourceEntity, Entity destinationEntity) {
            // A top-level query has no parent, so its parent-query root entity stays without
            // sub-entities.
            if (this.Parent == null)
                return;

            // The cast throws if Parent is not a DbQuery. Parent's used tables are recomputed at
            // each level of the recursion.
            TableList parentTabs = ((DbQuery)Parent).GetUsedTables();

            Entity ent;
            EntityAttr attrCopy;
            foreach (Entity subEntity in sourceEntity.SubEntities) {
                // Only sub-entities marked UseInConditions are copied, and their nested entities
                // are reached only through them.
                if (subEntity.UseInConditions) {
                    ent = new Entity();
                    ent.Name = subEntity.Name;
                    foreach (DbEntityAttr attr in subEntity.Attributes) {
                        if (attr.Kind != EntAttrKind.Folder) {
                            // An attribute is copied once, for the first of its tables found
                            // among the parent's tables.
                            foreach (Table table in attr.Tables) {
                                if (parentTabs.Contains(table)) {
                                    attrCopy = subEntity.Model.CreateEntityAttr();
                                    attrCopy.CopyFrom(attr);
                                    ent.Attributes.Add(attrCopy);
                                    break;
                                }
                            }
                        }
                    }
                    // Recurses before deciding whether to keep ent, so an entity with no matching
                    // attributes of its own survives if a nested entity does. It is dropped when
                    // IsEmpty reports it empty.
                    AddParentQueryEntities(subEntity, ent);
                    if (!ent.IsEmpty)
                        destinationEntity.SubEntities.Add(ent);
                }
            }
        }
        #endregion

        #region Used tables

        /// <summary>
        /// Null entries are skipped so they never reach usedTables.
        /// </summary>
        private void AddUsedTables(TableList tableList) {
            foreach (Table table in tableList) {
                if (table != null) {
                    this.usedTables.Add(table);
                }
            }
        }
        #endregion

        #region	CondSqlGen - events
        /// <summary>
        /// Handlers run synchronously. The return value tells the caller whether any handler was
        /// attached; with none, it returns false and raises nothing.
        /// </summary>
        internal virtual bool OnCondSqlGen(CondSqlGenEventArgs e){
            if (CondSqlGen != null) { 
                CondSqlGen(this, e); 
                return true;
            }
            return false;
        }
        /// <summary>
        /// The CondSqlGen event occurs each time EasyQuery tries to add any additional 
        /// statement to condition (usually between other statements, e.g. in sql subqueries).
        /// </summary>
        public event CondSqlGenEventHandler CondSqlGen;
        #endregion

        /// <summary>
        /// Gets or sets if EasyQuery should continue if it's impossible to create path to table 
        /// in FROM or it should throw an exception immediately.
        /// </summary>
        public NoPathResolution NoPathResolution {
            get { return nopathResolution;  }
            set { nopathResolution = value; }
        }
        /// <summary>
        /// Sets Model on the new column, so the column is tied to this query's model.
        /// </summary>
        public override Column CreateColumn() {
            Column query = new DbColumn();
            query.Model = this.Model;
            return query;
        }

        public override Predicate CreatePredicate() {
            return new DbPredicate(this.Model);
        }

        [Obsolete("This method is deprecated, please use CreateSimpleCondition() instead.")]
        public override SimpleCondition CreateSimpleCondition(DataModel model) {
            return new DbSimpleCondition(model);
        }

        /// <summary>
        /// Passes the query itself, whereas the obsolete overload passes only a model.
        /// </summary>
        public override SimpleCondition CreateSimpleCondition() {
            return new DbSimpleCondition(this);
        }

        public override EntityAttrExpr CreateEntityAttrExpr(DataModel model, EntityAttr attr) {
            return new DbEntityAttrExpr(model, attr);
        }

        public override EntityAttrExpr CreateParentEntityAttrExpr(DataModel model, EntityAttr attr) {
            return new ParentEntityAttrExpr(model, attr);
        }

        public override AggrFuncExpr CreateAggrFuncExpr(DataModel model, string funcID, EqExpression argExpr) {
            return new DbAggrFuncExpr(model, funcID, argExpr);
        }

        /// <summary>
        /// The subquery gets this query as Parent and shares its Model. Its ConditionsChanged
        /// events are forwarded to OnSubQueryConditionsChanged on this query, so changes to the
        /// subquery's conditions reach the outer query.
        /// </summary>
        public override Query CreateSubQuery() {
            DbQuery subQuery = new DbQuery(this);
            subQuery.Model = this.Model;
            subQuery.ConditionsChanged += (o, e) => OnSubQueryConditionsChanged(e);
            return subQuery;
        }

        /// <summary>
        /// Besides the base parameters, adds the parameters of each table behind a DbEntityAttr;
        /// other attribute types add only the base ones.
        /// </summary>
        protected override void AddAttributeParams(EntityAttr attr) {
            base.AddAttributeParams(attr);
            if (attr is DbEntityAttr) {
                foreach (Table tab in ((DbEntityAttr)attr).Tables) {
                    this.AddParams(tab.Params);
                }
            }
        }

        public override DataModel NewModel() {
            return new DbModel();
        }
        /// <summary>
        /// Makes DbModel the only model type DbQuery accepts; any other model raises
        /// DataModel.Error.
        /// </summary>
        protected override void CheckModelObject(DataModel model) {
            if (!(model is DbModel))
                throw new DataModel.Error("Wrong type of model object. Must be DbModel");
        }

    }

    public class DbSimpleCondition: SimpleCondition, IDbCondition {
        public DbSimpleCondition(DataModel model)
            : base (model) {
        }
        public DbSimpleCondition(Query query)
            : base(query) {
        }

        /// <summary>
        /// Type name under which DbSimpleConditionCreator is registered in DbQuery's static
        /// constructor; TypeName returns the same value.
        /// </summary>
        public static new string STypeName {
            get { return "SMPL"; }
        }

        public override string TypeName {
            get { return (STypeName); }
        }

        /// <summary>
        /// A disabled condition adds nothing. Otherwise it adds the tables of a DbOperator and of
        /// every attribute expression with a non-null attribute; other expression kinds add no
        /// tables.
        /// </summary>
        public void GetUsedTables(TableList usedTables) {
            if (!Enabled)
                return;
            DbOperator dbOperator = Operator as DbOperator;
            if (dbOperator != null) {
                usedTables.AddRange(dbOperator.Tables);
            }
            DbEntityAttrExpr attrExpr;
            DbEntityAttr dbAttr;
            foreach (EqExpression expr in Expressions) {
                if (expr is DbEntityAttrExpr) {
                    attrExpr = (DbEntityAttrExpr)expr;
                    dbAttr = attrExpr.Attribute;
                    if (dbAttr != null)
                        usedTables.AddRange(dbAttr.Tables);
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any attribute expression refers to an aggregate attribute; with
        /// no such expression the result is false.
        /// </summary>
        protected override bool GetHaving() {
            foreach (EqExpression expr in Expressions) {
                if (expr is DbEntityAttrExpr) {
                    DbEntityAttr attr = ((DbEntityAttrExpr)expr).Attribute;
                    if (attr != null && attr.IsAggregate)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A sub-query operand gets a SubQueryExpr with the operand's default text; every other
        /// operand kind uses the base behaviour.
        /// </summary>
        protected override EqExpression CreateValueExprByOperand(Operand opnd) {
            EqExpression newExpr = null;
            if (opnd.Kind == DataKind.SubQuery) {
                newExpr = new SubQueryExpr(Model);
                newExpr.Text = opnd.DefaultText;
            } else {
                newExpr = base.CreateValueExprByOperand(opnd);
            }
            return newExpr;
        }
    }

    /// <summary>
    /// Registered in DbQuery's static constructor, so conditions created by type name are
    /// DbSimpleCondition objects.
    /// </summary>
    class DbSimpleConditionCreator: IConditionCreator {
        public Condition Create(DataModel model) {
            return (new DbSimpleCondition(model));
        }
    }

    class DbPredicateCreator : IConditionCreator {
        public Condition Create(DataModel model) {
            return (new DbPredicate(model));
        }
    }

    /// <summary>
    /// Groups conditions. DbQuery casts its root and extra conditions to this type when it collects
    /// used tables.
    /// </summary>
    public class DbPredicate : Predicate, IDbCondition{

        public DbPredicate(DataModel model) : base(model){}

        public static new string STypeName {
            get { return "PDCT"; }
        }

        public override string TypeName {
            get { return (STypeName); }
        }

        /// <summary>
        /// The root predicate is written as a Conditions element with a linking attribute around
        /// its children; nested predicates use the base format.
        /// </summary>
        public override void SaveToXmlWriter(XmlWriter writer){ 
            if (IsRoot){
                writer.WriteStartElement("Conditions");
                writer.WriteAttributeString("linking", LinkTypeToStr(this.Linking));
                WriteSubNodesToXml(writer);
                writer.WriteEndElement();
            }else{
                base.SaveToXmlWriter(writer);
            }
        }

        #region IDbCondition Members

        /// <summary>
        /// A disabled predicate skips its whole subtree. Every child is cast to IDbCondition, which
        /// throws InvalidCastException if a child does not implement it.
        /// </summary>
        public void GetUsedTables(TableList usedTables) {
            if (!Enabled)
                return;

            foreach (IDbCondition condition in this.Conditions) {
                condition.GetUsedTables(usedTables);
            }
        }

        #endregion
    }
}
