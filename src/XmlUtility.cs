/*
 * Validates an XML source document against an XML rule document and collects every outcome that
 * carries message text into an XML error report. Validates walks three nested levels. Each
 * ParentNode selects source nodes by its root XPath, each Node inside it picks a value from the
 * current source node, and each NodeRule computes a value, tests it with a Validator and follows
 * its Yes or No branch. The type and target that a branch returns steer the walk: STEP moves
 * between rules, GOTO between Nodes, and JUMP or STOP between ParentNodes. The constructor builds
 * database adapters once from the rule document's DBSource section, and the SQL-based value and
 * validator kinds share them; GetValidateMessage reports what Validates has recorded.
 */
using System;
using System.Data;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using System.Globalization;
using System.Xml.Xsl;

using Node.Lib.Data;

namespace Node.Xml
{
    /// <summary>
    /// Thrown when a Validator element names a type that CheckNodeValue does not handle.
    /// </summary>
    public class XmlExceptionHandler : ApplicationException
    {
        public XmlExceptionHandler()
        {
        }
        public XmlExceptionHandler(string message)
            : base(message)
        {
        }
        public XmlExceptionHandler(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
    /// <summary>
    /// Holds the navigators, namespace manager, adapters and recorded messages for one rule/source
    /// pair. Messages are appended and never cleared, so a second Validates call on the same
    /// instance records its messages again.
    /// </summary>
    public class XmlRuleValidation
    {
        private XPathNavigator ruleNav;
        private XPathNavigator sourceNav;
        private XmlNamespaceManager nsMgr;
        /// <summary>
        /// -1 means GetValidateMessage writes every recorded error; any other value caps the count,
        /// so 0 yields an empty ErrorMessage element when errors exist.
        /// </summary>
        private int maxErrorNum = -1;
        /// <summary>
        /// Maps each DB element's name attribute to its adapter; Value and Validator elements pick
        /// one through their source attribute.
        /// </summary>
        private Hashtable htDB = new Hashtable();
        /// <summary>
        /// Each entry is a six-item ArrayList: tag, value, rule path, source position, message text
        /// and category, in the order GetValidateMessage reads them.
        /// </summary>
        private System.Collections.ArrayList arrMessage = new ArrayList();
        
        /// <summary>
        /// TYPE and TARGET name both the attributes read from Yes/No elements and the keys of the
        /// outcome hashtable passed between the walk levels.
        /// </summary>
        private const string TYPE = "type";
        private const string TARGET = "target";
        /// <summary>
        /// Kinds are compared after upper-casing and trimming the rule text, so rule documents may
        /// use any letter case for them.
        /// </summary>
        private const string GOTO = "GOTO";
        private const string STEP = "STEP";
        private const string STOP = "STOP";
        private const string JUMP = "JUMP";
        private const string XPATH = "XPATH";
        private const string REG_EXP = "RegExp";
        private const string MAX_LENGTH = "MaxLength";
        private const string MIN_LENGTH = "MinLength";
        private const string EQUAL_LENGTH = "EqualLength";
        private const string SIG_LENGTH = "SigNumLenMax";
        private const string NODE_VALUE = "NODEVALUE";
        private const string SQL_VALUE = "SQLVALUE";
        private const string SQL_DATA_LIST = "SQLDataList";
        private const string NODE_EXIST = "NodeExist";
        private const string NODE_COUNT = "NodeCount";

        /// <summary>
        /// The namespace manager is taken from the source document, so every XPath from the rules
        /// resolves prefixes against it; adapters are created here, before any validation runs.
        /// </summary>
        public XmlRuleValidation(XPathDocument ruleDoc, XPathDocument sourceDoc)
        {
            ruleNav = ruleDoc.CreateNavigator();
            sourceNav = sourceDoc.CreateNavigator();
            nsMgr = XmlUtility.GetNamespaceManager(sourceDoc);
            GetDBConnect();
        }

        /// <summary>
        /// Replacing this after construction changes prefix resolution for all later queries
        /// against the source document.
        /// </summary>
        public XmlNamespaceManager NamespaceManager
        {
            get
            {
                return nsMgr;
            }
            set
            {
                nsMgr = value;
            }
        }

        /// <summary>
        /// Returns the live table, so adapters a caller adds are found by later source lookups.
        /// </summary>
        public Hashtable DBSource
        {
            get
            {
                return htDB;
            }
        }

        public int MaxErrorNumber
        {
            get
            {
                return maxErrorNum;
            }
            set
            {
                maxErrorNum = value;
            }
        }

        /// <summary>
        /// Outcomes other than JUMP and STOP that reach this level are ignored, and validation
        /// moves on to the next source node.
        /// </summary>
        public void Validates()
        {
            if (sourceNav == null || ruleNav == null)
                return;
            
            XPathNodeIterator parentNodes = ruleNav.Select(".//ParentNode");
            if (parentNodes.Count == 0) return;
            while (parentNodes.MoveNext())
            {
                // The root XPath is evaluated from the source document's root, and every match is
                // validated in turn against this ParentNode's Nodes.
                string root = parentNodes.Current.GetAttribute("root", string.Empty);
                XPathNodeIterator validateNodes = sourceNav.Select(root, nsMgr);
                string then = null;
                while (validateNodes.MoveNext())
                {
                    // CurrentPosition is 1-based after MoveNext and is stored as the Location of
                    // any message recorded for this source node.
                    Hashtable hash = ValidateNodes(parentNodes.Current, validateNodes.Current, validateNodes.CurrentPosition);
                    if (hash != null)
                    {
                        string type = hash[TYPE].ToString();
                        // Replacing the iterator and breaking makes the outer MoveNext continue at
                        // the ParentNode whose id matches; an empty target just abandons the
                        // remaining source nodes and moves on to the next ParentNode.
                        if (type.ToUpper(CultureInfo.CurrentCulture).Trim() == JUMP)
                        {
                            string target = hash[TARGET].ToString();
                            if (target.Trim() != string.Empty)
                                parentNodes = ruleNav.Select(".//ParentNode[@id='" + target + "']");
                            break;
                        }
                        // STOP does not break: later source nodes are still validated, and the
                        // last STOP target seen is the one used after the loop.
                        if (type.ToUpper(CultureInfo.CurrentCulture).Trim() == STOP)
                        {
                            then = hash[TARGET].ToString();
                        }
                    }
                }

                // This also runs after a JUMP break, so a STOP target recorded earlier for this
                // ParentNode replaces the JUMP target.
                if (then != null && then.Trim() != string.Empty)
                {
                    parentNodes = ruleNav.Select(".//ParentNode[@id='" + then + "']");
                }
            }
        }
        /// <summary>
        /// Returns an empty string, not an empty document, when nothing was recorded. With
        /// MaxErrorNumber 2 and five recorded messages, only the first two Error elements are
        /// written.
        /// </summary>
        public string GetValidateMessage()
        {
            if (arrMessage.Count == 0)
                return string.Empty;

            string strMessage = "<?xml version='1.0' encoding='utf-8' ?>";
            strMessage += "<ErrorMessage>";
            int errMessageCount = 0;
            foreach (ArrayList message in arrMessage)
            { 
                if (errMessageCount >= maxErrorNum && maxErrorNum != -1)
                    break;
                
                strMessage += "<Error>";
                strMessage += "<Tag>" + XmlUtility.ReplaceByEntityRef(message[0].ToString()) + "</Tag>";
                // The recorded value can be null when no node or SQL result was produced;
                // string.Concat turns it into an empty Value element.
                strMessage += "<Value>" + XmlUtility.ReplaceByEntityRef(string.Concat(message[1])) + "</Value>";
                strMessage += "<XPath>" + XmlUtility.ReplaceByEntityRef(message[2].ToString()) + "</XPath>";
                strMessage += "<Location>" + XmlUtility.ReplaceByEntityRef(message[3].ToString()) + "</Location>";
                strMessage += "<MessageText>" + XmlUtility.ReplaceByEntityRef(message[4].ToString()) + "</MessageText>";
                strMessage += "<Category>" + XmlUtility.ReplaceByEntityRef(message[5].ToString()) + "</Category>";
                strMessage += "</Error>";
                errMessageCount++;
            }
            strMessage += "</ErrorMessage>";
            return strMessage;
        }

        /// <summary>
        /// GOTO restarts iteration at the Node with the matching id, and an empty target continues
        /// with the next Node. Any other non-null outcome ends the loop for this source node and
        /// goes up to Validates. Returns null when the Nodes run out without such an outcome.
        /// </summary>
        private Hashtable ValidateNodes(XPathNavigator parentNode, XPathNavigator validateNode, int index)
        {
            XPathNodeIterator nodes = parentNode.Select(".//Node");
            if (nodes.Count == 0) return null;
            while (nodes.MoveNext())
            {
                Hashtable hash = ValidateNodeRules(nodes.Current, validateNode, index);
                if (hash != null)
                {
                    string type = hash[TYPE].ToString();
                    if (type.ToUpper(CultureInfo.CurrentCulture).Trim() == GOTO)
                    {
                        string target = hash[TARGET].ToString();
                        if (target.Trim() != string.Empty)
                            nodes = parentNode.Select(".//Node[@id='" + target + "']");
                    }
                    else
                        return hash;
                }
            }
            return null;
        }
        
        private Hashtable ValidateNodeRules(XPathNavigator node, XPathNavigator validateNode, int index)
        {
            string strType = node.GetAttribute(TYPE,string.Empty);
            // The NodeValue text is evaluated as an XPath relative to the source node whatever the
            // Node's type, so it must parse as XPath; the match is the node that later rules work
            // on.
            string strValue = node.SelectSingleNode(".//NodeValue").InnerXml;
            XPathNavigator nav = validateNode.SelectSingleNode(strValue, nsMgr);
            // Only for type XPATH does the matched node's text become the value; otherwise the
            // literal NodeValue text is used, and a missing match leaves nav null, which
            // GetNodeValue turns into a null value.
            if (strType.ToUpper(CultureInfo.CurrentCulture).Trim() == XPATH)
            {
                strValue = nav == null ? null : nav.Value;
            }
            XPathNodeIterator nodeRules = node.Select(".//NodeRule");
            if(nodeRules.Count==0)
                return null;
            // STEP with a target restarts at the NodeRule with that id, and with an empty target
            // it continues with the next rule. Any other outcome, including an empty type, is
            // returned to ValidateNodes.
            while(nodeRules.MoveNext())
            {
                Hashtable hash = ValidateNodeRule(strValue,nodeRules.Current, nav,index);
                string type = hash[TYPE].ToString();
                if (type.ToUpper(CultureInfo.CurrentCulture).Trim() == STEP)
                {
                    string target = hash[TARGET].ToString();
                    if (target.Trim() != string.Empty)
                        nodeRules= node.Select(".//NodeRule[@id='" + target + "']");
                }else
                    return hash;
            }
            return null; 
        }
        
        /// <summary>
        /// A true check follows the rule's Yes element; false, including a null value, follows No.
        /// A message is recorded whenever the chosen branch has non-empty inner XML, whichever
        /// branch it is.
        /// </summary>
        private Hashtable ValidateNodeRule(string nodeValue,XPathNavigator rule,XPathNavigator validateNode,int index)
        {
            XPathNavigator then = null;
            string value = GetNodeValue(nodeValue,rule, validateNode);
            if (CheckNodeValue(value, rule, validateNode))
                then = rule.SelectSingleNode(".//Yes");
            else
                then = rule.SelectSingleNode(".//No");
            
            string type = then.GetAttribute(TYPE, string.Empty);
            string target = then.GetAttribute(TARGET, string.Empty);
            string category = then.GetAttribute("category", string.Empty);
            string message = then.InnerXml;
            if (message != string.Empty)
            { 
                ArrayList arrMsg = new ArrayList();
                // The rule's parent is the Node element, whose tag attribute names the entry.
                XPathNavigator parent = rule.SelectSingleNode("..");
                arrMsg.Add(parent.GetAttribute("tag", string.Empty));
                arrMsg.Add(value);
                arrMsg.Add(GetXPath(rule));
                arrMsg.Add(index);
                arrMsg.Add(message);
                arrMsg.Add(category);
                arrMessage.Add(arrMsg);
            }
            // Attributes missing from the branch come back as empty strings, so callers see an
            // empty type or target rather than null.
            Hashtable hash = new Hashtable();
            hash.Add(TYPE, type);
            hash.Add(TARGET, target);
            return hash;
        }
        /// <summary>
        /// validateNode here is the node matched by the Node's NodeValue XPath, so XPATH and SQL
        /// lookups are relative to it, not to the ParentNode's source node. Returns null for a
        /// missing node, a missing placeholder node or an unknown Value type.
        /// </summary>
        private string GetNodeValue(string nodeValue, XPathNavigator rule,XPathNavigator validateNode)
        {
            if (validateNode == null)
                return null;

            string value=null;
            XPathNavigator valueNode   = rule.SelectSingleNode(".//Value");
            string type = valueNode.GetAttribute(TYPE,string.Empty);
            if (type.ToUpper(CultureInfo.CurrentCulture).Trim() == NODE_VALUE)
                value= nodeValue;
            else if (type.ToUpper(CultureInfo.CurrentCulture).Trim() == XPATH)
                value= validateNode.SelectSingleNode(valueNode.InnerXml, nsMgr)?.InnerXml;
            else if (type.ToUpper(CultureInfo.CurrentCulture).Trim() == SQL_VALUE)
            {
                string source = valueNode.GetAttribute("source", string.Empty);
                DBAdapter adapter=(DBAdapter)htDB[source];
                ArrayList parameters = new ArrayList();
                string sql = BuildSQL(valueNode.InnerXml,  validateNode, parameters);
                if(sql==null)
                    return null;
                // If the scalar is null, string.Concat yields an empty string, which is still
                // validated instead of short-circuiting to false.
                value = string.Concat(adapter.ExecuteScalar(sql, parameters));
            }
            return value;
        }
        /// <summary>
        /// The value is trimmed before every check, so length checks count the trimmed text:
        /// MaxLength 5 with "abc  " compares 3 &lt;= 5 and passes.
        /// </summary>
        private bool CheckNodeValue(string value, XPathNavigator rule, XPathNavigator validateNode)
        {
            bool result = false;
            
            if (value == null)
                return result;
            
            value = value.Trim();
            XPathNavigator validator = rule.SelectSingleNode(".//Validator");
            string type = validator.GetAttribute(TYPE,string.Empty).ToUpper(CultureInfo.CurrentCulture).Trim();
            if (type == REG_EXP.ToUpper(CultureInfo.CurrentCulture))
            {
                // Match succeeds when the pattern matches anywhere in the value; a pattern needs ^
                // and $ to constrain the whole string.
                System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(validator.Value);
                result = reg.Match(value).Success;
            }
            else if (type == SQL_DATA_LIST.ToUpper(CultureInfo.CurrentCulture))
            {
                // True when any row's first column equals the value, ignoring case and surrounding
                // spaces. If a placeholder matches no node, the query is skipped and the check
                // fails.
                string source = validator.GetAttribute("source", string.Empty);
                DBAdapter adapter = (DBAdapter)htDB[source];
                ArrayList parameters = new ArrayList();
                string sql = BuildSQL(validator.Value, validateNode, parameters);
                if (sql != null)
                {
                        DataTable dt = new DataTable();
                        dt.Locale = CultureInfo.CurrentCulture;
                        adapter.GetDataTable("DataList", sql, parameters, dt);
                        foreach (DataRow row in dt.Rows)
                            if (row[0].ToString().ToUpper(CultureInfo.CurrentCulture).Trim() == value.ToUpper(CultureInfo.CurrentCulture).Trim())
                            {
                                result = true;
                                break;
                            }
                    }
            }
            else if (type == MAX_LENGTH.ToUpper(CultureInfo.CurrentCulture))
            {
                // The limit is parsed from the Validator text on each call; text that is not an
                // integer makes int.Parse throw FormatException out of Validates.
                int len = int.Parse(validator.Value, CultureInfo.CurrentCulture);
                result = value.Length <= len;
            }
            else if (type == MIN_LENGTH.ToUpper(CultureInfo.CurrentCulture))
            {
                int len = int.Parse(validator.Value, CultureInfo.CurrentCulture);
                result = value.Length >= len;
            }
            else if (type == EQUAL_LENGTH.ToUpper(CultureInfo.CurrentCulture))
            {
                int len = int.Parse(validator.Value, CultureInfo.CurrentCulture);
                result = value.Length == len;
            }
            else if (type == SIG_LENGTH.ToUpper(CultureInfo.CurrentCulture))
            {
                int len = int.Parse(validator.Value, CultureInfo.CurrentCulture);
                result = CheckSignificantNumMaxLength(value, len);
            }
            else if (type == NODE_EXIST.ToUpper(CultureInfo.CurrentCulture))
            {
                // A null node has already produced a null value and a false result above, so on
                // this path NodeExist sees a node that yielded a value.
                result = validateNode != null;
            }
            else if (type == NODE_COUNT.ToUpper(CultureInfo.CurrentCulture))
            {
                result = CheckNodeCount(validateNode, validator);
            }
            else
            {
                // Throwing here aborts the whole Validates run, and messages recorded before it
                // stay in the list.
                throw new XmlExceptionHandler("The validator type '" + type + "' is not supported!");
            }
            return result;
        }
        private string BuildSQL(string sql,XPathNavigator validateNode, ArrayList parameters)
        {
            System.Collections.ArrayList arr = new ArrayList();
            string tempSql = sql;
            // Skipping 7 characters steps over "xpath:$", and the expression runs to the next $.
            // The marker itself contains $, so when no closing $ remains no marker remains either,
            // and the loop ends.
            while (tempSql.IndexOf("xpath:$") != -1)
            {
                tempSql = tempSql.Substring(tempSql.IndexOf("xpath:$") + 7);
                if (tempSql.IndexOf("$") != -1)
                {
                    arr.Add(tempSql.Substring(0, tempSql.IndexOf("$")));
                    if (tempSql.Length == tempSql.IndexOf("$") + 1)
                        break;
                    else
                        tempSql = tempSql.Substring(tempSql.IndexOf("$") + 1);
                }
            }
            // The whole SQL goes through ReplaceByCharacter before binding, so tokens are looked
            // up in text converted the same way as the token strings passed to Bind.
            sql = XmlUtility.ReplaceByCharacter(sql);
            foreach (string xpath in arr)
            {
                XPathNavigator node=validateNode.SelectSingleNode(xpath, nsMgr);
                if (node == null)
                    return null;
                sql = Parameter.Bind(sql, XmlUtility.ReplaceByCharacter(@"xpath:$" + xpath + "$"), XmlUtility.ReplaceByCharacter(node.InnerXml), parameters);
            }
            return sql;
        }
        /// <summary>
        /// Counts the characters of the number parsed as a long. Without a decimal point, trailing
        /// zeros are dropped first: "12300" becomes 123, three digits, and "0" keeps its single
        /// character. With a point, the point is removed and parsing drops leading zeros: "0.0450"
        /// becomes 450, three digits, so trailing decimal zeros count. A minus sign counts toward
        /// the length, and unparsable or overflowing input returns false.
        /// </summary>
        private bool CheckSignificantNumMaxLength(string value, int len)
        {
            int num = -1;
            try 
            {
                long digits = 0;
                if (value.IndexOf(".") == -1)
                {
                    while (value.EndsWith("0") && value.Length > 1)
                    {
                        value = value.Substring(0, value.Length - 1);
                    }
                    digits = long.Parse(value, CultureInfo.CurrentCulture);
                }
                else
                {
                    digits = long.Parse(value.Substring(0, value.IndexOf(".")) + value.Substring(value.IndexOf(".") + 1), CultureInfo.CurrentCulture);
                }
                num = digits.ToString().Length;
            }
            catch { 
                return false;
            }
            return num <= len;

        }
        /// <summary>
        /// The source attribute holds one XPath or several separated by commas, each evaluated
        /// against validateNode with the counts summed. The inner text holds comma-separated
        /// op:number pairs that must all hold: g means greater, ge at least, l less, le at most, e
        /// equal, and unknown ops are ignored. With "ge:1,l:5", three nodes pass and five fail.
        /// </summary>
        private bool CheckNodeCount(XPathNavigator validateNode, XPathNavigator validator)
        {
            int nodeCount = 0;
            string source = validator.GetAttribute("source", string.Empty);
            // A comma at position 0 is not treated as a separator, so such a source is evaluated
            // as a single expression.
            if (source.IndexOf(",") > 0)
            {
                string[] xpaths = source.Split(",".ToCharArray());
                foreach (string path in xpaths)
                {
                    XPathNodeIterator nodeIterator = validateNode.Select(path, nsMgr);
                    nodeCount += nodeIterator.Count;
                }
            }
            else
            {
                XPathNodeIterator nodeList = validateNode.Select(source, nsMgr);
                nodeCount += nodeList.Count;

            }
            string[] valueFilter = null;

            string rule = validator.InnerXml;

            if (rule.IndexOf(",") > 0)
            {
                valueFilter = rule.Split(",".ToCharArray());
            }
            else
            {
                valueFilter = new string[1];
                valueFilter[0] = rule;
            }
            bool blnCheck = true;
            for(int j=0;j<valueFilter.Length;j++)
            {
                string[] tmpRule = valueFilter[j].Split(":".ToCharArray());
                string type = tmpRule[0].Trim();
                int len = int.Parse(tmpRule[1].Trim(),CultureInfo.CurrentCulture);
                if (type.Equals("g", StringComparison.CurrentCultureIgnoreCase))
                {

                    if (nodeCount <= len)
                    {

                        blnCheck = false;
                        break;
                    }
                }
                else if (type.Equals("ge", StringComparison.CurrentCultureIgnoreCase))
                {

                    if (nodeCount < len)
                    {

                        blnCheck = false;
                        break;
                    }
                }
                else if (type.Equals("l", StringComparison.CurrentCultureIgnoreCase))
                {

                    if (nodeCount >= len)
                    {

                        blnCheck = false;
                        break;
                    }
                }
                else if (type.Equals("le", StringComparison.CurrentCultureIgnoreCase))
                {

                    if (nodeCount > len)
                    {

                        blnCheck = false;
                        break;
                    }
                }
                else if (type.Equals("e", StringComparison.CurrentCultureIgnoreCase))
                {

                    if (nodeCount != len)
                    {

                        blnCheck = false;
                        break;
                    }
                }
            }
            return blnCheck;
        }
        /// <summary>
        /// Builds a dotted location from the rule's Node and ParentNode. The root XPath is
        /// re-evaluated from the source root and only its first match is named, so the failing
        /// node's position travels separately as Location. For a first match Order/Items and an
        /// XPATH Node with NodeValue Item/Price, the result is Order.Items.Item.Price.
        /// </summary>
        private string GetXPath(XPathNavigator rule)
        {
            string strXPath = "";
            XPathNavigator node = rule.SelectSingleNode("..");
            if (node != null)
            {
                XPathNavigator parentNode = node.SelectSingleNode("..");
                if (parentNode != null)
                {
                    string root = parentNode.GetAttribute("root",string.Empty);
                    XPathNavigator rootNode=sourceNav.SelectSingleNode(root,nsMgr);
                    strXPath=GetFullPath(rootNode);
                }
            }
            if (node.GetAttribute(TYPE, string.Empty).ToUpper(CultureInfo.CurrentCulture).Trim() == XPATH)
            {
                string xpath = node.SelectSingleNode("NodeValue").InnerXml;
                xpath = xpath.Replace('/', '.');
                strXPath = strXPath + "." + xpath;
            }
            return strXPath;
        }
        /// <summary>
        /// Recurses up to the document root, whose parent lookup returns null and contributes an
        /// empty string, so names are joined from the top element down with no leading dot.
        /// </summary>
        private string GetFullPath(XPathNavigator node)
        {
            if (node == null)
                return "";

            string strPath = node.Name;
            XPathNavigator parentNode = node.SelectSingleNode("..");
            if (parentNode != null)
            {
                string pXPath = GetFullPath(parentNode);
                if(pXPath!=string.Empty)
                    strPath = pXPath + "." + strPath;
            }
            else
                strPath = "";
            return strPath;
        }
        /// <summary>
        /// Reads the first DBSource element and creates one DBAdapter per DB descendant from its
        /// providerName and connectionString; Hashtable.Add throws ArgumentException if two DB
        /// elements share a name.
        /// </summary>
        private void GetDBConnect()
        {
            if (ruleNav == null)
            {
                return;
            }
            XPathNavigator dbSource = ruleNav.SelectSingleNode(".//DBSource");
            if (dbSource == null)
            {
                return;
            }
            XPathNodeIterator dbs = dbSource.Select(".//DB");
            while (dbs.MoveNext())
            {
                string name = dbs.Current.GetAttribute("name", string.Empty);
                string provider = dbs.Current.GetAttribute("providerName", string.Empty);
                string connectionString = dbs.Current.GetAttribute("connectionString", string.Empty);
                DBAdapter adapter = new DBAdapter(provider, connectionString);
                htDB.Add(name, adapter);
            }
        }
    }
}
