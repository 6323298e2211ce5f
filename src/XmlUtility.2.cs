namespace Node.Xml
{
    using System;
	using System.IO;
	using System.Text;
	using System.Globalization;
	using System.Xml;
	using System.Xml.Xsl;
	using System.Xml.XPath;
	using System.Xml.Schema;
	using Node.Lib;

    /// <summary>
    /// Summary description for XmlUtility.
    /// </summary>
    public class XmlUtility
    {
        string _validateMessage = "";
        
		public XmlUtility()
		{}

        public static string ReplaceByEntityRef(string content)
        {
            // Escape '&' first, otherwise the '&' of each entity added below would be escaped
            // again, e.g. "<" would end up as "&amp;lt;".
            content = content.Replace("&", "&amp;");
            content = content.Replace("<", "&lt;");
            content = content.Replace(">", "&gt;");
            content = content.Replace("\"", "&quot;");
            content = content.Replace("'", "&apos;");

            return content;
        }

        public static string ReplaceByCharacter(string content)
        {
            content = content.Replace("&lt;", "<");
            content = content.Replace("&gt;", ">");
            content = content.Replace("&quot;", "\"");
            content = content.Replace("&apos;", "'");
            // Decode "&amp;" last, so "&amp;lt;" becomes "&lt;" rather than "<"; decoding it first
            // would unescape twice.
            content = content.Replace("&amp;", "&");

            return content;
        }

        /// <summary>
        /// Returns a date string in xml format(i.e. 2014-08-02)
        /// </summary>
        public static string toXmlDate(DateTime dateTime)
        {
            string date = "";

            date = dateTime.Year.ToString("0000", CultureInfo.InvariantCulture) + "-";
            // month
            if (dateTime.Month <= 9)
                date = date + "0" + dateTime.Month + "-";
            else
                date = date + dateTime.Month + "-";
            // day
            if (dateTime.Day <= 9)
                date = date + "0" + dateTime.Day;
            else
                date = date + dateTime.Day;

            return date;
        }

        /// <summary>
        /// Returns a time string in xml format(i.e. 10:10:00)
        /// </summary>
        public static string toXmlTime(DateTime dateTime)
        {
            string date = "";

            // hour
            if (dateTime.Hour <= 9)
                date = date + "0" + dateTime.Hour + ":";
            else
                date = date + dateTime.Hour + ":";
            // minute
            if (dateTime.Minute <= 9)
                date = date + "0" + dateTime.Minute + ":";
            else
                date = date + dateTime.Minute + ":";
            // second
            if (dateTime.Second <= 9)
                date = date + "0" + dateTime.Second;
            else
                date = date + dateTime.Second;

            return date;
        }

        /// <summary>
        /// Returns a date string in xml format(i.e. 2014-08-02 10:10:05)
        /// </summary>
        public static string toXmlDateTime(DateTime dateTime)
        {
            // A space separates date and time, e.g. "2014-08-02 10:10:05", not the 'T' that
            // xs:dateTime uses.
            string date = toXmlDate(dateTime) + " " + toXmlTime(dateTime);
            
            return date;
        }

        /// <summary>
        /// Returns xml string of the xmlDocument. For saving the xml content into file.
        /// </summary>
        public static string toXmlString(XmlDocument xmlDocument, int indentation)
        {
            return toXmlString(xmlDocument, indentation, '\x0000');
        }


        public static string toXmlString(XmlDocument xmlDocument, int indentation, char quoteChr)
        {
            StringBuilder stringBuilder = new StringBuilder();
            StringWriter stringWriter = new StringWriter(stringBuilder, CultureInfo.CurrentCulture);
            XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
            xmlWriter.Formatting = Formatting.Indented;
            xmlWriter.Indentation = indentation;

            // The NUL char means "no quote given", so the writer keeps its default quote; NUL
            // itself can never be chosen as the quote.
            if (quoteChr != '\x0000')
                xmlWriter.QuoteChar = quoteChr;

            xmlDocument.WriteTo(xmlWriter);

            // The text is read before Close, so anything the writer still holds at that point is
            // not part of the result.
            string xmlString = stringBuilder.ToString();
            xmlWriter.Close();
            stringWriter.Close();

            return xmlString;
        }

        /// <summary>
        /// This method produces a NamespaceManager instance based on the namespaces defined in the xml content of
        /// the argument <paramref name="xmlInstance"/>.
        /// </summary>
        public static XmlNamespaceManager GetNamespaceManager(string xmlInstance)
        {
            XmlDocument document = new XmlDocument();
            // No resolver, so loading never fetches external DTDs or entities.
            document.XmlResolver = null;
            document.LoadXml(xmlInstance);

            return GetNamespaceManager(document);
        }

        public static XmlNamespaceManager GetNamespaceManager(XPathDocument document)
        {
            // The navigator's outer XML is parsed again so the XmlDocument overload can read the
            // root attributes.
            string xmlInstance = document.CreateNavigator().OuterXml;
            XmlDocument result = new XmlDocument();
            result.XmlResolver = null;
            result.LoadXml(xmlInstance);
            return GetNamespaceManager(result);
        }

        public static XmlNamespaceManager GetNamespaceManager(XmlDocument document)
        {
            // add all declared namespace to the namespace manager
            XmlNamespaceManager xmlNSManager = new XmlNamespaceManager(document.NameTable);
            XmlElement root = document.DocumentElement;

            // With no root element, an empty manager on the document's name table is returned.
            if (root == null)
                return xmlNSManager;

            foreach (XmlNode node in root.Attributes)
            {
                // Only prefixed declarations are added; a default "xmlns" is skipped, and
                // declarations on elements below the root are never seen.
                if (node.Name.StartsWith("xmlns:"))
                {
                    // Split keeps just the text between the first and second colon as the prefix,
                    // e.g. "xmlns:a" gives "a".
                    string[] sArray = node.Name.Split(':');
                    xmlNSManager.AddNamespace(sArray[1], node.Value);
                }
            }
            return xmlNSManager;
        }

        public string ValidateMessage
        {
            get{return _validateMessage;}
        }

    
        public bool CheckWellFormed(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                _validateMessage = "";
                return true;
            }
            catch (System.Exception ex)
            {
                _validateMessage = "Not a well formed xml instance: " + ex.Message;
                return false;
            }
        }
    }
}
