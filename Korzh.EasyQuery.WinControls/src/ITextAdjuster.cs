/*
 * Defines a contract for adjusting a caller's text from an XML element and a new value.
 */
using System.Xml.Linq;


namespace Korzh.EasyQuery.WinControls
{
    public interface ITextAdjuster
    {
        /// <summary>
        /// The ref parameter lets implementations replace the caller's string variable directly.
        /// </summary>
        void Adjust(XElement element, ref string text, string newValue);
    }
}
