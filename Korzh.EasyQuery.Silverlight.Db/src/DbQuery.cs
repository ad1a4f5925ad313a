/*
 * Extends the general query with SQL state: the tables the query touches, SQL formats, tables
 * added by callers, and a cached entity tree for sub-queries. The static constructor registers the
 * database expression and condition types, so loading by type name creates database-aware objects.
 * Each GetUsedTables call rebuilds the used tables from columns, sort-only columns, extra
 * conditions, the root condition and extra tables. Default result columns, the parent-entity tree
 * and SQL generation all read that list. Factory overrides return the database classes for
 * columns, predicates, simple conditions and expressions.
 */
using System;
using System.Xml;

namespace Korzh.EasyQuery.Silverlight.Db
{
    /// <summary>
    /// Query object which is possessing all its properties for SQL queries. E.g. Tables, Columns, Entities etc.
    /// </summary>
	public class DbQuery : Query
	{
        /// <summary>
        /// Rebuilt by FillUsedTables on every GetUsedTables call; between calls it holds the result
        /// of the last rebuild.
        /// </summary>
        private UsedTableList usedTables;
        /// <summary>
        /// GetFormats returns this field, so the base Formats and the typed Formats property give
        /// the same object.
        /// </summary>
        private DbQueryFormats formats;
        /// <summary>
        /// Tables that count as used even when no column or condition refers to them; CoreClear
        /// empties the list.
        /// </summary>
        private TableList extraTables;

        /// <summary>
        /// Built on the first GetParentQueryRootEntity call and kept for the life of this query
        /// object.
        /// </summary>
        private Entity _parentQueryRootEntity;

        /// <summary>
        /// Static constructor with registration of all expressions
        /// </summary>
        static DbQuery()
        {
            // The literal ENTITY name and DbEntityAttrExpr.STypeName map to the same creator, so
            // XML using either name loads a database attribute expression.
            EqExpression.RegisterType("ENTITY", new DbEntityAttrExprCreator());
            EqExpression.RegisterType(SubQueryExpr.STypeName, new SubQueryExprCreator());
            EqExpression.RegisterType(ParentEntityAttrExpr.STypeName, new ParentEntityAttrExprCreator());
            EqExpression.RegisterType(DbAggrFuncExpr.STypeName, new AggrFuncExprCreator());
            EqExpression.RegisterType(CompoundExpr.STypeName, new CompoundExprCreator());
            EqExpression.RegisterType(DbEntityAttrExpr.STypeName, new DbEntityAttrExprCreator());
            EqExpression.RegisterType(CustomSqlExpr.STypeName, new CustomSqlExprCreator());


            // Loaded conditions with these type names become DbSimpleCondition and DbPredicate,
            // which the casts in FillUsedTables and DbPredicate.GetUsedTables rely on.
            Condition.RegisterType(DbSimpleCondition.STypeName, new DbSimpleConditionCreator());
            Condition.RegisterType(DbPredicate.STypeName, new DbPredicateCreator());
        }

        /// <summary>
        /// Simple constructor, general query constructor
        /// </summary>
		public DbQuery()
            : this(null)
        {
        }

        /// <summary>
        /// Construcor for sub-queries
        /// </summary>
        /// <param name="parentQuery">Parent query from which we are creating a sub-query</param>
        public DbQuery(Query parentQuery)
            : base(parentQuery)
		{
            // Every query, sub-queries included, gets its own formats, used-table list and
            // extra-table list.
            this.formats = new DbQueryFormats();
            usedTables = new UsedTableList();
            extraTables = new TableList();
        }
        
        /// <summary>
        /// Hides the base property with a typed one; the cast holds because GetFormats returns the
        /// DbQueryFormats field.
        /// </summary>
        public new DbQueryFormats Formats
        {
            get
            {
                return (DbQueryFormats) GetFormats();
            }
        }

        protected override QueryFormats GetFormats()
        {
            return formats;
        }

