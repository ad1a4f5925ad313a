using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// How LinqQueryBuilder merges two joined types into one: only the properties a query can use (the simple ones).
    /// </summary>
    public enum MergeTypesStrategy
    {
        UsedProperties
    }

    /// <summary>Error raised by LinqQueryBuilder when a query cannot be turned into LINQ over the given context.</summary>
    public class LinqQueryBuilderError : Exception
    {
        public LinqQueryBuilderError(string message) : base(message) { }
    }

    /// <summary>
    /// A vertex of a join tree: the type it stands for (Type, replaced by the merged type once its children are joined).
    /// Two ModelTypes are equal when they were made for the same type, so a changed one still finds itself in a dictionary.
    /// </summary>
    public class ModelType
    {
        public ModelType(Type type)
        {
            OriginalType = type;
            Type = type;
        }

        public Type OriginalType { get; private set; }

        public Type Type { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ModelType;
            return other != null && other.OriginalType == OriginalType;
        }

        public override int GetHashCode()
        {
            return OriginalType.GetHashCode();
        }
    }

    /// <summary>
    /// How two entity types join: OuterType is the referenced type, InnerType the one with the navigation property.
    /// OuterProperty is the key of the outer type (empty: the outer object itself is the key), InnerProperty the foreign
    /// key of the inner type (or its navigation property when the foreign key is not known).
    /// </summary>
    public class EdgeInfo
    {
        public ModelType OuterType { get; set; }

        public ModelType InnerType { get; set; }

        public string OuterProperty { get; set; }

        public string InnerProperty { get; set; }
    }

    /// <summary>
    /// The graph of the entity types of a context: a vertex per type, an edge per navigation property (added both ways).
    /// NavPropNames[type][refType] names the navigation property of type that leads to refType; LCA walks only those.
    /// </summary>
    public class EntityGraph
    {
        private readonly List<Type> vertices = new List<Type>();
        private readonly Dictionary<Type, List<Type>> edges = new Dictionary<Type, List<Type>>();

        public EntityGraph()
        {
            Parent = new Dictionary<Type, Type>();
            NavPropNames = new Dictionary<Type, Dictionary<Type, string>>();
        }

        /// <summary>The root of the current spanning tree (set by LCA): the query's source type.</summary>
        public Type Root { get; set; }

        /// <summary>The parent of each type in the spanning tree from Root (set by LCA).</summary>
        public IDictionary<Type, Type> Parent { get; private set; }

        public Dictionary<Type, Dictionary<Type, string>> NavPropNames { get; private set; }

        public void Clear()
        {
            vertices.Clear();
            edges.Clear();
            Parent.Clear();
            NavPropNames.Clear();
            Root = null;
        }

        public void AddVertex(Type type)
        {
            if (!ContainsVertex(type))
            {
                vertices.Add(type);
                edges[type] = new List<Type>();
            }
        }

        public bool ContainsVertex(Type type)
        {
            return edges.ContainsKey(type);
        }

        public void AddEdge(Type from, Type to)
        {
            AddVertex(from);
            AddVertex(to);
            if (!edges[from].Contains(to)) edges[from].Add(to);
        }

        private IEnumerable<Type> GetAdjacent(Type type)
        {
            List<Type> list;
            return edges.TryGetValue(type, out list) ? list : Enumerable.Empty<Type>();
        }

        /// <summary>Breadth-first search over all edges from start: the parent of each reached type (start maps to null).</summary>
        public IDictionary<Type, Type> BreadthFirstSearch(Type start)
        {
            return Search(start, GetAdjacent);
        }

        private IEnumerable<Type> GetNavigable(Type type)
        {
            Dictionary<Type, string> navs;
            return NavPropNames.TryGetValue(type, out navs) ? navs.Keys : Enumerable.Empty<Type>();
        }

        private static Dictionary<Type, Type> Search(Type start, Func<Type, IEnumerable<Type>> next)
        {
            var parent = new Dictionary<Type, Type>();
            parent[start] = null;
            var queue = new Queue<Type>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var type = queue.Dequeue();
                foreach (var child in next(type))
                    if (!parent.ContainsKey(child))
                    {
                        parent[child] = type;
                        queue.Enqueue(child);
                    }
            }
            return parent;
        }

        private static int Depth(Dictionary<Type, Type> parent, Type type)
        {
            int depth = 0;
            for (var t = parent[type]; t != null; t = parent[t]) depth++;
            return depth;
        }

        /// <summary>
        /// The lowest common ancestor of two types: the type from which both are reached through navigation properties
        /// with the fewest steps (a used type wins a tie). It becomes Root, and Parent holds the paths from it.
        /// </summary>
        public Type LCA(Type type1, Type type2, List<Type> usedTypes)
        {
            Type best = null;
            Dictionary<Type, Type> bestParent = null;
            int bestDist = int.MaxValue;
            foreach (var vertex in vertices)
            {
                var parent = Search(vertex, GetNavigable);
                if (!parent.ContainsKey(type1) || !parent.ContainsKey(type2)) continue;
                int dist = Depth(parent, type1) + Depth(parent, type2);
                if (dist < bestDist || dist == bestDist && usedTypes != null && usedTypes.Contains(vertex) && !usedTypes.Contains(best))
                {
                    best = vertex;
                    bestParent = parent;
                    bestDist = dist;
                }
            }
            if (best == null)
                throw new LinqQueryBuilderError(string.Format("No path between types '{0}' and '{1}'", type1.Name, type2.Name));
            Root = best;
            Parent = bestParent;
            return best;
        }
    }

    public static class PropertyInfoExtensions
    {
        /// <summary>The properties that a context maps to storage: readable and writable, not indexers, not [NotMapped].</summary>
        public static IEnumerable<PropertyInfo> Mapped(this IEnumerable<PropertyInfo> props)
        {
            return props.Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                && !Attribute.IsDefined(p, typeof(NotMappedAttribute)));
        }
    }
}
