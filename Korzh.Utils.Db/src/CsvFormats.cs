/*
 * Holds the options DbExport reads for CSV output: header row, separator, quoting and date and
 * time patterns. A new instance takes its date and time patterns from the current thread's
 * culture.
 */
using System.Threading;

namespace Korzh.Utils.Db
{
    public class CsvFormats
    {
        public bool ShowColumnNames { get; set; }

        public string Separator { get; set; }

        public bool QuoteAlways { get; set; }

        public string DateFormat { get; set; }

        public string TimeFormat { get; set; }

        public bool DetectDateTimeFormat { get; set; }

        /// <summary>
        /// One shared instance, so changing it affects every export that uses it, such as
        /// ExportToCsv(table, stream).
        /// </summary>
        public static readonly CsvFormats Default = new CsvFormats();

        public CsvFormats()
        {
            ShowColumnNames = true;
            QuoteAlways = false;
            Separator = ", ";
            DateFormat = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
            TimeFormat = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortTimePattern;
            DetectDateTimeFormat = true;
        }
    }
}