        /// <summary>
        /// Explicit columns are returned as they are. Otherwise a default list is built for each
        /// used table, in used-table order, so attributes come out grouped by table. Each fallback
        /// call recomputes the used tables.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Column> ResultColumns
        {
            get
            {
                if (Columns.Count > 0)
                {
                    return Columns;
                }

                var result = new System.Collections.Generic.List<Column>();
                foreach (var table in GetUsedTables())
                {
                    AddTableColumns(Model.EntityRoot, table, result);
                }

                return result;
            }
        }

        /// <summary>
        /// Recurses depth-first, so a parent's own attributes come before those of its
        /// sub-entities. The loop casts every attribute to DbEntityAttr.
        /// </summary>
        private void AddTableColumns(Entity parent, Table table, System.Collections.Generic.ICollection<Column> result)
        {
            foreach (DbEntityAttr entAttr in parent.Attributes)
            {
                // Walks the whole entity tree; an attribute is added only for the first used table
                // it maps to.
                if (entAttr.UseInResult && FirstUsedTable(entAttr) == table)
                {
                    DbColumn c = new DbColumn();
                    c.Expr = new DbEntityAttrExpr(Model, entAttr);
                    result.Add(c);
                }
            }

            foreach (Entity entity in parent.SubEntities)
            {
                AddTableColumns(entity, table, result);
            }
        }

        /// <summary>
        /// The search follows attr.Tables, not usedTables. Example: with Tables = [Orders,
        /// Customers] and both used, Orders is returned. When none are used the result is null,
        /// which never equals a table passed to AddTableColumns.
        /// </summary>
        private Table FirstUsedTable(DbEntityAttr attr)
        {
            foreach (Table t in attr.Tables)
            {
                if (usedTables.Contains(t)) return t;
            }
            return null;
        }

        /// <summary>
        /// extraTables is null only until this class's constructor body runs, so the check covers
        /// calls made during base construction.
        /// </summary>
        protected override void CoreClear()
        {
            base.CoreClear();
            if (extraTables != null)
            {
                extraTables.Clear();
            }
        }

        /// <summary>
        /// Typed view of the base options; the cast holds because CreateOptionsObject returns
        /// DbQueryOptions.
        /// </summary>
        public new DbQueryOptions Options
        {
            get { return (DbQueryOptions) base.Options; }
        }

        protected override QueryOptions CreateOptionsObject()
        {
            return new DbQueryOptions();
        }

        public TableList ExtraTables
        {
            get { return extraTables; }
        }

        #region Load & Save to XML

        /// <summary>
        /// The base handles its own nodes first. Options load when the caller requests them or the
        /// query stores options; Formats load only when requested. Other node names are left to the
        /// base.
        /// </summary>
        protected override void LoadNode(System.Xml.XmlReader reader, RWOptions rwOptions)
        {
            base.LoadNode(reader, rwOptions);

            if (Utils.TextEq(reader.Name, "Options"))
            {
                if ((rwOptions & RWOptions.LoadOptions) == RWOptions.LoadOptions || StoreOptions)
                {
                    LoadOptionsFromXmlReader(reader);
                }
            }
            else if (Utils.TextEq(reader.Name, "Formats"))
            {
                if ((rwOptions & RWOptions.LoadFormats) == RWOptions.LoadFormats)
                {
                    formats.LoadFromXmlReader(reader);
                }
            }

        }

