using System;
using System.Globalization;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SynergyServerScripting.Connectors
{
    public static class XElementExtensions
    {
        /// <summary>
        /// The value of the element that the XPath path selects under element, converted to T, or
        /// default(T) where there is none.
        /// </summary>
        public static T GetValue<T>(this XElement element, string path)
        {
            XElement value_element = element.XPathSelectElement(path);
            if (value_element == null)
            {
                return default(T);
            }
            return (T)Convert.ChangeType(value_element.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
