using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// The default (English) texts of the core: messages and operator captions, by ID. An
    /// unknown ID gives the ID itself.
    /// </summary>
    public static class TextResources
    {
        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>() {
            { "opNullOperatorCaption", "unrecognized operator" },
            { "opNullOperatorFormat", "{expr1} [[unrecognized operator]] {expr2}" },
            { "errDbGateConnection", "The database gate is not connected" },
            { "errQueryBuilt", "The query is not built" },
            { "errDbResult", "The query has no result to filter" },
            { "MsgNotInfoToBuild", "There is not enough information to build the query" },
            { "errPathBetweenTables", "There is no path between the tables {0} and {1}" }
        };

        public static string Get(string id)
        {
            string text;
            return texts.TryGetValue(id, out text) ? text : id;
        }
    }

    /// <summary>
    /// The texts of a model or a query (DataModel.Texts, Query.Texts): the core's TextResources.
    /// </summary>
    public class TextResourceList
    {
        public string Get(string id)
        {
            return TextResources.Get(id);
        }
    }
}