        /// <summary>
        /// Walks the child nodes of a non-empty Options element, sets the two known flags, and
        /// stops at the first end-element node. bool.Parse accepts the True/False text that
        /// SaveNodes writes with bool.ToString.
        /// </summary>
        private void LoadOptionsFromXmlReader(XmlReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (Utils.TextEq(reader.Name, "SelectDistinct"))
                        {
                            Options.SelectDistinct = bool.Parse(Utils.GetElementContentAsString(reader));
                        }
                        else if (Utils.TextEq(reader.Name, "LazyJoins"))
                        {
                            Options.LazyJoins = bool.Parse(Utils.GetElementContentAsString(reader));
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement) break;
                }
            }
        }

        /// <summary>
        /// Uses the same conditions as LoadNode, so a save and a load with matching flags carry
        /// options and formats across.
        /// </summary>
        protected override void SaveNodes(System.Xml.XmlWriter writer, RWOptions rwOptions)
        {
            if ((rwOptions & RWOptions.SaveOptions) == RWOptions.SaveOptions || StoreOptions)
            {
                writer.WriteStartElement("Options");

                writer.WriteElementString("SelectDistinct", Options.SelectDistinct.ToString());
                writer.WriteElementString("LazyJoins", Options.LazyJoins.ToString());

                writer.WriteEndElement();
            }

            if ((rwOptions & RWOptions.SaveFormats) == RWOptions.SaveFormats)
            {
                formats.SaveToXmlWriter(writer, "Formats");
            }
        }

        #endregion


        /// <summary>
        /// Internal method to fill the list of used tables from all conditions
        /// </summary>
        private void FillUsedTables()
        {
            // Cleared first so the list holds only what the query uses now. Without a model it
            // stays empty.
            usedTables.Clear();

            if (Model != null)
            {

                // Columns and sort-only columns are cast to DbColumn, the type CreateColumn
                // produces.
                foreach (DbColumn col in Columns)
                {
                    AddUsedTables(col.UsedTables);
                }

                foreach (DbColumn col in JustSortedColumns)
                {
                    AddUsedTables(col.UsedTables);
                }

                ((DbPredicate)ExtraConditions).GetUsedTables(usedTables);

                ((DbPredicate)root).GetUsedTables(usedTables);

                AddUsedTables(extraTables);
            }
        }

        /// <summary>
        /// Recomputes on every call and returns the internal list itself, which the next call
        /// clears and refills.
        /// </summary>
        public TableList GetUsedTables()
        {
            FillUsedTables();
            return usedTables;
        }

        /// <summary>
        /// Duplicates are kept. Entities reached only through extra conditions or extra tables are
        /// not included.
        /// </summary>
        public System.Collections.Generic.List<Entity> GetUsedEntities()
        {
            var result = new System.Collections.Generic.List<Entity>();
            foreach (DbColumn col in Columns)
            {
                if (col.BaseAttr != null)
                    result.Add(col.BaseAttr.Entity);
            }

            foreach (DbColumn col in JustSortedColumns)
            {
                if (col.BaseAttr != null)
                    result.Add(col.BaseAttr.Entity);
            }

            foreach (var entity in ((Condition)Root).GetUsedEntities())
            {
                result.Add(entity);
            }

            return result;
        }

        /// <summary>
        /// On first use, copies the model's entity tree, keeping only attributes on tables the
        /// parent query uses. A sub-query can then offer only those fields. The copy is cached.
        /// </summary>
        public override Entity GetParentQueryRootEntity()
        {
            if (_parentQueryRootEntity == null)
            {
                _parentQueryRootEntity = Model.CreateRootEntity();
                AddParentQueryEntities(Model.EntityRoot, _parentQueryRootEntity);
            }
            return _parentQueryRootEntity;
        }

        /// <summary>
        /// A query without a parent leaves the tree empty. Only sub-entities usable in conditions
        /// are copied, and aggregate attributes are skipped. A copy is kept only if it or a
        /// descendant got attributes. Example: if the parent uses only Orders, a Customer entity
        /// whose attributes sit on Customers is dropped. The parent's used tables are recomputed at
        /// each recursion level.
        /// </summary>
        private void AddParentQueryEntities(Entity sourceEntity, Entity destinationEntity)
        {
            if (Parent == null) return;
            TableList parentUsedTables = ((DbQuery)Parent).GetUsedTables();
            foreach (Entity entity in sourceEntity.SubEntities)
            {
                if (entity.UseInConditions)
                {
                    Entity newEntity = new Entity();
                    newEntity.Name = entity.Name;
                    foreach (DbEntityAttr ea in entity.Attributes)
                    {
                        if (ea.Kind != EntAttrKind.Aggregate)
                        {
                            foreach (Table tbl in ea.Tables)
                            {
                                // An attribute mapped to several used tables is copied only once.
                                if (parentUsedTables.Contains(tbl))
                                {
                                    EntityAttr nea = entity.Model.CreateEntityAttr();
                                    nea.CopyFrom(ea);
                                    newEntity.Attributes.Add(nea);
                                    break;
                                }
                            }
                        }
                    }
                    AddParentQueryEntities(entity, newEntity);
                    if (!newEntity.IsEmpty)
                    {
                        destinationEntity.SubEntities.Add(newEntity);
                    }
                }
            }
        }
       
        /// <summary>
        /// Internal method which adds all used tables from list to UsedTables list
        /// </summary>
        /// <param name="tableList">List of tables from where we want to add used tables from</param>
        private void AddUsedTables(TableList tableList)
        {
            foreach (Table t in tableList)
            {
                if (t != null)
                {
                    usedTables.Add(t);
                }
            }
        }

        public event CondSqlGenEventHandler CondSqlGen;

        /// <summary>
        /// Returns true only when at least one handler is attached and has been invoked; false
        /// means no handler saw the arguments.
        /// </summary>
        internal virtual bool OnCondSqlGen(CondSqlGenEventArgs e)
        {
            if (CondSqlGen != null) 
            {
                CondSqlGen(this, e);
                return true;
            } 
            return false;
        }

        private NoPathResolution nopathResolution;

        public NoPathResolution NoPathResolution
        {
            get { return nopathResolution; }
            set { nopathResolution = value; }
        }

        /// <summary>
        /// The column gets this query's model so its expressions can be resolved against it.
        /// </summary>
        public override Column CreateColumn()
        {
            var c = new DbColumn();
            c.Model = this.Model;
            return c;
        }

        public override Predicate CreatePredicate()
        {
            return new DbPredicate(Model);
        }

        [Obsolete("This method is deprecated, please use CreateSimpleCondition() instead.")]
        public override SimpleCondition CreateSimpleCondition(DataModel model)
        {
            return new DbSimpleCondition(model);
        }

        /// <summary>
        /// Passes the query itself rather than only the model, so the condition is bound to this
        /// query.
        /// </summary>
        public override SimpleCondition CreateSimpleCondition()
        {
            return new DbSimpleCondition(this);
        }

        public override EntityAttrExpr CreateEntityAttrExpr(DataModel model, EntityAttr attr)
        {
            return new DbEntityAttrExpr(model, attr);
        }

        public override EntityAttrExpr CreateParentEntityAttrExpr(DataModel model, EntityAttr attr)
        {
            return new ParentEntityAttrExpr(model, attr);
        }

        public override AggrFuncExpr CreateAggrFuncExpr(DataModel model, string funcID, EqExpression argExpr)
        {
            return new DbAggrFuncExpr(model, funcID, argExpr);
        }

        /// <summary>
        /// The sub-query shares this model, and its condition changes are forwarded to this query's
        /// handler, so edits inside a sub-query count as changes of the parent.
        /// </summary>
        public override Query CreateSubQuery()
        {
            DbQuery sub = new DbQuery(this);

            sub.Model = Model;
            sub.ConditionsChanged += delegate(object o, ConditionsChangeEventArgs e)
            {
                OnSubQueryConditionsChanged(e);
            };
            return sub;
        }

        /// <summary>
        /// Adds the parameters of every table the attribute maps to, after the attribute's own
        /// parameters.
        /// </summary>
        protected override void AddAttributeParams(EntityAttr attr)
        {
            base.AddAttributeParams(attr);
            if (attr is DbEntityAttr)
            {
                foreach (Table table in ((DbEntityAttr) attr).Tables)
                {
                    AddParams(table.Params);
                }
            }
        }

        public override DataModel NewModel()
        {
            return new DbModel();
        }

        /// <summary>
        /// Only a DbModel is accepted; SqlStatement, for one, casts the model to DbModel.
        /// </summary>
        protected override void CheckModelObject(DataModel model)
        {
            if (!(model is DbModel)) 
            {
                throw (new DataModel.Error("Wrong type of model object. Must be DbModel"));
            }
        }
    }
}
