using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// The default (English) texts of the core: messages and operator captions, by ID.
    /// </summary>
    public static class TextResources
    {
        public static string Get(string id)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// The texts of a model or a query (DataModel.Texts, Query.Texts); falls back to TextResources.
    /// </summary>
    public class TextResourceList
    {
        public string Get(string id)
        {
            throw new NotImplementedException();
        }
    }
}
