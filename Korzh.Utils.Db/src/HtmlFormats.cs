/*
 * Holds display settings (whether column names are shown, date and time patterns, table and header
 * colours, font) with their defaults set in the constructor; nothing here renders anything.
 */
using System.Threading;

namespace Korzh.Utils.Db
{
    public class HtmlFormats
    {
        public bool ShowColumnNames { get; set; }

        public string DateFormat { get; set; }

        public string TimeFormat { get; set; }

        public bool DetectDateTimeFormat { get; set; }

        public bool FixHtmlTags { get; set; }

        public string TableBorderColor { get; set; }

        public string TableBgColor { get; set; }

        public int FontSize { get; set; }

        public string FontFamily { get; set; }

        public string HeaderFgColor { get; set; }

        public string HeaderBgColor { get; set; }

        public string HeaderFontWeight { get; set; }

        public HtmlFormats()
        {
            ShowColumnNames = true;
            // The date and time patterns are copied from the culture of the constructing thread,
            // so a later change of that culture does not update them.
            DateFormat = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
            TimeFormat = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortTimePattern;
            DetectDateTimeFormat = true;
            FixHtmlTags = false;
            TableBorderColor = "black";
            TableBgColor = "white";
            FontSize = 10;
            FontFamily = "Arial";
            HeaderFgColor = "black";
            HeaderBgColor = "silver";
            HeaderFontWeight = "bold";
        }
    }
}
