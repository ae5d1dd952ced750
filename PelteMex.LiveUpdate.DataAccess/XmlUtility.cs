/*
 * Returns the text or inner markup of the first node an XPath selects under a given node, or an
 * empty string instead of null when nothing matches. The overloads with a namespace manager are
 * needed when the XPath uses prefixes.
 */
using System;
using System.Xml;

namespace PelteMex.LiveUpdate.DataAccess
{
    public class XmlUtility
    {
        public static string GetInnerText(XmlNode root, string xpath)
        {
            string innerText = String.Empty;
            // SelectSingleNode takes the first match in document order; for an attribute path such
            // as "oldModule/@applicationName", InnerText is the attribute value.
            XmlNode node = root.SelectSingleNode(xpath);
            if (node != null)
            {
                innerText = node.InnerText;
            }
            return innerText;
        }
        public static string GetInnerText(XmlNode root, string xpath, XmlNamespaceManager nsmgr)
        {
            string innerText = String.Empty;
            XmlNode node = root.SelectSingleNode(xpath, nsmgr);
            if (node != null)
            {
                innerText = node.InnerText;
            }
            return innerText;
        }
        public static string GetInnerXml(XmlNode root, string xpath)
        {
            string innerText = String.Empty;
            XmlNode node = root.SelectSingleNode(xpath);
            if (node != null)
            {
                // InnerXml keeps child markup, where InnerText would give only the joined text.
                innerText = node.InnerXml;
            }
            return innerText;
        }
        public static string GetInnerXml(XmlNode root, string xpath, XmlNamespaceManager nsmgr)
        {
            string innerText = String.Empty;
            XmlNode node = root.SelectSingleNode(xpath, nsmgr);
            if (node != null)
            {
                innerText = node.InnerXml;
            }
            return innerText;
        }
    }
}
