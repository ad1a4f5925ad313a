/*
 * Turns a Query object into a LINQ expression tree over the generic collection properties of a
 * context object. Build produces an IQueryable by chaining Queryable calls. Build<T> returns only
 * the filter lambda. BuildIEnumerable joins in-memory collections with Enumerable calls and runs
 * the compiled tree. Row, grouping-key and join-result types are emitted at run time into one
 * process-wide dynamic module, each builder in its own namespace and under moduleLock. A build
 * collects every attribute that columns, sort columns and enabled conditions read, picks the
 * source type, adds Where from the predicate tree, then GroupBy when a column is an aggregate or
 * Select otherwise; the fields whereType, conditionParameter and ResultType carry the current
 * element type from step to step, and propertyChain records how joined properties are renamed in
 * merged types.
 */
namespace Korzh.EasyQuery
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Reflection.Emit;

    /// <summary>
    /// The build steps share the fields below: each step reads the element type and parameter left
    /// by the previous one, and a new build overwrites them.
    /// </summary>
    public class LinqQueryBuilder : IQueryBuilder
    {
        /// <summary>
        /// Source of columns, sort columns, conditions, model graph and options, read on every
        /// build.
        /// </summary>
        private Query query;
        private IDictionary<string, object> optionsDict;
        /// <summary>
        /// Object whose generic collection properties supply the rows; set by the obsolete
        /// constructor or by each build call, and read by GetQueryableForType and
        /// GetEnumerableForType.
        /// </summary>
        private object context;

        /// <summary>
        /// Element type the filter lambda is typed on: the source entity in Build, or the latest
        /// merged join type after the join methods run. Group-by and in-memory sorting read it too.
        /// </summary>
        private Type whereType;
        /// <summary>
        /// Emitted projection type from the latest Select step; it becomes ResultType.
        /// </summary>
        private Type selectType;
        private Type groupingType;
        /// <summary>
        /// Emitted grouping key type. It is set as a side effect of CreateGroupingKeySelector,
        /// which each group-by method calls before reading this field.
        /// </summary>
        private Type keyType;
        /// <summary>
        /// The single parameter, named d, that every attribute access built by GetExpForAttr reads
        /// from. It must be typed on whereType before ProcessPredicate runs, or the Where lambda
        /// would refer to a parameter of another type.
        /// </summary>
        private ParameterExpression conditionParameter;
        private IQueryable _result;
        /// <summary>
        /// Display form of the last IQueryable, built at the end of Build and returned by ToString.
        /// </summary>
        private string expressionStr;

        /// <summary>
        /// Static, so every builder in the process emits into this one dynamic module.
        /// </summary>
        private static ModuleBuilder moduleBuilder;
        /// <summary>
        /// Serializes the lazy creation of the module and each check-then-define pair in MergeTypes
        /// and CreateTypeFromColumns. Without it, two threads could both miss the cache and define
        /// the same type name.
        /// </summary>
        private static readonly object moduleLock = new object();
        // Each builder names its types in its own namespace of the shared module, so the type
        // cache still holds only what this builder built for its query.
        private readonly string typeNamespace = "Eq" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Stores the context up front; Build(object) still replaces it with its own argument.
        /// </summary>
        [Obsolete("This constructor will be removed in future. Use constructor with 1 Query parameter and pass the instance of context to Build(object context)")]
        public LinqQueryBuilder(Query query, object context, MergeTypesStrategy strategy = MergeTypesStrategy.UsedProperties)
        {
            this.query = query;
            this.context = context;
            this.MergeStrategy = strategy;
        }

        /// <summary>
        /// Takes no context; Build or BuildIEnumerable supplies it.
        /// </summary>
        public LinqQueryBuilder(Query query, IDictionary<string, object> optionsDict = null)
        {
            this.query = query;
            this.optionsDict = optionsDict;
        }


        private MergeTypesStrategy MergeStrategy { get; set; }

        /// <summary>
        /// Created lazily, once per process, and shared by all builders, which use it only under
        /// moduleLock. Each builder's types sit in its own namespace, so generated types are never
        /// shared between instances.
        /// </summary>
        private ModuleBuilder ModuleBuilder
        {
            get
            {
                string assemblyName = "EqAssembly";
                string moduleName   = "EqModule";
                // The first caller creates the assembly and later callers reuse it, which is why
                // every type name carries the builder's namespace.
                if (moduleBuilder == null)
                {
                    // AssemblyBuilderAccess.Run keeps the assembly in memory only: it can execute
                    // but cannot be saved.
                    var newAssembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(assemblyName), AssemblyBuilderAccess.Run);
                    moduleBuilder   = newAssembly.DefineDynamicModule(moduleName);
                }
                return moduleBuilder;
            }
        }

        /// <summary>
        /// Returns null when this builder has not created a type of that name yet; callers
        /// treat that as "build it now".
        /// </summary>
        private Type GetDynamicType(string name) => ModuleBuilder.Assembly.GetType(typeNamespace + "." + name);

        /// <summary>
        /// Defines a public type named typeNamespace.typeName, derived from parent when one is
        /// given (GroupingKey for group keys). It gets the public parameterless constructor that
        /// every MemberInit below reaches through GetConstructor(Type.EmptyTypes). Defining a name
        /// twice in one module throws, so callers look the name up first.
        /// </summary>
        private TypeBuilder CreateTypeBuilder(string typeName, Type parent = null)
        {
            var builder = ModuleBuilder.DefineType(typeNamespace + "." + typeName, TypeAttributes.Public, parent);
                builder.DefineDefaultConstructor(MethodAttributes.Public);
            return builder;
        }

        /// <summary>
        /// Emits a field-backed read/write property, a private field m_&lt;name&gt; plus get_ and
        /// set_ methods, which is what Expression.Property and Expression.Bind need on the emitted
        /// row types.
        /// </summary>
        private static void CreateAutoImplementedProperty(TypeBuilder builder, string propertyName, Type propertyType)
        {
            const string privateFieldPrefix = "m_";

            // Generate a private field
            var field = builder.DefineField(privateFieldPrefix + propertyName, propertyType, FieldAttributes.Private);
            // Generate a public property
            var property = builder.DefineProperty(propertyName, PropertyAttributes.HasDefault, propertyType, null);
                       
            // The property set and property get methods require a special set of attributes.
            var getSetAttr = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig  | MethodAttributes.FamANDAssem | MethodAttributes.Family;

            // Define the "get" accessor method for current private field.
            var currGetMethod = builder.DefineMethod("get_" + propertyName, getSetAttr, propertyType, Type.EmptyTypes);
            // Intermediate Language stuff...
            var currGetIL = currGetMethod.GetILGenerator();
                // The combined access flags are Public (6), FamANDAssem (2) and Family (4); OR-ed
                // together they stay 6, so both accessors are public. The getter loads this, reads
                // the backing field and returns it.
                currGetIL.Emit(OpCodes.Ldarg_0);
                currGetIL.Emit(OpCodes.Ldfld, field);
                currGetIL.Emit(OpCodes.Ret);
            
            // Define the "set" accessor method for current private field.
            var currSetMethod = builder.DefineMethod("set_" + propertyName, getSetAttr, null, new Type[] { propertyType });
            // Again some Intermediate Language stuff...
            var currSetIL = currSetMethod.GetILGenerator();
                // The setter loads this and the incoming value, then stores the value into the
                // backing field.
                currSetIL.Emit(OpCodes.Ldarg_0);
                currSetIL.Emit(OpCodes.Ldarg_1);
                currSetIL.Emit(OpCodes.Stfld, field);
                currSetIL.Emit(OpCodes.Ret);
            
            // Last, we must map the two methods created above to our PropertyBuilder to 
            // their corresponding behaviors, "get" and "set" respectively. 

            property.SetGetMethod(currGetMethod);
            // Without the setter mapping Expression.Bind throws on the property, and without the
            // getter Expression.Property cannot read it.
            property.SetSetMethod(currSetMethod);
        }

        /// <summary>
        /// Links a key "Type#Property" to the key of the same value in the type it was merged into.
        /// Merges nest, so links form chains: merging Order and Customer with hash 123 maps
        /// "Order#Amount" to "Order_Customer123#Order_Amount", and merging that type again maps
        /// this key on to "&lt;next type&gt;#Order_Customer123_Order_Amount".
        /// </summary>
        private readonly Dictionary<string, string> propertyChain = new Dictionary<string, string>();

        private string CreateKey(string type, string property) => $"{type}#{property}";

        /// <summary>
        /// Keys use the short type name, the same form MergeTypes records through
        /// p.DeclaringType.Name.
        /// </summary>
        private string CreateKey(PropertyInfo pi) => $"{pi.DeclaringType.Name}#{pi.Name}";

        private void AddPropertyLink(string currentType, string currentProperty, string nextType, string nextProperty)
        {
            AddPropertyLink(CreateKey(currentType, currentProperty), nextType, nextProperty);
        }

        private void AddPropertyLink(string key, string nextType, string nextProperty)
        {
            // Assignment, not Add: a later link for the same key replaces the earlier one instead
            // of throwing.
            propertyChain[key] = CreateKey(nextType, nextProperty);
        }

        /// <summary>
        /// Returns the name that baseType.baseProperty carries inside type by walking the chain
        /// until a key's type part equals type. With no link, the property was never merged and
        /// keeps its own name.
        /// </summary>
        private string GetPropertyForType(string baseType, string baseProperty, string type)
        {
            var key = CreateKey(baseType, baseProperty);
            if (!propertyChain.ContainsKey(key)) { return baseProperty; }
            // GetKeyForType throws KeyNotFoundException if the chain ends before reaching type, so
            // type must be one of the merged types on this chain.
            return GetKeyForType(key, type).Split('#')[1];
        }

        private string GetKeyForType(string baseKey, string type)
        {
            var key = propertyChain[baseKey];
            // Split('#')[0] is the type part of a key, and [1] the property part.
            if (key.Split('#')[0] == type) { return key; }
            return GetKeyForType(key, type);
        }

        /// <summary>
        /// Follows the links to the last key; an unlinked key is returned as it is.
        /// </summary>
        private string GetLastKey(string baseKey)
        {
            if(!propertyChain.ContainsKey(baseKey)) { return baseKey; }
            var key = propertyChain[baseKey];
            if (!propertyChain.ContainsKey(key)) { return key; }
            return GetLastKey(key);
        }

        private string GetLastPropertyName(PropertyInfo pi)
        {
            return GetLastPropertyName(pi.DeclaringType.Name, pi.Name);
        }
        /// <summary>
        /// Name of the property in the most recently merged type. With the two links described at
        /// propertyChain, "Order#Amount" gives "Order_Customer123_Order_Amount"; with no link it
        /// gives "Amount".
        /// </summary>
        private string GetLastPropertyName(string baseType, string baseProperty)
        {
            var key = CreateKey(baseType, baseProperty);
            return GetLastKey(key).Split('#')[1];
        }

        /// <summary>
        /// Merged property name: declaring type name, underscore, property name, as in
        /// "Order_Amount". The join bindings rebuild this name to find the target property, so both
        /// uses must stay identical.
        /// </summary>
        private static string CreatePropertyName(PropertyInfo pi)
        {
            return $"{pi.DeclaringType.Name}_{pi.Name}";
        }

        /// <summary>
        /// Every attribute the query reads. It is a set, so an attribute used by several columns or
        /// conditions counts once.
        /// </summary>
        private HashSet<EntityAttr> usedAttributes = new HashSet<EntityAttr>();
        /// <summary>
        /// Join tree for BuildIEnumerable: each parent type maps to the child types joined beneath
        /// it.
        /// </summary>
        private Dictionary<ModelType, List<ModelType>> tree = new Dictionary<ModelType, List<ModelType>>();

        /// <summary>
        /// Emits a flat type holding the properties of both types that Utils.IsSimpleType accepts,
        /// each renamed Declaring_Name, and records a propertyChain link from each original
        /// property to its new name.
        /// </summary>
        private Type MergeTypes(Type type1, Type type2, int queryHash = 0)
        {
            // The name joins both type names and the query hash, so Order, Customer and 123 give
            // "Order_Customer123".
            var name = $"{type1.Name}_{type2.Name}{queryHash}";
            lock (moduleLock)
            {
                var t = GetDynamicType(name);
                // A cached type returns at once, so the links are recorded only on the first call
                // for a name.
                if (t != null) { return t; }

                var typeBuilder = CreateTypeBuilder(name);
                // type1's properties come first, then type2's; only those Mapped() keeps are
                // considered.
                var props = type1.GetProperties().Mapped().Concat(type2.GetProperties().Mapped());
                foreach (var p in props.Where(pi => Utils.IsSimpleType(pi.PropertyType)))
                {
                    var propName = CreatePropertyName(p);
                    AddPropertyLink(p.DeclaringType.Name, p.Name, name, propName);
                    CreateAutoImplementedProperty(typeBuilder, propName, p.PropertyType);
                }
                // CreateType finishes the type so that its constructor and properties can be used
                // in expressions.
                return typeBuilder.CreateType();
            }
        }

        /// <summary>
        /// Resets the join tree and the attribute set for a new build.
        /// </summary>
        private void Clear()
        {
            tree.Clear();
            usedAttributes.Clear();
        }

        /// <summary>
        /// Element type of the sequence built so far. Each step types its lambda parameter with it
        /// and then sets it to the type it produced; Skip, Take and Distinct use it as their type
        /// argument.
        /// </summary>
        public Type ResultType { get; private set; }

        /// <summary>
        /// The IQueryable from the last Build call, or null before one.
        /// </summary>
        public object ResultObject => _result;

        /// <summary>
        /// The order of the steps matters. Where runs on the source type first. Sorting comes after
        /// grouping or projection, so it uses property names of the result type. Skip and Take come
        /// after sorting, so a page is cut from sorted rows (EF refuses Skip on unsorted input).
        /// </summary>
        public IQueryable Build(object context)
        {
            // Stored first, because GetQueryableForType reads the field rather than the argument.
            this.context = context;
            query.Validate();
            if (context == null) { throw new NullReferenceException("Context is null. Use Build(object context) method"); }

            // Clears what a previous build on this instance collected.
            Clear();

            // Fills usedAttributes, which the next lines turn into the set of entity types.
            AddUsedAttributes();

            // With Root null, GetPathToRoot yields no types, so attribute access adds no
            // navigation steps unless Root is set again before the conditions are built.
            var graph = query.Model.EntityGraph;
            graph.Root = null;   // assume that we need minimum spanning subtree to connect all vertices

            var usedTypes = usedAttributes.Select(e => e.ObjInfo.BaseType).Distinct().ToList();
            // An empty set means the query reads nothing from any entity type.
            if (usedTypes.Count == 0) { throw new LinqQueryBuilderError("No types from context are used in this query. Possibly it's a wrong context object?"); }

            // With one used type, that type is the source. With more, the loop folds LCA pairwise,
            // so types A, B and C give LCA(LCA(A, B), C), and the whole list goes along on every
            // call.
            var lca = usedTypes.First();
            IQueryable result = null;

            if (usedTypes.Count > 1)
            {
                for (var i = 1; i < usedTypes.Count; i++)
                {
                    lca = query.Model.EntityGraph.LCA(lca, usedTypes[i], usedTypes);
                }
            }

            // Rows are read straight from the context collection of that type; Build itself
            // performs no joins.
            whereType = lca;
            result = GetQueryableForType(lca);

            // Until a projection replaces it, ResultType is the source type, and
            // AddSelectStatement types its parameter with it.
            ResultType = whereType;
            conditionParameter = Expression.Parameter(whereType, "d");

            // Where is added only if a top-level condition is enabled; otherwise ProcessPredicate
            // would fold nothing and hand null to Expression.Lambda.
            if (query.Root.Conditions.Any(c => c.Enabled))
            {
                var test = ProcessPredicate(query.Root);
                var lambda = Expression.Lambda(test, conditionParameter);
                // Expression.Call on Queryable with the type argument whereType selects
                // Queryable.Where<whereType>, and the provider wraps the call in a new IQueryable.
                result = result.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Where", new Type[] { whereType }, result.Expression, lambda));
            }

            // An aggregate column turns the projection into a GroupBy whose result type already
            // holds the plain columns, so no Select is added as well.
            if (NeedGroupBy)
            {
                result = AddGroupByStatement(result);
                ResultType = groupingType;               
            }
            else if (query.Columns.Any())
            {
                result = AddSelectStatement(result);                
                ResultType = selectType;
            }
            // Distinct runs on whatever type the projection produced, before the sorting, which it
            // would not keep (EF drops the order of a sorted input).
            if(query.Options.SelectDistinct)
            {
                result = AddDistinctStatement(result);
            }

            // The first sorted column adds an OrderBy or OrderByDescending call, each later one a ThenBy.
            foreach (var column in query.SortedColumns)
            {
                result = AddOrderByStatement(result, column, column != query.SortedColumns[0]);
            }

            // Skip comes before Take, and both come after sorting: Skip 20 with Take 10 returns
            // rows 21 to 30 of the sorted result. A value of zero or less adds no call.
            if (Skip > 0) { result = AddSkipStatement(result); }
            if (Take > 0) { result = AddTakeStatement(result); }

            _result = result;
            // The rest only builds the text that ToString returns; it does not change the query.
            var exprStr = result.Expression.ToString();
            // Prefix for that text: the name of the first context property whose generic argument
            // is the source type.
            var contextPropName = context.GetType().GetProperties().First(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericArguments()[0]== lca).Name;

            string mergeAsOrigin = "MergeAs(AppendOnly)";
            // If the expression text contains this marker, everything up to and including it is
            // dropped before the property name is prepended.
            int mergeAsStart = exprStr.IndexOf(mergeAsOrigin);
            if (mergeAsStart >= 0)
            {
                exprStr = exprStr.Substring(mergeAsStart + mergeAsOrigin.Length);
            }
            // Removes emitted type names. The trailing () in the pattern is an empty group, so
            // "new FromColumns3123() {...}" becomes "new () {...}".
            exprStr = Regex.Replace(exprStr, @"FromColumns\d*()", "");
            this.expressionStr = contextPropName + exprStr;

            return result;
        }
        
        public override string ToString()
        {
            // Null until Build has run.
            return this.expressionStr;
        }

        /// <summary>
        /// Returns null for a disabled condition. Any condition that is not a SimpleCondition is
        /// cast to Predicate and processed recursively.
        /// </summary>
        private Expression ProcessCondition(Condition condition)
        {
            if (!condition.Enabled) { return null; }
            if (! (condition is SimpleCondition)) { return ProcessPredicate((Predicate)condition); }

            return ProcessSimpleCondition((SimpleCondition)condition);
        }

        /// <summary>
        /// Folds the enabled children left to right: with Linking All, children c1, c2 and c3 give
        /// (c1 AndAlso c2) AndAlso c3, and other link types use OrElse. None and NotAll then negate
        /// the whole fold, so NotAll over c1, c2 is Not(c1 AndAlso c2) and None is Not(c1 OrElse
        /// c2).
        /// </summary>
        private Expression ProcessPredicate(Predicate predicate)
        {
            Expression expression = null;
            var i = 0;

            while (i < predicate.Conditions.Count)
            {
                var condition = predicate.Conditions[i];
                // Disabled children are skipped and leave the fold untouched.
                if(!condition.Enabled) { i++;  continue; }

                // The first enabled child seeds the fold and is not linked to anything.
                if (expression == null)
                {
                    expression = ProcessCondition(condition);
                    i++;
                    continue;
                }
                else
                {
                    var exp2 = ProcessCondition(condition);
                    expression = LinkTypeToLinqExpression(predicate.Linking, expression, exp2);
                }
                i++;
            }

            // If no child is enabled the fold stays null: it is returned as null for other link
            // types, and Expression.Not throws ArgumentNullException on it for None and NotAll.
            if (predicate.Linking == Condition.LinkType.None || predicate.Linking == Condition.LinkType.NotAll)
            {
                expression = Expression.Not(expression);
            }

            return expression;
        }

        /// <summary>
        /// Builds one comparison: the attribute read from conditionParameter on the left, and the
        /// condition's remaining expressions as operands on the right.
        /// </summary>
        private Expression ProcessSimpleCondition(SimpleCondition condition)
        {
            // extract based expression from firs expression (first expression is always based)
            var baseAttr = condition.BaseAttr;
            var leftType = baseAttr.ObjInfo.ObjType;

            var left = GetExpForAttr(baseAttr, conditionParameter);
            // rights is a lazy sequence, so each Any, First, Count or ElementAt in
            // OperatorToLinqExpression converts the values again.
            var rights = condition.Expressions.Skip(1).Select(e => EqExpressionToLinqExpression(leftType, e));
            
            return OperatorToLinqExpression(condition.Operator, left, rights);
        }

        /// <summary>
        /// Reads an attribute from param in one of two ways. A property linked in propertyChain was
        /// copied into a merged type, so it is read under its last merged name. Otherwise the
        /// access walks navigation properties from the graph root down to the attribute's type,
        /// then the parts of the attribute ID after the first, so ID "Order.Amount" with no path
        /// gives param.Amount.
        /// </summary>
        private Expression GetExpForAttr(EntityAttr attr, Expression param)
        {
            // After the joins of BuildIEnumerable the parameter is a merged type: the attribute's
            // property is read under its name there ("Order_Amount").
            var pi = attr.ObjInfo.PropInfo;
            // CreateKey(pi) uses the declaring type's short name, the same form MergeTypes
            // recorded.
            if (pi != null && propertyChain.ContainsKey(CreateKey(pi))) { return Expression.Property(param, GetLastPropertyName(pi)); }
            var type = attr.ObjInfo.BaseType;
            // Types from just below the root down to the attribute's type; the list is empty when
            // the graph has no root.
            var pathToRoot = GetPathToRoot(type).ToList();
            var exp = param;
            var fromType = query.Model.EntityGraph.Root;
            foreach (var toType in pathToRoot)
            {
                // For root A and path B, C this adds param.<A to B name>.<B to C name>, with the
                // names taken from the model's NavPropNames table.
                var propName = query.Model.NavPropNames[fromType][toType];
                fromType = toType;
                exp = Expression.Property(exp, propName);
            }

            var parts = attr.ID.Split('.');
            // The first ID part is skipped. The remaining parts are property names, each added as
            // one Expression.Property.
            foreach (var part in parts.Skip(1))
            {
                exp = Expression.Property(exp, part);
            }
            return exp;
        }

         /// <summary>
         /// Projects each row of ResultType into the emitted type for the columns, binding every
         /// column that has an attribute to the property of the same name.
         /// </summary>
         private IQueryable AddSelectStatement(IQueryable source)
        {
            var queryHash = GetQueryHash(this.query);
            // The query hash goes into the type name, so a query with the same column count but a
            // different hash gets its own type.
            selectType = CreateTypeFromColumns(query.Columns, queryHash);
            var parameter = Expression.Parameter(ResultType, "d");

            var selectMembers = new List<MemberBinding>();
            foreach (var column in query.Columns)
            {
                // The same name CreateTypeFromColumns gave the property: "Order.Amount" becomes
                // "Order_Amount".
                var propName = GetPropertyName(column, false);
                var prop = selectType.GetProperty(propName);
                // Columns without an attribute got no property, so they are skipped here too.
                if (prop != null && column.BaseAttr != null)
                {
                    var memberAssignment = Expression.Bind(prop, GetExpForAttr(column.BaseAttr, parameter));
                    selectMembers.Add(memberAssignment);
                }
            }
            
            var selectLambda = Expression.Lambda(Expression.MemberInit(Expression.New(selectType.GetConstructor(Type.EmptyTypes)), selectMembers), parameter);
            // Queryable.Select with source and result type arguments; the lambda's parameter type
            // must equal ResultType.
            return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Select", new Type[] {ResultType, selectType }, source.Expression, selectLambda));
            
        }


        /// <summary>
        /// Groups the rows by the non-aggregate columns and builds one result object per group.
        /// Plain columns are copied from the key; aggregate columns are computed over the group's
        /// rows.
        /// </summary>
        private IQueryable AddGroupByStatement(IQueryable collection)
        {                       
            var queryHash = GetQueryHash(this.query);
            groupingType = CreateTypeFromColumns(query.Columns, queryHash);
            // Must run before keyType is read below, because it creates the key type and stores it
            // in keyType.
            var keySelector = CreateGroupingKeySelector();

            var keyParameter = Expression.Parameter(keyType, "key");
            // The result selector receives the key and the group's rows as IEnumerable<whereType>,
            // matching the GroupBy overload that takes key and result selectors.
            var groupingType1 = typeof(IEnumerable<>).MakeGenericType(whereType);
            var sourceParameter = Expression.Parameter(groupingType1, "source");

            var groupMembers = new List<MemberBinding>();
            foreach (var column in query.Columns)
            {
                if (column.BaseAttr == null) { continue; }
                var propName = GetPropertyName(column, false);
                var prop = groupingType.GetProperty(propName);
                Expression selector = null;
                // An aggregate property is named with its function prefix, so SUM over
                // Order.Amount becomes SUM_Order_Amount.
                if (column.IsAggregate)
                {
                    var aggrFuncExpr = column.Expr as AggrFuncExpr;
                    var aggrFunc = aggrFuncExpr.Function.ID;
                    var linqFunc = GetLinqMethodForAggrFunction(aggrFunc);
                    // Every ID other than SUM, AVG, MAX and MIN maps to Count, which counts the
                    // group's rows and ignores the attribute.
                    if (linqFunc == "Count")            // special case for Count() without parameters
                    {
                        selector = Expression.Call(typeof(Enumerable), linqFunc, new Type[] { whereType }, sourceParameter);
                    } else
                    {
                        var lambdaParameter = Expression.Parameter(whereType, "p");
                        var lambdaProp = GetExpForAttr(column.BaseAttr, lambdaParameter);

                        var lambda = Expression.Lambda(lambdaProp, lambdaParameter);
                        // Sum over an int attribute yields int while the property is int?, and
                        // Expression.Bind needs an assignable type; that is why the bind below
                        // converts aggregate results.
                        selector = CallAggregate(linqFunc, sourceParameter, lambda);
                    }
                } else
                {
                    // A plain column has the same name on the key type, because both types were
                    // emitted from the same columns.
                    selector = Expression.Property(keyParameter, GetPropertyName(column, false));
                }
                // An aggregate's result is converted to the property's Nullable type.
                var memberAssignment = Expression.Bind(prop, column.IsAggregate ? Expression.Convert(selector, prop.PropertyType) : selector);
                groupMembers.Add(memberAssignment);
            }
            var groupByLambda = Expression.Lambda(Expression.MemberInit(Expression.New(groupingType.GetConstructor(Type.EmptyTypes)), groupMembers), keyParameter, sourceParameter);
            // The type arguments source, key and result pick Queryable.GroupBy with a key selector
            // and a result selector that takes the key and the group.
            return collection.Provider.CreateQuery(Expression.Call(typeof(Queryable), "GroupBy", new Type[] { whereType, keyType, groupingType }, collection.Expression, keySelector, groupByLambda));
        }


        /// <summary>
        /// Collects the types from baseType up to, but not including, the root by following Parent.
        /// The stack reverses the order: for Parent[C] = B and Parent[B] = A = root it yields B,
        /// then C.
        /// </summary>
        private IEnumerable<Type> GetPathToRoot(Type baseType)
        {
            var graph = query.Model.EntityGraph;
            if (graph.Root == null) return Enumerable.Empty<Type>();
            var types = new Stack<Type>();
            // The loop ends only if baseType reaches the root through Parent.
            while (baseType != graph.Root)
            {
                types.Push(baseType);
                baseType = graph.Parent[baseType];
            }
            return types;
        }

        /// <summary>
        /// Property name for a column on the emitted types: the attribute ID with dots turned into
        /// underscores, or the caption when there is no attribute. Unless original is true, an
        /// aggregate gets its function ID as a prefix, as in "AVG_Order_Quantity".
        /// </summary>
        private string GetPropertyName(Column column, bool original = false)
        {
            var result = column.BaseAttr != null ? column.BaseAttr.ID.Replace('.', '_') : column.Caption;
            if(column.IsAggregate && !original)
            {
                result = $"{(column.Expr as AggrFuncExpr).Function.ID}_{result}";
            }
            return result;
        }

        /// <summary>
        /// Emits a type with one property per column that has an attribute, cached under
        /// "FromColumns" plus the column count and the hash; 3 columns with hash 123 give
        /// FromColumns3123.
        /// </summary>
        private Type CreateTypeFromColumns(IEnumerable<Column> columns, int queryHash = 0, Type parent = null)
        {
            var typeName = $"FromColumns{columns.Count()}{queryHash}";   // if we have the same count of columns then we should add something to generate a unique name
            lock (moduleLock)
            {
                var type = GetDynamicType(typeName);
                if (type != null) { return type; }
                var typeBuilder = CreateTypeBuilder(typeName, parent);
                foreach (var column in columns)
                {
                    if (column.BaseAttr != null)
                    {
                        var prop = column.BaseAttr.ObjInfo.PropInfo;
                        // The same conversion GetPropertyName applies, so lookups by column find
                        // this property.
                        var propName = column.BaseAttr.ID.Replace('.', '_');
                        if (column.IsAggregate)
                        {
                            var aggrExpr = column.Expr as AggrFuncExpr;
                            var aggrFuncName = aggrExpr.Function.ID;
                            // COUNT aggregates are typed int, AVG of an int or long double (as Average
                            // gives it). Other aggregates take the attribute's data type. All are
                            // wrapped in Nullable<> so an aggregate can hold null.
                            var ptype = aggrFuncName.StartsWith("COUNT") ? typeof(int) : Utils.GetSystemTypeByDataType(column.BaseAttr.DataType);
                            if (aggrFuncName == "AVG" && (ptype == typeof(int) || ptype == typeof(long))) { ptype = typeof(double); }
                            var ntype = typeof(Nullable<>).MakeGenericType(ptype);
                            // The function prefix keeps two aggregates over one attribute apart,
                            // as SUM_Order_Amount and MAX_Order_Amount.
                            propName = $"{aggrFuncName}_{propName}";
                            CreateAutoImplementedProperty(typeBuilder, propName, ntype);
                        }
                        else
                        {
                            // A plain column keeps the entity property's own CLR type, nullable or
                            // not.
                            CreateAutoImplementedProperty(typeBuilder, propName, prop.PropertyType);
                        }
                    }               
                }
                return typeBuilder.CreateType();
            }
        }

        /// <summary>
        /// Gathers the attributes of all columns, of columns used only for sorting, and of every
        /// enabled condition at any depth.
        /// </summary>
        private void AddUsedAttributes()
        {
            usedAttributes.Clear();
            foreach (var column in query.Columns.Concat(query.JustSortedColumns))
            {   
                if (column.BaseAttr != null)
                {
                    usedAttributes.Add(column.BaseAttr);
                }
            }
            AddPredicateAttributes(query.Root);
        }

        /// <summary>
        /// Recurses into enabled sub-predicates; a disabled predicate hides all of its children.
        /// </summary>
        private void AddPredicateAttributes(Predicate predicate)
        {
           foreach(var condition in predicate.Conditions.Where(c=>c.Enabled))
            {
                if (condition is Predicate) { AddPredicateAttributes((Predicate)condition); }
                else
                {
                    usedAttributes.Add(((condition as SimpleCondition).BaseAttr));
                }                   
            }
        }

       /// <summary>
       /// True when the query has at least one column or at least one enabled top-level condition.
       /// </summary>
       public bool CanBuild
        {
            get
            {
                return
                    query.Columns.Any() || query.Root.Conditions.Any(c => c.Enabled);
            }
        }

        /// <summary>
        /// Any aggregate column makes the build group its rows.
        /// </summary>
        private bool NeedGroupBy => query.Columns.Any(c => c.IsAggregate);

        /// <summary>
        /// Page size and offset for Build; 0 leaves the call out.
        /// </summary>
        public int Take { get; set; } = 0;
        public int Skip { get; set; } = 0;

        private IQueryable AddTakeStatement(IQueryable source)
        {
            // Typed on ResultType, so it must run after the projection has set it.
            return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Take", new Type[] { ResultType }, source.Expression, Expression.Constant(Take)));
        }

        private IQueryable AddSkipStatement(IQueryable source)
        {
            return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Skip", new Type[] { ResultType }, source.Expression, Expression.Constant(Skip)));
        }

        private IQueryable AddDistinctStatement(IQueryable source)
        {
            // Typed on ResultType, which is the emitted projection type whenever the query has
            // columns.
            return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Distinct", new Type[] { ResultType }, source.Expression));
        }

        /// <summary>
        /// Maps an aggregate ID to the Enumerable method name: "SUM" gives Sum and "AVG" gives
        /// Average; any other ID, unknown ones included, gives Count.
        /// </summary>
        private static string GetLinqMethodForAggrFunction(string functionId)
        {
            switch (functionId)
            {
                case "SUM"  : return "Sum";
                case "AVG"  : return "Average";
                case "MAX"  : return "Max";
                case "MIN"  : return "Min";
                default     : return "Count";
            }
        }

        /// <summary>
        /// The base of the grouping key types: keys with equal properties are equal, so LINQ to
        /// objects makes one group of them (EF groups by the key's columns anyway).
        /// </summary>
        public class GroupingKey
        {
            public override bool Equals(object obj)
            {
                // Equal when both objects have the same runtime type and every public property
                // holds equal values. The two-argument Equals inside is object.Equals, which
                // treats two nulls as equal.
                return obj != null && obj.GetType() == GetType() && GetType().GetProperties().All(p => Equals(p.GetValue(this, null), p.GetValue(obj, null)));
            }

            public override int GetHashCode()
            {
                // Folds the property hashes with factor 31, counting a null as 0: values 2 and
                // null give (0 * 31 + 2) * 31 + 0 = 62, since an int hashes to itself. The fold
                // wraps on overflow in the default unchecked context.
                return GetType().GetProperties().Aggregate(0, (hash, p) => hash * 31 + (p.GetValue(this, null)?.GetHashCode() ?? 0));
            }
        }

        /// <summary>
        /// Calls the Enumerable aggregate linqFunc on a group; Min and Max take the source and the
        /// result type (so a date works too).
        /// </summary>
        private Expression CallAggregate(string linqFunc, Expression source, LambdaExpression lambda)
        {
            // Sum and Average are typed on the source only, and the selector's return type chooses
            // among their numeric overloads. Min and Max get the selector's type as a second
            // argument, which picks their generic overload.
            var typeArgs = linqFunc == "Min" || linqFunc == "Max" ? new Type[] { whereType, lambda.Body.Type } : new Type[] { whereType };
            return Expression.Call(typeof(Enumerable), linqFunc, typeArgs, source, lambda);
        }

        /// <summary>
        /// Builds source =&gt; new Key { ... } for the non-aggregate columns, on a key type derived
        /// from GroupingKey.
        /// </summary>
        private Expression CreateGroupingKeySelector()
        {
            // Uses the same hash as the grouping type, but the key type has fewer columns whenever
            // a column is an aggregate, so the two get different names.
            keyType = CreateTypeFromColumns(query.Columns.Where(c => !c.IsAggregate), GetQueryHash(this.query), typeof(GroupingKey));

            var keyTypeParameter = Expression.Parameter(whereType, "source");
            var keyTypeMembers = new List<MemberBinding>();
            
            var notAggrColumns = query.Columns.Where(c => !c.IsAggregate).ToList();
           
            // Properties are paired with columns by position: the i-th property is taken to belong
            // to the i-th non-aggregate column, which relies on GetProperties listing them in the
            // order they were defined.
            var descedProps = keyType.GetProperties().Mapped().ToList();
            for (var i = 0; i< notAggrColumns.Count; i++)
            {
                if (notAggrColumns[i].BaseAttr != null)
                {                   
                    var expression = GetExpForAttr(notAggrColumns[i].BaseAttr, keyTypeParameter);
                    var keyTypeMemberAssignment = Expression.Bind(descedProps[i], expression);
                    keyTypeMembers.Add(keyTypeMemberAssignment);
                }
            }
            var keyTypeLambda = Expression.Lambda(Expression.MemberInit(Expression.New(keyType.GetConstructor(Type.EmptyTypes)), keyTypeMembers), keyTypeParameter);
            return keyTypeLambda;
        }

        /// <summary>
        /// Sorts by a property of ResultType, so after a projection the column must be among the
        /// projected ones or Expression.Property throws. Names follow GetPropertyName: a descending
        /// SUM over Order.Amount as the first column gives OrderByDescending(d =&gt;
        /// d.SUM_Order_Amount).
        /// </summary>
        private IQueryable AddOrderByStatement(IQueryable collection, Column column, bool thenBy)
        {
            var sorting = column.Sorting;
            var direction = (thenBy ? "ThenBy" : "OrderBy") + (sorting == SortDirection.Ascending ? "" : "Descending");
            var parameter = Expression.Parameter(ResultType, "d");
            var propName = column.BaseAttr != null ? column.BaseAttr.ID.Replace('.','_') : column.Caption;
            if (column.IsAggregate)
            {
                var aggrFuncExpr = column.Expr as AggrFuncExpr;
                var aggrFunc = aggrFuncExpr.Function.ID;
                propName = $"{aggrFunc}_{propName}";                
            }
            var property = Expression.Property(parameter, propName);
            var lambda = Expression.Lambda(property, parameter);
            // The type arguments are the element type and the key's type, as OrderBy<TSource,
            // TKey> needs.
            return collection.Provider.CreateQuery(Expression.Call(typeof(Queryable), direction, new Type[] { ResultType, property.Type }, collection.Expression, lambda));
        }

        /// <summary>
        /// Finds the first context property whose generic type argument has the same full name as
        /// type, and returns its value as an IQueryable.
        /// </summary>
        private IQueryable GetQueryableForType(Type type)
        {
            if (this.context == null) { throw new ArgumentNullException("Context is null"); }
            if (type == null) { throw new ArgumentNullException("Type is null"); }
            var cType = this.context.GetType();
            var props = cType.GetProperties();
            if (props == null || props.Length == 0) { throw new LinqQueryBuilderError($"No properties in context type: {cType.Name}"); }
            var prop = props.FirstOrDefault(p =>
            {
                var pType = p.PropertyType;
                if (pType.IsGenericType)
                {
                    var gTypeArgs = pType.GetGenericArguments();
                    if (gTypeArgs != null && gTypeArgs.Length > 0 && gTypeArgs[0].FullName == type.FullName)
                    {
                        return true;
                    }
                }
                return false;
            });
            if (prop == null) { throw new LinqQueryBuilderError($"No context property for type '{type.Name}'"); }
            // The as cast gives null when the property's value is not an IQueryable.
            return prop.GetValue(this.context, null) as IQueryable;
        }

        /// <summary>
        /// Joins the collections of the tree below vertex with Queryable.Join. Each child subtree
        /// is joined first and then merged with the current vertex. The vertex's Type becomes the
        /// merged type, so the next child joins onto everything joined so far.
        /// </summary>
        private IQueryable JoinAllChildren(ModelType vertex)
        {
            whereType = vertex.Type;
            var collection = GetQueryableForType(vertex.Type);
            if (tree.ContainsKey(vertex))
            {
                foreach (var child in tree[vertex])
                {
                    var childCollection = JoinAllChildren(child);

                    var edgeInfo = query.Model.GetEdgeInfo(vertex, child);
                    // Earlier merges may have renamed the key properties, so their names are
                    // looked up in the current vertex and child types.
                    var keyOuterName = GetPropertyForType(edgeInfo.OuterType.Type.Name, edgeInfo.OuterProperty, vertex.Type.Name);
                    var keyInnerName = GetPropertyForType(edgeInfo.InnerType.Type.Name, edgeInfo.InnerProperty, child.Type.Name);

                    // From here on, whereType is the merged type the join result is built into.
                    whereType = MergeTypes(vertex.Type, child.Type, GetQueryHash(this.query));
                    // The edge decides which side is outer, and the key selectors and sources
                    // follow that choice.
                    var isVertexOuter = vertex.Equals(edgeInfo.OuterType);

                    var outType   = isVertexOuter ? vertex.Type : child.Type;
                    var innerType = isVertexOuter ? child.Type : vertex.Type;

                    var outerParameter = Expression.Parameter(outType, GetParamName(outType));
                    var innerParameter = Expression.Parameter(innerType, GetParamName(innerType));

                    Expression outerKeyExpr = outerParameter;
                    Type keyExprType = outType;
                    // With no outer key property, the outer entity itself is the key.
                    if (!string.IsNullOrEmpty(keyOuterName))
                    {
                        var outerKeyProp = Expression.Property(outerParameter, keyOuterName);
                        outerKeyExpr = outerKeyProp;
                        keyExprType = outerKeyProp.Type;
                    }
                    Expression innerKeyExpr = Expression.Property(innerParameter, keyInnerName);

                    // Join needs one key type for both sides: if only one key is nullable, both
                    // are converted to Nullable of the outer key type, so int and int? both become
                    // int?.
                    if (IsNullable(outerKeyExpr.Type) != IsNullable(innerKeyExpr.Type))
                    {
                        keyExprType = typeof(Nullable<>).MakeGenericType(keyExprType);
                        outerKeyExpr = Expression.Convert(outerKeyExpr, keyExprType);
                        innerKeyExpr = Expression.Convert(innerKeyExpr, keyExprType);
                    }
                    var outerKeyLambda = Expression.Lambda(outerKeyExpr, outerParameter);
                    var innerKeyLambda = Expression.Lambda(innerKeyExpr, innerParameter);

                    var joinBindings = new List<MemberBinding>();
                    // Copies every mapped property of both sides into the merged property named by
                    // CreatePropertyName; properties with no merged counterpart are skipped.
                    foreach (var sourceProp in outType.GetProperties().Mapped().Concat(innerType.GetProperties().Mapped()))
                    {
                        var mergedProp = whereType.GetProperty(CreatePropertyName(sourceProp));
                        if (mergedProp != null)
                        {
                            // Each property is read from the parameter of the type that declares
                            // it.
                            var owner = sourceProp.DeclaringType == outType ? outerParameter : innerParameter;
                            joinBindings.Add(Expression.Bind(mergedProp, Expression.Property(owner, sourceProp.Name)));
                        }
                    }
                    var joinResultLambda = Expression.Lambda(Expression.MemberInit(Expression.New(whereType.GetConstructor(Type.EmptyTypes)), joinBindings),
                                                             outerParameter, innerParameter);

                    // Type arguments for Join<TOuter, TInner, TKey, TResult>.
                    var joinTypes = new Type[] { outType, innerType, keyExprType, whereType };
                    var outerSource = isVertexOuter ? collection.Expression : childCollection.Expression;
                    var innerSource = isVertexOuter ? childCollection.Expression : collection.Expression;
                    collection = collection.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Join", joinTypes,
                        outerSource, innerSource, outerKeyLambda, innerKeyLambda, joinResultLambda));

                    // Later children join onto the merged type, so Order becomes Order_Customer123
                    // here.
                    vertex.Type = whereType;
                }
            }

            // The Where built after the joins reads from a parameter of the final merged type.
            ResultType = whereType;
            conditionParameter = Expression.Parameter(whereType, "d");
            return collection;
        }
 
        private static bool IsNullable(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// The lower-cased type name only labels the parameter.
        /// </summary>
        private static string GetParamName(Type type)
        {
            return type.Name.ToLower();
        }

        /// <summary>
        /// Folds the column hashes with XOR, shifting left by one after each aggregate, then XORs
        /// in the sort-only columns and the condition attributes, and returns the absolute value.
        /// Columns hashing 5 and 3, the second an aggregate, give (5 ^ 3) &lt;&lt; 1 = 12. The
        /// result goes only into emitted type names.
        /// </summary>
        private static int GetQueryHash(Query q)
        {
            var hash = 0;
            foreach(var column in q.Columns)
            {
                hash = hash ^ column.GetHashCode();
                if(column.IsAggregate)
                {
                    hash = hash << 1;
                }
            }
            foreach (var column in q.JustSortedColumns)
            {
                hash = hash ^ column.GetHashCode();
            }
            hash = hash ^ GetPredicatehash(q.Root);
            return Math.Abs(hash);
        }

        /// <summary>
        /// XORs the hash of every condition's attribute ID, enabled or not, recursing into
        /// sub-predicates. An ID that occurs twice cancels out, since x ^ x = 0.
        /// </summary>
        private static int GetPredicatehash(Predicate p)
        {
            var hash = 0;
            foreach  (var cond in p.Conditions)
            {
                if(cond is SimpleCondition)
                {
                    hash = hash ^ (cond as SimpleCondition).BaseAttr.ID.GetHashCode();
                } else
                {
                    hash = hash ^ GetPredicatehash((Predicate)cond);
                }
            }
            return hash;
        }

        /// <summary>
        /// Wraps the typed filter lambda returned by Build&lt;T&gt;.
        /// </summary>
        public class BuilderResult<T>
        {
            public BuilderResult(Expression<Func<T, bool>> whereExpression)
            {
                WhereExpression = whereExpression;
            }

            public Expression<Func<T, bool>> WhereExpression { get; private set; }
        }

        /// <summary>
        /// Builds only the filter, as an Expression&lt;Func&lt;T, bool&gt;&gt; whose parameter is
        /// named after T in lower case, or returns null when no top-level condition is enabled. No
        /// joins, projection or sorting are involved.
        /// </summary>
        public BuilderResult<T> Build<T>()
        {
            if (query.Root.Conditions.Any(c => c.Enabled))
            {
                // Set before ProcessPredicate, because every attribute access reads from
                // conditionParameter.
                conditionParameter = Expression.Parameter(typeof(T), typeof(T).Name.ToLower());

                Expression predicate = ProcessPredicate(query.Root);

                var where = Expression.Lambda<Func<T, bool>>(predicate, conditionParameter);

                return new BuilderResult<T>(where);
            }
            return null;
        }

        /// <summary>
        /// All and NotAll join with AndAlso, and every other link type with OrElse; both
        /// short-circuit. ProcessPredicate adds the negation for NotAll and None.
        /// </summary>
        private Expression LinkTypeToLinqExpression(Condition.LinkType linkType, Expression left, Expression right)
        {
            switch (linkType)
            {
                case Condition.LinkType.All:
                case Condition.LinkType.NotAll:
                    {
                        return Expression.AndAlso(left, right);
                    }                    
                default:
                    {
                        return Expression.OrElse(left, right);
                    }                    
            }
        }


        /// <summary>
        /// Turns one condition value into a constant typed for the left side. A missing value
        /// becomes an empty string for string attributes and an untyped null constant otherwise.
        /// </summary>
        private Expression EqExpressionToLinqExpression(Type leftType, EqExpression eqExr)
        {            
            if (eqExr == null) {
                if (leftType == typeof(string)) { return Expression.Constant(string.Empty); }
                return Expression.Constant(null);
            }
            // Enum attributes bypass the data-type mapping.
            if (leftType.IsEnum)
            {
                if (eqExr.Kind == DataKind.List)
                {
                    // For enums, a list value becomes a list of ints (InList converts the enum to
                    // int). A scalar value is parsed as int and converted to the enum, so
                    // non-numeric text throws FormatException.
                    return EqListValueToLinqExpression(eqExr.Value.Split(','), typeof(int), leftType);
                }
                else
                {
                    return Expression.Convert(Expression.Constant(int.Parse(eqExr.Value)), leftType);
                }
            }

            // A nullable attribute is mapped through its underlying type, so int? takes the int
            // parsing path while the result is still converted to int?.
            var baseType = Utils.IsNullable(leftType) ? leftType.GetGenericArguments().First() : leftType;
            var valType = Utils.GetSystemTypeByDataType(eqExr.DataType, baseType);

            if (eqExr.Kind == DataKind.List)
            {
                // The list text is split on commas with no trimming.
                var vals = eqExr.Value.Split(',');
                return EqListValueToLinqExpression(vals, valType, leftType);
            }
            else
            {
                return EqScalarValueToLinqExpression(eqExr.Value, valType, leftType);
            }
        }

        /// <summary>
        /// Parses val according to valType and converts the result to resType. A failed parse gives
        /// a fallback: "abc" as int gives 0, a bad Guid gives Guid.Empty, and an unparsed date
        /// gives the current time. Parsing follows the current culture.
        /// </summary>
        private Expression EqScalarValueToLinqExpression(string val, Type valType, Type resType)
        {
            object eval = null;
            if (valType == typeof(int))
            {
                int ival; int.TryParse(val, out ival); eval = ival;               
            } else if (valType == typeof(long) || valType == typeof(short) || valType == typeof(byte) || valType == typeof(ushort) || valType == typeof(ulong))
            {
                // long, short, byte, ushort and ulong values are parsed into a long and then converted
                // to the result type.
                long lval; long.TryParse(val, out lval); eval = lval;
            }
            else if (valType == typeof(Decimal) || valType == typeof(Double) || valType == typeof(float))
            {
                // Double and float values are parsed as decimal.
                decimal dval; decimal.TryParse(val, out dval); eval = dval;
            }
            else if (valType == typeof(bool))
            {
                bool bval; bool.TryParse(val, out bval); eval = bval;
            }
            else if (valType == typeof(Guid))
            {
                Guid gval;
                try { gval = new Guid(val); }
                catch { gval = Guid.Empty; }
                eval = gval;               
            } else if(valType == typeof(DateTime))
            {
                var dval = DateTime.Now;
                // Values starting with $ name a special date, resolved by
                // Utils.GetSpecialDateValue.
                if (val.StartsWith("$"))
                {
                    dval = Utils.GetSpecialDateValue(val);
                }
                else
                {
                    DateTime res;
                    if (DateTime.TryParse(val, out res)) { dval = res; }
                }
                eval = dval;                
            }
            else
            {
                eval = val;
            }
            // For a collection resType, as Utils.IsEnumerable reports it, the value stays
            // unconverted.
            if (Utils.IsEnumerable(resType)) { return Expression.Constant(eval); }
            // Expression.Convert throws InvalidOperationException when no conversion exists from
            // the parsed type to resType, and the catch turns that into a null constant. A decimal
            // parsed for a double attribute converts through decimal's explicit operator.
            try
            {
                return Expression.Convert(Expression.Constant(eval), resType);
            }
            catch
            {
                return Expression.Constant(null);
            }           
        }

        /// <summary>
        /// Builds a List&lt;T&gt; constant from the split values, and items that fail to parse
        /// become the default: "1,x,3" as int gives 1, 0, 3. The number and bool parsers accept
        /// surrounding spaces, but string lists keep them, so "a, b" gives "a" and " b".
        /// </summary>
        private Expression EqListValueToLinqExpression(string[] vals, Type valType, Type resType)
        {            
            if (valType == typeof(int))
            {
                int ival;
                var ivals = vals.Select(v => { int.TryParse(v, out ival); return ival; });
                return Expression.Constant(ivals.ToList());
            }
            else if (valType == typeof(long) || valType == typeof(short) || valType == typeof(byte) || valType == typeof(ushort) || valType == typeof(ulong))
            {
                long ival;
                return Expression.Constant(vals.Select(v => { long.TryParse(v, out ival); return ival; }).ToList());
            }
            else if (valType == typeof(Decimal) || valType == typeof(Double) || valType == typeof(float))
            {
                decimal dval;
                return Expression.Constant(vals.Select(v => { decimal.TryParse(v, out dval); return dval; }).ToList());
            }
            else if (valType == typeof(bool))
            {
                bool bval;
                return Expression.Constant(vals.Select(v => { bool.TryParse(v, out bval); return bval; }).ToList());
            }
            // Every other type stays a List<string>.
            return Expression.Constant(vals.ToList());
        }

        private Expression OperatorToLinqExpression(Operator op, Expression left, Expression right)
        {
            return OperatorToLinqExpression(op, left, new Expression[] { right });
        }

        /// <summary>
        /// Dispatches on the operator ID; right is the first operand, or null if there is none.
        /// Unlisted IDs, and list operators whose operand is not generic, fall through to Equal.
        /// </summary>
        private Expression OperatorToLinqExpression(Operator op, Expression left, IEnumerable<Expression> expressions)
        {
            var right = expressions.Any() ? expressions.First() : null;
            switch (op.ID)
            {
                case "Contains":
                    {
                        // Invokes String.Contains(string) on left, so the attribute must be a
                        // string.
                        var contains = typeof(string).GetMethod("Contains", new Type[] { typeof(string) });
                        return Expression.Call(left, contains, right);
                    }
                case "NotContains":
                    {
                        var contains = typeof(string).GetMethod("Contains", new Type[] { typeof(string) });
                        return Expression.Not(Expression.Call(left, contains, right));
                    }
                case "StartsWith":
                    {
                        var startsWith = typeof(string).GetMethod("StartsWith", new Type[] { typeof(string) });
                        return Expression.Call(left, startsWith, right);
                    }
                case "NotStartsWith":
                    {
                        var startsWith = typeof(string).GetMethod("StartsWith", new Type[] { typeof(string) });
                        return Expression.Not(Expression.Call(left, startsWith, right));
                    }
                case "NotEqual":
                    return Expression.NotEqual(left, right);
                case "LessThan":
                    return Expression.LessThan(left, right);
                case "DateBeforeSpecial":
                case "DateBeforePrecise":
                case "TimeBeforeSpecial":
                case "TimeBeforePrecise":
                    return Expression.LessThan(left, right);
                case "LessOrEqual":
                    return Expression.LessThanOrEqual(left, right);
                case "GreaterThan":
                case "DateAfterSpecial":
                case "DateAfterPrecise":
                case "TimeAfterSpecial":
                case "TimeAfterPrecise":
                    return Expression.GreaterThan(left, right);
                // Between is inclusive: values 10 and 20 give left >= 10 AndAlso left <= 20, and
                // with one value only the lower bound applies.
                case "Between":
                    {
                        var right2 = expressions.Count() > 1 ? expressions.ElementAt(1) : null;
                        var ge = Expression.GreaterThanOrEqual(left, right);
                        if (right2 != null)
                        {
                            var le = Expression.LessThanOrEqual(left, right2);
                            return Expression.AndAlso(ge, le);
                        }
                        return ge;
                    }
                case "NotBetween":
                    {
                        var right2 = expressions.Count() > 1 ? expressions.ElementAt(1) : null;
                        // NotBetween is below the first value, or above the second value.
                        var l = Expression.LessThan(left, right);
                        if (right2 != null)
                        {
                            var g = Expression.GreaterThan(left, right2);
                            return Expression.OrElse(l, g);
                        }
                        return l;
                    }
                // A half-open day in local time, fixed when the expression is built: from midnight
                // today up to, but not including, midnight tomorrow.
                case "DateWithinToday":
                    {
                        var start = DateTime.Now;
                        var sD = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0);
                        var eD = sD.AddDays(1);
                        return Period(left, sD, eD);
                    }
                case "DateWithinThisWeek":
                    {
                        // Seven days from the first day of the current week, as Utils computes it.
                        var start = Utils.GetSpecialDateValue("${FirstDayOfWeek}");
                        var end = start.AddDays(7);
                        return Period(left, start, end);
                    }
                case "DateWithinPrevWeek":
                    {
                        var start = Utils.GetSpecialDateValue("${FirstDayOfPrevWeek}");
                        var end = start.AddDays(7);
                        return Period(left, start, end);
                    }
                case "DateWithinThisMonth":
                    {
                        var start = Utils.GetSpecialDateValue("${FirstDayOfMonth}");
                        var end = start.AddMonths(1);
                        return Period(left, start, end);
                    }
                // sD is the first of this month and eD one month earlier, passed as start eD and
                // end sD. The range runs from the first day of the previous month up to, but not
                // including, the first day of the current month.
                case "DateWithinPrevMonth":
                    {
                        var start = DateTime.Now;
                        var sD = new DateTime(start.Year, start.Month, 1);
                        var eD = sD.AddMonths(-1);
                        return Period(left, eD, sD);
                    }
                case "DateWithinThisYear":
                    {
                        var start = Utils.GetSpecialDateValue("${FirstDayOfYear}");
                        var end = start.AddYears(1);
                        return Period(left, start, end);
                    }
                case "DateWithinPrevYear":
                    {
                        var start = Utils.GetSpecialDateValue("${FirstDayOfPrevYear}");
                        var end = start.AddYears(1);
                        return Period(left, start, end);
                    }
                // Needs two operands, since ElementAt(1) throws ArgumentOutOfRangeException when
                // there is only one. Both bounds are inclusive, and Expression.And evaluates both
                // comparisons.
                case "DatePeriodPrecise":
                    {
                        var right2 = expressions.ElementAt(1);
                        if (left.Type == typeof(DateTime))
                        {
                            var ge = Expression.GreaterThanOrEqual(left, right);
                            var le = Expression.LessThanOrEqual(left, right2);
                            return Expression.And(ge, le);
                        }
                        else
                        {
                            // For a nullable attribute both bounds are converted to DateTime?, so
                            // the comparisons are lifted.
                            var ge = Expression.GreaterThanOrEqual(left, Expression.Convert(right, typeof(Nullable<DateTime>)));
                            var le = Expression.LessThanOrEqual(left, Expression.Convert(right2, typeof(Nullable<DateTime>)));
                            return Expression.And(ge, le);
                        }
                    }
                case "GreaterOrEqual":
                    return Expression.GreaterThanOrEqual(left, right);
                case "IsNull":
                    return Expression.Equal(left, Expression.Constant(null));
                case "IsNotNull":
                case "NotNull":
                    return Expression.NotEqual(left, Expression.Constant(null));
                case "IsTrue":
                    return Expression.Equal(left, Expression.Constant(true));
                case "NotTrue":
                    return Expression.Equal(left, Expression.Constant(false));                
                case "InList":
                    {
                        // right is the List<T> constant from EqListValueToLinqExpression. left is
                        // converted to T and passed to List<T>.Contains, so an enum attribute is
                        // tested as (int)left.
                        var rgenargs = right.Type.GetGenericArguments();
                        if (rgenargs.Any())
                        {
                            return Expression.Call(right, right.Type.GetMethod("Contains"), Expression.Convert(left, rgenargs[0]));
                        }                        
                        break;
                    }
                case "NotInList":
                    {
                        var rgenargs = right.Type.GetGenericArguments();
                        if (rgenargs.Any())
                        {
                            return Expression.Not( Expression.Call(right, right.Type.GetMethod("Contains"), Expression.Convert(left, rgenargs[0])));
                        }
                        break;
                    }
                case "ListContains":
                    {
                        // Here left is the collection: the call is Enumerable.Contains<T>(left,
                        // right), with T taken from left's generic argument.
                        var lgenargs = left.Type.GetGenericArguments();
                        if (lgenargs.Any())
                        {
                            return Expression.Call(typeof(Enumerable), "Contains", new Type[] { lgenargs[0] }, left, right);
                        }
                        break;
                    }
            }
            return Expression.Equal(left, right);
        }

        /// <summary>
        /// Half-open range start &lt;= left &lt; end. A plain DateTime uses And. A nullable one
        /// converts both constants to DateTime? and uses AndAlso, and a null left then yields
        /// false.
        /// </summary>
        private Expression Period(Expression left, DateTime start, DateTime end)
        {
            if (left.Type == typeof(DateTime))
            {
                var ge = Expression.GreaterThanOrEqual(left, Expression.Constant(start));
                var le = Expression.LessThan(left, Expression.Constant(end));
                return Expression.And(ge, le);
            } else
            {
                var ge = Expression.GreaterThanOrEqual(left, Expression.Convert(Expression.Constant(start), typeof(Nullable<DateTime>)));
                var le = Expression.LessThan(left, Expression.Convert(Expression.Constant(end), typeof(Nullable<DateTime>)));
                return Expression.AndAlso(ge, le);
            }
            
        }

              
        /// <summary>
        /// Runs the query in memory. It joins the context collections along a tree found by
        /// breadth-first search from the first used entity, then filters, sorts, and groups or
        /// projects with Enumerable calls. Finally it compiles and invokes the expression and
        /// returns the resulting IEnumerable.
        /// </summary>
        public IEnumerable BuildIEnumerable(object context)
        {
            this.context = context;
            Clear();

            AddUsedAttributes();

            // Entities of the used attributes. The first one starts the search and roots the join
            // tree, and First throws InvalidOperationException when no attribute is used.
            var usedEntities = usedAttributes.Select(e => e.Entity).Distinct().ToList();
            var graph = query.Model.EntityGraph;
            var usedTypes = usedEntities.Select(e => e.ObjInfo.ObjType);
            var startType = usedTypes.First();
            // The map gives each reached type the type it was reached from, and the loop treats a
            // null entry as the start type.
            var parent = graph.BreadthFirstSearch(startType);
            // For each used type other than the start, walks its parent chain back to the start
            // and records each parent-to-child edge once. With start Order and a used Product
            // reached through OrderItem, the tree becomes Order to [OrderItem] and OrderItem to
            // [Product].
            foreach (var type in parent.Where(pair => usedTypes.Contains(pair.Key) &&  pair.Value != null))
            {
                var child = type.Key;
                Type parentType;
                do
                {
                    parentType = parent[child];
                    if (parentType == null) { break; }
                    var currModelType = new ModelType(parentType);
                    List<ModelType> currentType;
                    if (!tree.TryGetValue(currModelType, out currentType))
                    {
                        tree[currModelType] = currentType = new List<ModelType>();
                    }
                    var chType = new ModelType(child);
                    // Contains relies on ModelType equality, so a child reached on two paths is
                    // added once.
                    if (!currentType.Contains(chType))
                    {
                        currentType.Add(chType);
                    }
                } while ((child = parent[child]) != null);
            }

            // The lookup of this new start vertex in tree succeeds only if a ModelType built from
            // the same type equals the stored key.
            var collection = L2O_JoinAllChildren(new ModelType(startType));
            // The filter is typed on the final merged type, which the join step left in whereType
            // and conditionParameter.
            if (query.Root.Conditions.Any(c => c.Enabled))
            {
                var test = ProcessPredicate(query.Root);
                var lambda = Expression.Lambda(test, this.conditionParameter);
                collection = Expression.Call(typeof(Enumerable), "Where", new Type[] { this.whereType }, collection, lambda);
            }

            // Here sorting happens before grouping or projection, using the attribute's property
            // name on the where type (its name in the latest merged type, as the group-by path does).
            var thenBy = false;
            foreach (var column in query.SortedColumns)
            {
                if (column.BaseAttr != null)
                {
                    // Columns without an attribute are skipped, so the first column that has one
                    // gets OrderBy and the rest get ThenBy. GetLastPropertyName returns the plain
                    // name when no merge happened.
                    collection = AddOrderByStatement(collection, GetLastPropertyName(column.BaseAttr.ObjInfo.PropInfo), column.Sorting, thenBy);
                    thenBy = true;
                }
            }

            if (NeedGroupBy)
            {
                collection = AddGroupByStatement(collection);
                ResultType = groupingType;
            }
            else if (query.Columns.Any())
            {
                collection = AddSelectStatement(collection);
                ResultType = selectType;
            }


            // A parameterless lambda over the whole call chain. Compiling and invoking it returns
            // the Enumerable sequence, which runs its joins and filter only when it is enumerated.
            var lambda2 = Expression.Lambda(collection);           
            
            return lambda2.Compile().DynamicInvoke() as IEnumerable;
        }


        /// <summary>
        /// Performs the same joining as JoinAllChildren, but builds Enumerable.Join calls over
        /// constant collections instead of Queryable calls.
        /// </summary>
        private Expression L2O_JoinAllChildren(ModelType vertex)
        {
            // Adding all join types we need for our query before actual call of context properties
            whereType = vertex.Type;
            // The context collection is read now and embedded as a constant in the expression.
            Expression collExpr = Expression.Constant(GetEnumerableForType(vertex.Type));
            if (tree.ContainsKey(vertex))
            {                
                foreach (var child in tree[vertex])
                {
                    var collChildExr = L2O_JoinAllChildren(child);

                    var edgeInfo = query.Model.GetEdgeInfo(vertex, child);                   
                    var keyOuterName = GetPropertyForType(edgeInfo.OuterType.Type.Name, edgeInfo.OuterProperty, vertex.Type.Name);
                    var keyInnerName = GetPropertyForType(edgeInfo.InnerType.Type.Name, edgeInfo.InnerProperty, child.Type.Name);

                    whereType = MergeTypes(vertex.Type, child.Type, GetQueryHash(this.query));
                    var isCurrentVertedOuter = vertex.Equals(edgeInfo.OuterType);

                    var outType   = !isCurrentVertedOuter ? child.Type : vertex.Type;
                    var innerType = !isCurrentVertedOuter ? vertex.Type : child.Type;

                    var outerParameter = Expression.Parameter(outType, GetParamName(outType));
                    var innerParameter = Expression.Parameter(innerType, GetParamName(innerType));
                    Expression outputExp;
                    Type outputType;
                    // With no outer key name, the outer entity itself is the key.
                    if (string.IsNullOrEmpty(keyOuterName))
                    {
                        outputExp  = outerParameter;
                        outputType = outType;
                    }
                    else
                    {
                        var outerProp = Expression.Property(outerParameter, keyOuterName);
                        outputExp  = outerProp;
                        outputType = outerProp.Type;
                    }
                    var innerPropertyExpr = Expression.Property(innerParameter, keyInnerName);

                    Expression innerKeyExpr = innerPropertyExpr;
                    // When exactly one side is nullable, both keys become Nullable of the outer
                    // key type, as in JoinAllChildren.
                    if ((IsNullable(outputExp.Type) && !IsNullable(innerPropertyExpr.Type))
                        || (!IsNullable(outputExp.Type) && IsNullable(innerPropertyExpr.Type)))
                    {
                        outputType = typeof(Nullable<>).MakeGenericType(outputType);
                        outputExp = Expression.Convert(outputExp, outputType);
                        innerKeyExpr = Expression.Convert(innerPropertyExpr, outputType);
                    }
                    var outerKeySelector     = Expression.Lambda(outputExp, outerParameter);
                    var innerKeySelector     = Expression.Lambda(innerKeyExpr, innerParameter);

                    var bindings = new List<MemberBinding>();
                    foreach (var prop in outType.GetProperties().Mapped().Concat(innerType.GetProperties().Mapped()))
                    {
                        var propName = CreatePropertyName(prop);
                        var prop1 = whereType.GetProperty(propName);
                        if (prop1 != null)
                        {
                            var access = Expression.Property(prop.DeclaringType == outType ? outerParameter : innerParameter, prop.Name);
                            var binding = Expression.Bind(prop1, access);
                            bindings.Add(binding);
                        }
                    }
                    var resultSelector = Expression.Lambda(Expression.MemberInit(Expression.New(whereType.GetConstructor(Type.EmptyTypes)), bindings),
                                                            outerParameter, innerParameter);

                    // The current chain is the outer source when the vertex is the outer side of
                    // the edge; otherwise the child's chain is.
                    if (isCurrentVertedOuter) {
                        collExpr = Expression.Call(typeof(Enumerable), "Join", new Type[] { outType, innerType, outputType, whereType },
                            collExpr, collChildExr, outerKeySelector, innerKeySelector, resultSelector);
                }
                else {
                        collExpr = Expression.Call(typeof(Enumerable), "Join", new Type[] { outType, innerType, outputType, whereType },
                            collChildExr, collExpr, outerKeySelector, innerKeySelector, resultSelector);
                    }

                    // Later children merge onto this type: Order_Customer123 and Product with hash
                    // 123 give Order_Customer123_Product123.
                    vertex.Type = whereType;
                }
            }
                       
            ResultType = whereType;
            conditionParameter = Expression.Parameter(whereType, "d");
            return collExpr;
        }


        /// <summary>
        /// Binds by property name of ResultType, not column by column as the IQueryable overload
        /// does.
        /// </summary>
        private Expression AddSelectStatement(Expression source)
        {                     
            var queryHash   = GetQueryHash(this.query);
            selectType      = CreateTypeFromColumns(query.Columns, queryHash);
            var parameter   = Expression.Parameter(ResultType, "d");
            
            var selectMembers = new List<MemberBinding>();
            // Copies only those properties of the result type whose names also exist on the select
            // type: a merged type's "Order_Amount" as it is, an entity type's own "Amount" as
            // "Order_Amount".
            foreach (var property in ResultType.GetProperties().Mapped())
            {
                var propName = property.Name; 
                var rprop = selectType.GetProperty(propName) ?? selectType.GetProperty(CreatePropertyName(property));
                if (rprop != null)
                {
                    var expression = Expression.Property(parameter, property.Name);
                    var memberAssignment = Expression.Bind(rprop, expression);
                    selectMembers.Add(memberAssignment);
                }
            }

            var selectLambda = Expression.Lambda(Expression.MemberInit(Expression.New(selectType.GetConstructor(Type.EmptyTypes)), selectMembers), parameter);

            // Enumerable.Select receives the lambda as a delegate when the tree is compiled.
            return Expression.Call(typeof(Enumerable), "Select", new Type[] { ResultType, selectType }, source, selectLambda);
        }

        /// <summary>
        /// Sorts on a property of whereType. ThenBy needs the previous call to be OrderBy or
        /// ThenBy, which the caller's thenBy flag ensures.
        /// </summary>
        private Expression AddOrderByStatement(Expression collection, string propertyName, SortDirection sorting, bool thenBy)
        {
            var direction   = (thenBy ? "ThenBy" : "OrderBy") + (sorting == SortDirection.Ascending ? "" : "Descending");
            var parameter   = Expression.Parameter(this.whereType, "d");
            var prop        = Expression.Property(parameter, propertyName);
            var lambda      = Expression.Lambda(prop, parameter);
            return Expression.Call(typeof(Enumerable), direction, new Type[] { this.whereType, prop.Type }, collection, lambda);
        }

        /// <summary>
        /// Returns the first context property whose first generic argument is exactly type. First
        /// throws InvalidOperationException when there is none, and the as cast gives null for a
        /// non-enumerable value.
        /// </summary>
        private IEnumerable GetEnumerableForType(Type type)
        {
            return context.GetType().GetProperties().First(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericArguments()[0]== type).GetValue(context, null) as IEnumerable;
        }


        /// <summary>
        /// In-memory counterpart of the IQueryable group-by. Aggregates read the attribute
        /// directly, under its last merged name on whereType, instead of going through
        /// GetExpForAttr.
        /// </summary>
        private Expression AddGroupByStatement(Expression collection)
        {
            var queryHash       = GetQueryHash(this.query);
            groupingType = CreateTypeFromColumns(query.Columns, queryHash);
            var keySelector     = CreateGroupingKeySelector();

            var keyParameter    = Expression.Parameter(keyType, "key");
            var groupingType1   = typeof(IEnumerable<>).MakeGenericType(whereType);
            var sourceParameter = Expression.Parameter(groupingType1, "source");

            var groupMembers = new List<MemberBinding>();
            foreach (var column in query.Columns)
            {
                var propName = GetPropertyName(column, false);
                var prop = groupingType.GetProperty(propName);
                Expression selector = null;
                if (column.IsAggregate)
                {
                    var aggrFuncExpr = column.Expr as AggrFuncExpr;
                    var aggrFuncName = aggrFuncExpr.Function.ID;
                    var linqFunc = GetLinqMethodForAggrFunction(aggrFuncName);
                    if (linqFunc == "Count")            // special case for Count() without parameters
                    {
                        selector = Expression.Call(typeof(Enumerable), linqFunc, new Type[] { whereType }, sourceParameter);
                    } else if(column.BaseAttr != null)
                    {
                        var basePropInfo = column.BaseAttr.ObjInfo.PropInfo;
                        // After one merge, "Order#Amount" is read as p.Order_Amount.
                        var propNameInCurrType = GetLastPropertyName(basePropInfo);
                        var lambdaParameter = Expression.Parameter(whereType, "p");
                        var lambdaProp = Expression.Property(lambdaParameter, propNameInCurrType); 
                        var lambda = Expression.Lambda(lambdaProp, lambdaParameter);
                        selector = CallAggregate(linqFunc, sourceParameter, lambda);
                    }
                }
                else
                {
                    selector = Expression.Property(keyParameter, GetPropertyName(column, false));
                }
                // An aggregate's result is converted to the property's Nullable type.
                var memberAssignment = Expression.Bind(prop, column.IsAggregate ? Expression.Convert(selector, prop.PropertyType) : selector);
                groupMembers.Add(memberAssignment);
            }

            var groupByLambda = Expression.Lambda(Expression.MemberInit(Expression.New(groupingType.GetConstructor(Type.EmptyTypes)), groupMembers), keyParameter, sourceParameter);
            // Enumerable.GroupBy with a key selector and a result selector; it uses the default
            // equality of the emitted key type.
            return Expression.Call(typeof(Enumerable), "GroupBy", new Type[] { whereType, keyType, groupingType }, collection, keySelector, groupByLambda);
        }
    }
}
