using System;
using Korzh.EasyQuery;

namespace Korzh.EasyQuery.Db
{

    /// <summary>
    /// An auxiliary class that packs all extra params for generating SQL code into one object.
    /// </summary>
    public class SqlExtras
    {
        private QueryParamList _parameters;

        private bool _isParamMode;

        public QueryParamList Parameters
        {
            get { return _parameters; }
        }

        /// <summary>
        /// Query has "Parametrized" build mode or no 
        /// </summary>
        public bool IsParamMode
        {
            get { return _isParamMode; }
        }

        /// <summary>
        /// Conctructs the instance of <see cref="SqlExtras" /> class.
        /// </summary>
        /// <param name="isParamMode">Query has "Parametrized" build mode or no</param>
        /// <param name="parameters"><see cref="QueryParamList"/> object</param>
        public SqlExtras(Boolean isParamMode, QueryParamList parameters)
        {
            _isParamMode = isParamMode;
            _parameters = parameters;
        }
    }
}
