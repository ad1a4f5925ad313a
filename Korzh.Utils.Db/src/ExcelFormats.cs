/*
 * Keeps the old options type name usable; it adds nothing to HtmlFormats.
 */
using System;

namespace Korzh.Utils.Db
{
    [Obsolete("Use HtmlFormats instead")]
    public class ExcelFormats : HtmlFormats
    {
        public ExcelFormats() { }
    }
}
