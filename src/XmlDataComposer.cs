using Node.Lib.Data;
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Xml;

namespace Node.Xml
{
    /// <summary>
    /// XmlParser Object
    /// </summary>
    public class XmlDataComposer 
    {
        /// <summary>
        /// Gets and Sets the Database which is used for availing data 
        /// </summary>
        public DBAdapter DB 
		{
			get { return db; } 
			// Null is rejected here; Generate can still build a database from the mapper's
			// DataSource when none is set.
			set { if (value != null) db = value; else throw new XmlExceptionHandler("Invalid Database Object"); }
		}
        /// <summary>
        /// Gets and Sets the Database Keys which all Objects Can Use
        /// </summary>
        public Hashtable KeyValues 
		{
			get { return hash; }
			// Null is replaced by an empty table, so the table is never null after assignment.
			set { if (value != null) hash = value; else hash = new Hashtable(); }
		}

        /// <summary>
        /// Gets and Sets the Mapper XML String
        /// </summary>
        protected string Mapper = null;

        private XmlDocument instance = null;
        private XmlNamespaceManager namespaceMgr = null;
        private DBAdapter db = null;
        private Hashtable hash = null;
        private Hashtable instanceKeys = null;

        /// <summary>
        /// XmlDataComposer - Parser and Composes Data into xml using mappers
        /// </summary>
        /// <param name="mapper">The Mapper is the xml string that has all the required directions to create
        /// your custom xml file.</param>
        /// <param name="instance">The Instance is an xml file that supplements data to the mapper</param>
        public XmlDataComposer(string mapper, XmlDocument instance) 
		{
			// The mapper is parsed only in Generate, so invalid mapper XML surfaces there.
			Mapper = mapper;
			this.instance = instance;
		}

        /// <summary>
        /// Generate - Generates the xml Document based on the Mapper and Instance Provided 
        /// </summary>
        /// <returns>The xml document in the form of a string</returns>
        public string Generate() 
		{
			string result = null;


			if (Mapper != null) 
            {
                // When the instance text holds exactly one xmlns="" declaration, it is swapped for
                // a placeholder prefixed declaration before loading and swapped back in the output
                // string. With none or several, the text is loaded unchanged. The result is built
                // in a new document parsed from this text, so the constructor's XmlDocument is
                // never changed.
                string instanceXML = instance.OuterXml;

                int index = 0, count = 0;
                string toFind = "xmlns=\"\"";

                // Counts non-overlapping occurrences; index steps past each match.
                while ((index = instanceXML.IndexOf(toFind, index)) != -1) {
                    index += toFind.Length;
                    count++;
                }

                if (count == 1) 
                    instanceXML = instanceXML.Replace(toFind, "xmlns:xxxyyyzzz=\"xxxyyyzzz\"");



				XmlDocument xmlMapper = new XmlDocument();
				xmlMapper.LoadXml(Mapper);

				XmlDocument xmlResult = new XmlDocument();
				xmlResult.LoadXml(instanceXML);

				string initErrors = Initialize(xmlMapper, xmlResult);

				
				// Initialize returns an empty string on success, and any message stops generation
				// before a mapping runs.
				if (!initErrors.Equals("")) 
				{
					throw new XmlExceptionHandler(initErrors);
				}
				// Only top-level Mapping nodes start here; nested ones are run by ParseMapping for
				// each row.
				XmlNodeList nodes = xmlMapper.SelectNodes("/MappingScript/Mapping");

				foreach (XmlNode mapping in nodes) 
				{
					ParseMapping(mapping, xmlResult);
				}

				result = xmlResult.OuterXml;

                // This uses the same count as the swap above, so the placeholder is reverted only
                // when it was introduced.
                if (count == 1)
                    result = result.Replace("xmlns:xxxyyyzzz=\"xxxyyyzzz\"", "xmlns=\"\"");
			} 
			else 
				throw new XmlExceptionHandler("No Mapper Found");

			return result;
		}

        /// <summary>
        /// Initialize - Initializes the Managers and Variable required to be setup before processing of the mapper and instance
        /// </summary>
        /// <param name="mapper">XmlDocument Mapper</param>
        /// <param name="result">XmlDocument Instance</param>
        /// <returns>The string error formatted into xml if there are any</returns>
        private string Initialize(XmlDocument mapper, XmlDocument result) 
		{
			string errors = "";
			// An existing key table, such as one set through KeyValues, is kept across calls,
			// while instance keys start empty on every run.
			if (hash == null)
				hash = new Hashtable();
			instanceKeys = new Hashtable();


			

			// MetaData is read first because it alone assigns namespaceMgr, which the later path
			// lookups use. Without MetaData, namespaceMgr keeps its earlier value, which is null
			// on the first run.
			XmlNode metaData = mapper.SelectSingleNode("/MappingScript/MetaData");
			if(metaData != null)
				InitializeMetaData(metaData,result);

			XmlNode variable = mapper.SelectSingleNode("/MappingScript/Variable");
			if (variable != null)
				InitializeVariables(variable);

			XmlNode dataSource = mapper.SelectSingleNode("/MappingScript/DataSource");
			if (dataSource != null)
				errors = InitializeDataSource(dataSource);

			return errors;
		}

        /// <summary>
        /// InitializeMetaData - Reads the Mapper Meta data and read through all xml namespace and set them up to be used and processed
        /// </summary>
        /// <param name="metaData">Meta Data Node</param>
        /// <param name="result">Instance Document</param>
        private void InitializeMetaData(XmlNode metaData, XmlDocument result) 
		{
			namespaceMgr = XmlUtility.GetNamespaceManager(result);
			XmlNode namespacesNode = metaData.SelectSingleNode("Namespaces");

			if (namespacesNode != null) 
			{
				XmlNodeList namespaces = namespacesNode.SelectNodes("NameValues");
				foreach (XmlNode nameValues in namespaces)
				{
					XmlNode name = nameValues.SelectSingleNode("Name");
					XmlNode value = nameValues.SelectSingleNode("Value");

					if (name != null && value != null) 
					{
						// A prefix already known to the manager keeps its namespace, and later
						// entries for the same prefix are ignored.
						if (namespaceMgr.LookupNamespace(name.InnerText) == null)
							namespaceMgr.AddNamespace(name.InnerText, value.InnerText);
					}
				}
			}
		}

        /// <summary>
        /// InitializeVariables - Sets the Variable names from the mapper defined in the instance with the value provided in the mapper 
        /// </summary>
        /// <param name="variables">Variable Nodes</param>
        private void InitializeVariables(XmlNode variables) 
		{
			XmlNodeList keys = variables.SelectNodes("Key");
			
			foreach(XmlNode key in keys)
			{
				XmlAttribute name = key.Attributes["name"];
				if (name != null) 
				{
					// Existing keys win, so a mapper default never replaces a value already in the
					// table, such as one supplied through KeyValues.
					if (!hash.ContainsKey(name.Value))
						hash.Add(name.Value, key.InnerText);
				}
			}
		}

        /// <summary>
        /// InitializeDataSource - Initialize the Connection with the Data Source provided in the mapper
        /// </summary>
        /// <param name="dataSource">The Data Source Node</param>
        /// <returns>The string error formatted into xml if there are any</returns>
        private string InitializeDataSource(XmlNode dataSource) 
		{
			string errors = "";

			//if the database isn't already setup
			XmlAttribute typeAtt = dataSource.Attributes["type"];

			if (typeAtt != null) 
			{
				XmlNode value = dataSource.SelectSingleNode("Value");

				if (value != null) 
				{
					// A database already assigned, through DB or an earlier run, is kept, and the
					// mapper's type and connection string then go unused. The type is checked
					// before the connection string, so a node lacking both reports only the
					// missing type.
					db = (db == null) ? new DBAdapter(typeAtt.Value, value.InnerText) : db;
				} 
				else
					errors = "DataSource Connection String is Not Found";

			} 
			else 
				errors = "DataSource Type is Not Specified";

			return errors;
		}

        /// <summary>
        /// ParseMapping - Parses the mappings reading the instance and making sure it is in the same zone as the mapping and make sure its correct based on the xpath reg the mapping
        ///  - once confirmed it goes from there and processes the Sql statement provided in the mapper which retrieves the data from the database based on the filters
        ///  - required and stored in the hashtable 
        ///  
        ///  - once the data is retrieved it begins to wade through the columns of data returned and makes the mappings encapsulated in the mapping node within the  mapper
        /// </summary>
        /// <param name="mapping">Prefered Mapping Node (Child of the MappingScript)</param>
        /// <param name="parent">Current Parent of the mapping</param>
        private void ParseMapping(XmlNode mapping, XmlNode parent) 
        {    

            XmlNode element = mapping.SelectSingleNode("Element");

			if (element == null) return;

			bool found = true;
			int count = 1;
			int currentCount = 1;

			//check count
			while (found) 
			{
				string strCount = "["+currentCount+"]";

				XmlNodeList elementNames = element.SelectNodes("Name");
				XmlNode[] elements = new XmlNode[elementNames.Count];

				//transforms xpath for verification
				for(int index = 0; index < elementNames.Count; index++)
				{
					if (elementNames.Item(index).InnerText.EndsWith("."))
					{
						elements[index] = parent.SelectSingleNode(elementNames.Item(index).InnerText, namespaceMgr);
						found = false;
						count++;
						break;
					} 
					else 
					{
						elements[index] = parent.SelectSingleNode(elementNames.Item(index).InnerText + strCount, namespaceMgr);
						if ( elements[index] == null ) 
						{
							found = false;
							break;
						}
					}
				}

				currentCount++;
				count++;
			} 

			// The first loop leaves count two past the number of positions where every Name
			// matched, and this brings it to one past. E.g. [1] to [3] match and [4] does not:
			// count ends at 5, becomes 4, and positions 1 to 3 are processed. A Name ending in "."
			// is resolved without a position and stops counting after one pass, so such a mapping
			// runs once. If position 1 fails, count becomes 1 and nothing runs.
			count--;
            currentCount = 1;
            while (currentCount < count)
            {
                found = true;
                string strPos = "[" + currentCount + "]";

                XmlNodeList elementNames = element.SelectNodes("Name");
                XmlNode[] elements = new XmlNode[elementNames.Count];

                for (int index = 0; index < elementNames.Count; index++)
                {
                    if (elementNames.Item(index).InnerText.EndsWith("."))
                        elements[index] = parent.SelectSingleNode(elementNames.Item(index).InnerText, namespaceMgr);
                    else
                        elements[index] = parent.SelectSingleNode(elementNames.Item(index).InnerText + strPos, namespaceMgr);

                    if (elements[index] == null)
                    {
                        found = false;
                        break;
                    }
                }


                XmlNode[] nodesCloned = null;
                XmlNode lastNode = null;

                // If any Name fails to resolve at a position, the whole mapping ends, not just
                // this position.
                if (!found) return;

                string[] replaceKeys = null;
                XmlNode instanceKeys = mapping.SelectSingleNode("InstanceKeys");
                if (instanceKeys != null)
                {
                    XmlNodeList iKeys = instanceKeys.SelectNodes("Key");
                    if (iKeys.Count > 0)
                    {
                        replaceKeys = new string[iKeys.Count];

                        for (int index = 0; index < iKeys.Count; index++)
                        {
                            XmlNode iKey = iKeys.Item(index);
                            XmlAttribute name = iKey.Attributes["name"];
                            if (name != null)
                            {
                                XmlNode templateThatOwnsKey = elements[0];
                                XmlAttribute indexAttrib = iKey.Attributes["index"];

                                if (indexAttrib != null)
                                {
                                    int index2 = int.Parse(indexAttrib.Value);
                                    if (index2 < elements.Length)
                                        templateThatOwnsKey = elements[index2];
                                }
                                replaceKeys[index] = name.Value;
                                // Hashtable.Add throws if the name is already held, for example by
                                // an enclosing Mapping still inside its own position. The keys are
                                // removed once this position is done, so the next position can add
                                // them again. The value is the text at the key's path under the
                                // chosen Name node. The index attribute picks that node and falls
                                // back to the first one when out of range.
                                this.instanceKeys.Add(name.Value, templateThatOwnsKey.SelectSingleNode(iKey.InnerText, namespaceMgr).InnerText);
                            }

                        }
                    }

                }



                //time to do some database stuff

                XmlNode sql = mapping.SelectSingleNode("SQL");
                DataTable dataTable = ExecuteSQL(sql);
                // With no rows, nothing below is cloned or mapped and the templates stay as found.
                // The comma-separated remove paths are deleted only when mandatory is "false".
                // They are resolved from parent, and a path that resolves to nothing is skipped.
                if (dataTable.Rows.Count <= 0)
                {

                    XmlAttribute mandatory = mapping.Attributes["mandatory"];
                    XmlAttribute remove = mapping.Attributes["remove"];

                    if (mandatory != null && mandatory.Value.Equals("false"))
                    {
                        if (remove != null)
                        {
                            string[] xpaths = remove.Value.Split(',');

                            foreach (string xpath in xpaths)
                            {
                                XmlNode removed = ParseXPath(xpath, parent);
                                if (removed != null) removed.ParentNode.RemoveChild(removed);
                            }
                        }
                    }
                }

                for (int index = 0; index < dataTable.Rows.Count; index++)
                {
                    //msg
                    XmlAttribute replaceKey = sql.Attributes["keys"];
                    string[] replaces = null;
                    Hashtable shadowed = new Hashtable();
                    if (replaceKey != null)
                    {
                        replaces = replaceKey.Value.Split(',');
                        if (replaces != null)
                        {
                            foreach (string r in replaces)
                            {
                                // A column named in keys overrides an existing key table entry for
                                // this row only. The old value is saved here and restored after
                                // the row. Each name must be a column of the result, or the row
                                // indexer throws.
                                if (hash.ContainsKey(r))
                                    shadowed[r] = hash[r];
                                hash[r] = dataTable.Rows[index][r];
                            }
                        }
                    }
                    //Start cloning
                    XmlNode[] nodes = null;
                    if (index == 0)
                    {
                        nodes = new XmlNode[elements.Length];
                        // The deep clones are taken from the untouched templates before any Map
                        // writes into them. Every later row therefore starts from the template's
                        // original content rather than from the previous row's values.
                        nodesCloned = new XmlNode[elements.Length];
                        for (int index2 = 0; index2 < elements.Length; index2++)
                        {
                            nodes[index2] = elements[index2];
                            nodesCloned[index2] = nodes[index2].CloneNode(true);
                        }
                    }
                    else
                    {
                        nodes = new XmlNode[nodesCloned.Length];
                        for (int index2 = 0; index2 < nodesCloned.Length; index2++)
                        {
                            nodes[index2] = nodesCloned[index2].CloneNode(true);
                            // Each clone is appended to the template's parent before its mappings
                            // run, so it already has a ParentNode for relative paths and removals.
                            // It is moved to its final place after mapping.
                            elements[index2].ParentNode.AppendChild(nodes[index2]);
                        }
                    }


                    //process mapping block starts
                    XmlNodeList mappingChildren = mapping.ChildNodes;
                    foreach (XmlNode mapOrMapping in mappingChildren)
                    {
                        switch (mapOrMapping.Name)
                        {
                            case "Map":
                                // The index attribute chooses which resolved Name node becomes the
                                // parent, and a value past the last node falls back to the first.
                                // Children other than Map, Mapping and Conditional are ignored
                                // here.
                                XmlNode parent2 = nodes[0];
                                XmlAttribute indexAtt = mapOrMapping.Attributes["index"];
                                if (indexAtt != null)
                                {
                                    int index2 = int.Parse(indexAtt.Value);
                                    if (index2 < nodes.Length)
                                        parent2 = nodes[index2];
                                }

                                // The last argument is the 1-based row number, which a Count value
                                // writes; the third row gives 3.
                                ParseMap(mapOrMapping, parent2, dataTable.Rows[index], index + 1);

                                break;
                            case "Mapping":

                                parent2 = nodes[0];
                                indexAtt = mapOrMapping.Attributes["index"];
                                if (indexAtt != null)
                                {
                                    int index2 = int.Parse(indexAtt.Value);
                                    if (index2 < nodes.Length)
                                        parent2 = nodes[index2];
                                }

                                ParseMapping(mapOrMapping, parent2);

                                break;

                            case "Conditional":

                                parent2 = nodes[0];
                                indexAtt = mapOrMapping.Attributes["index"];
                                if (indexAtt != null)
                                {
                                    int index2 = int.Parse(indexAtt.Value);
                                    if (index2 < nodes.Length)
                                        parent2 = nodes[index2];
                                }

                                ParseConditional(mapOrMapping, parent2, dataTable.Rows[index], index + 1);

                                break;
                        }
                    }
                    //process mapping block end
                    //Insert xml
                    if (index != 0)
                    {
                        for (int index2 = 0; index2 < nodes.Length; index2++)
                        {
                            // InsertAfter on a node already in the tree moves it, so the clone
                            // ends up right after the previous row's last node. Rows keep database
                            // order and come before anything that followed the template. lastNode
                            // must be a child of this same parent, otherwise InsertAfter throws.
                            elements[index2].ParentNode.InsertAfter(nodes[index2], lastNode);
                            lastNode = nodes[index2];
                        }
                    }
                    // Every key is removed first and the shadowed ones are then written back. Keys
                    // that had no earlier value end up absent, and the rest return to what they
                    // were before the row.
                    if (replaces != null)
                    {
                        foreach (string r in replaces)
                        {
                            hash.Remove(r);
                        }
                        foreach (DictionaryEntry entry in shadowed)
                            hash[entry.Key] = entry.Value;
                    }

                    // Marks the end of this row's output, and the next row's clones are inserted
                    // after it.
                    lastNode = nodes[nodes.Length - 1];
                }


                if (replaceKeys != null && replaceKeys.Length > 0)
                {
                    foreach (string r in replaceKeys)
                    {
                        this.instanceKeys.Remove(r);
                    }
                }

                //skip the clones inserted after the elements
                if (dataTable.Rows.Count > 1)
                {
                    // With n rows, n-1 clones now sit right after the templates and take positions
                    // currentCount+1 to currentCount+n-1, so both bounds move past them. E.g.
                    // three matching positions give count 4; if position 1 returns 3 rows,
                    // currentCount becomes 4 and count 6, so the loop next handles the former
                    // positions 2 and 3, now at 4 and 5. This relies on the clones being
                    // same-named siblings counted by the positional predicate.
                    currentCount += dataTable.Rows.Count - 1;
                    count += dataTable.Rows.Count - 1;
                }
                currentCount++;
            }
        }

        /// <summary>
        /// CreateElement - Creates new Element to be added to a desired xml path
        /// </summary>
        /// <param name="element">Element Node Containing The Element to be Created</param>
        /// <param name="parent">Parent to add the element to</param>
        /// <returns>element created</returns>
        private XmlElement CreateElement(XmlNode element, XmlNode parent) 
		{
			XmlNode elementName = element.SelectSingleNode("Name");
			XmlElement elementCreated = null;
			XmlDocument xmlDoc = null;

			if (parent is XmlDocument)
				xmlDoc = (XmlDocument)parent;
			else 
				xmlDoc = parent.OwnerDocument;

			// A prefixed name takes its namespace from namespaceMgr; attributes are created
			// without a namespace.
			int index = elementName.InnerText.IndexOf(":");
			if (index >= 0)
				elementCreated = xmlDoc.CreateElement(elementName.InnerText, namespaceMgr.LookupNamespace(elementName.InnerText.Substring(0, index)));
			else
				elementCreated = xmlDoc.CreateElement(elementName.InnerText);

			XmlNodeList attributes = element.SelectNodes("Attribute");
			foreach (XmlNode attribute in attributes) 
			{
				XmlNode attName = attribute.SelectSingleNode("Name");
				XmlNode attValue = attribute.SelectSingleNode("Value");
				XmlAttribute att = null;

				if (parent is XmlDocument)
					att = ((XmlDocument)parent).CreateAttribute(attName.InnerText);
				else
					att = parent.OwnerDocument.CreateAttribute(attName.InnerText);
				att.Value = attValue.InnerText;

				elementCreated.Attributes.Append(att);
			}

			return elementCreated;
		}

        /// <summary>
        /// ExecuteSQL - runs the sql statement and returns the tuples returned to the calling function
        /// </summary>
        /// <param name="sql">Xml Sql data containing the database sql call</param>
        /// <returns>data table of the result</returns>
        private DataTable ExecuteSQL(XmlNode sql) 
		{
			DataTable result = null;
			if (sql != null) 
			{
				// A non-blank storedProcedure attribute selects the procedure path; otherwise the
				// element text is run as SQL.
				if (sql.Attributes["storedProcedure"] != null && sql.Attributes["storedProcedure"].Value.Trim() != "")
				{
					//PREPARE STATEMENT TO PASS TO STORED PROC
					string procName = sql.Attributes["storedProcedure"].Value;
					ArrayList parameters = new ArrayList();

					XmlNodeList parms = sql.SelectNodes("Parameter");
					foreach (XmlNode parm in parms)
					{
						if (!(parm.Attributes["name"] != null && parm.Attributes["name"].Value.Trim() != "" && parm.Attributes["type"] != null && parm.Attributes["type"].Value.Trim() != ""))
							throw new XmlException("Please Specify the name and type attributes of the Stored Procedure Parameter for Stored Procedure " + procName);
						string parmName = parm.Attributes["name"].Value;

						//get size for charart if applicable
						int size = -1;
						// Size stays -1 when absent or blank, and a non-integer size is reported
						// as an XmlException.
						try
						{
							if (parm.Attributes["size"] != null && parm.Attributes["size"].Value.Trim() != "")
								size = Int32.Parse(parm.Attributes["size"].Value);
						}
						catch (Exception)
						{
							throw new XmlException("Please Specify an Integer for the Size of the Parameter " + parmName + " in Stored Procedure " + procName );
						}
						object parmValue = parm.InnerText;
						

						//if the parmValue is a database key that will later be set up
						if (parm.InnerText.StartsWith("@") && parm.InnerText.EndsWith("@"))
						{
							// A value written as @name@ is looked up in the key table first, then
							// in the instance keys, and becomes DBNull when neither has it.
							// Replace drops every @, not only the outer pair.
							if (hash.ContainsKey(parm.InnerText.Replace("@", "")))
								parmValue = hash[parm.InnerText.Replace("@", "")];
							else if (instanceKeys.ContainsKey(parm.InnerText.Replace("@", "")))
								parmValue = instanceKeys[parm.InnerText.Replace("@", "")];
							else
								parmValue = DBNull.Value;
						}


						//convert data to the stored procedure parm type
						try
						{
							// DBNull values skip conversion and are passed as they are. "decimal"
							// parses to a double. A string parameter without a positive size takes
							// its value's length, e.g. "abc" gives 3.
							if (parmValue != null && !parmValue.Equals(DBNull.Value))
							{
								switch (parm.Attributes["type"].Value.ToLower())
								{
									case "integer":
										parmValue = Int32.Parse(parmValue + "");
										break;
									case "decimal":
										parmValue = Double.Parse(parmValue + "");
										break;
									case "datetime":
										parmValue = DateTime.Parse(parmValue + "");
										break;
									case "string":
										parmValue = parmValue + "";
										if (size <= 0)
											size = (parmValue + "").Length;
										break;
									default:
										throw new XmlException("Type of Parameter must be one of integer, decimal, Datetime, string for Parameter " + parmName + " in Stored Procedure " + procName );
								}
							}
						}
						catch (XmlException e)
						{
							// Rethrown so the general handler below does not replace the
							// unsupported-type message with a conversion message.
							throw e;
						}
						catch (Exception)
						{
							throw new XmlException("Could Not Convert " + parmValue + " to a " + parm.Attributes["type"].Value + " for Parameter " + parmName + " in Stored Procedure " + procName );
						}

						Parameter p = new Parameter(parmName, parmValue);
						p.Direction = ParameterDirection.Input;
						p.Size = size;
						parameters.Add(p);
					}

					// Only the first table of the returned set is used.
					DataSet ds = db.CallProcedureDataSet(procName, parameters);

					result = ds.Tables[0];

				} 
				else 
				{
					//HANDLE SQL
					ArrayList parameters = new ArrayList();
					// @key@ placeholders are resolved and bound into parameters before the command
					// runs.
					string dataCommand = ParseSQL(sql.InnerText, parameters);
					
					result = new DataTable();
					db.GetDataTable("", dataCommand, parameters, result);
				}
			} 
			return result;
		}

        /// <summary>
        /// ParseSQL - FIND Instance keys and replace them with parameters that hold the actual values provided by the instance
        /// </summary>
        /// <param name="configCommand">Sql to be parsed</param>
        /// <param name="parameters">Receives the parameters of the formatted sql</param>
        /// <returns>formatted sql</returns>
        private string ParseSQL(string configCommand, ArrayList parameters) 
		{
			string dataCommand = configCommand;
			int backOffset = -1, placeOffset = 0;
			string key;

			do 
			{

				// Scans for @key@ pairs, checking the key table before the instance keys. A
				// placeholder with no value in either stays in the text, and an unpaired @ ends
				// the scan.
				placeOffset = dataCommand.IndexOf("@", placeOffset);
				if (placeOffset >= 0)
				{
					backOffset = dataCommand.IndexOf("@", placeOffset + 1);
					if (backOffset >= placeOffset + 1)
					{
						key = dataCommand.Substring(placeOffset + 1, backOffset-placeOffset-1);
						string val = null;
						if (hash.Contains(key))
							val = hash[key] + "";
						else if (instanceKeys.Contains(key))
							val = instanceKeys[key] + "";

						
						if (val != null) 
						{
							dataCommand = Parameter.Bind(dataCommand, "@" + key + "@", val, parameters);
						}
						// Moves just past the opening @, so the closing @ of an unresolved pair is
						// tried as the opening of the next. In "@x@ and @y@" with x unknown, " and
						// " is tried as a key before @y@ is reached.
						placeOffset++;
					}
					else
						break;
				} 
				else
				{
					break;
				}


			} while (placeOffset >= 0 && placeOffset < dataCommand.Length);

			return dataCommand;
		}

        /// <summary>
        /// ParseMap - Wades through the rows returned from the database and maps the data the the attributes provided
        ///  in the Map Node
        /// </summary>
        /// <param name="map">Map Xml Node</param>
        /// <param name="parent">Current Parent of the map</param>
        /// <param name="dr">The Row being processed</param>
        /// <param name="count">The Number of Rows returned From the Sql Statement</param>
        private void ParseMap(XmlNode map, XmlNode parent, DataRow dr, int count) 
		{
			XmlNode element = map.SelectSingleNode("Element");
			XmlAttribute typeAttrib = element.Attributes["type"];
			string type = null;
			string format = null;

			// format is read only when a type is given, and only the Date type uses it.
			if (typeAttrib != null) 
			{
				type = typeAttrib.Value;
				XmlAttribute formatAttrib = element.Attributes["format"];
				if (formatAttrib != null)
					format = formatAttrib.Value;
			}
			
			XmlNodeList values = map.SelectNodes("Value");

			string line = "";
			// Values build the text in order. Constant and column values append, while AddDate,
			// DBKey, Count and CurrentDateTime replace everything built so far. E.g. Constant
			// "ID-" followed by a column holding 7 gives "ID-7".
			foreach (XmlNode value in values) 
			{
				XmlAttribute app = value.Attributes["appendSpaces"];
				if (app != null) 
				{
					int numSpaces = 0;
					// A non-numeric appendSpaces leaves the count at 0, and the spaces go before
					// this value.
					int.TryParse(app.Value, out numSpaces);

					for (int index = 0; index < numSpaces; index++)
						line += " ";
				}


				XmlAttribute typeValue = value.Attributes["type"];
				if (typeValue != null) 
				{
					switch (typeValue.Value) 
					{
						case "Constant":
							line += value.InnerText;
							break;
						case "AddDate":
							line = AddDate(value.SelectSingleNode("AddDate"),parent, dr) + "";
							break;
						case "DBKey":
							// A missing key leaves the text unchanged.
							if (hash.ContainsKey(value.InnerText))
								line = hash[value.InnerText] + "";
							break;
						case "Count":
							line = count + "";
							break;
						case "CurrentDateTime":
							line = DateTime.Now.ToString();
							break;
						default:
							// A DBNull column appends an empty string.
							line += dr[value.InnerText];
							break;
					}
				} 
				else
					line += dr[value.InnerText];
			}
			RecursiveParseMap(parent, element.InnerText, line, type, format);
		}

        /// <summary>
        /// AddDate - Gets the current date and adds Specific Data to it based on the file properties add clause
        /// </summary>
        /// <param name="addDate">AddDate Node Containing All Addition Properties</param>
        /// <param name="parent">The Parent Of the Addition</param>
        /// <param name="dr">Data Row Being Processed</param>
        /// <returns>the date with all additions</returns>
        private DateTime AddDate(XmlNode addDate, XmlNode parent, DataRow dr) 
		{
			XmlNode source = addDate.SelectSingleNode("Source");
			XmlAttribute typeSource = source.Attributes["type"];
			string strDateTime = "";

			
			if (typeSource != null) 
			{
				string type = typeSource.Value;
				switch(type) 
				{
					case "Constant":
						strDateTime = source.InnerText;
						break;
					case "Template":
						strDateTime = parent.SelectSingleNode(source.InnerText, namespaceMgr).InnerText;
						break;
					case "DBKey":
						// A missing key yields an empty string, which DateTime.Parse rejects.
						strDateTime = hash[source.InnerText] + "";
						break;
					case "InstanceKey":
						strDateTime = instanceKeys[source.InnerText] + "";
						break;
					default:
						strDateTime = dr[source.InnerText] + "";
						break;

				}
			} 
			else 
				strDateTime = dr[source.InnerText] + "";

			// Parsed with the current culture's formats.
			DateTime date = DateTime.Parse(strDateTime);

			XmlNodeList adds = addDate.SelectNodes("Add");

			// Adds apply in document order, and unknown types are ignored. Seconds to Days accept
			// fractions, e.g. Days 1.5 adds 36 hours; Months and Years need whole numbers.
			foreach (XmlNode add in adds) 
			{
				XmlAttribute addAtt = add.Attributes["type"];
				if (addAtt != null) 
				{
					string type = addAtt.Value;
					switch(type) 
					{
						case "Seconds":
                            date = date.AddSeconds(Double.Parse(add.InnerText));
							break;
						case "Minutes":
                            date = date.AddMinutes(Double.Parse(add.InnerText));
							break;
						case "Hours":
                            date = date.AddHours(Double.Parse(add.InnerText));
							break;
						case "Days":
                            date = date.AddDays(Double.Parse(add.InnerText));
							break;
						case "Months":
							date = date.AddMonths(Int32.Parse(add.InnerText));
							break;
						case "Years":
							date = date.AddYears(Int32.Parse(add.InnerText));
							break;
					}
				}
			}

			return date;
		}

        /// <summary>
        /// RecursiveParseMap - Finds the location in the xml document to set the data to based on the xpath and sets it wilt the data provided
        /// </summary>
        /// <param name="parent">Parent the data will be mapped to</param>
        /// <param name="xpath">Xpath to where the data will be set in the xml document</param>
        /// <param name="data">The Data that will be set in the xml document</param>
        /// <param name="type">Type of data being set(Data Element could either be a string or date)</param>
        /// <param name="format">If the type is a date, the format is represents the date format to set</param>
        private void RecursiveParseMap(XmlNode parent, string xpath, string data, string type, string format) 
		{
			// Walks the path one step per "/", taking the first match at each step, and the
			// exception names the failing step. A "/" inside a predicate also splits the path.
			int offset = xpath.IndexOf("/");
			if (offset < 0) 
			{
				XmlNode child = parent.SelectSingleNode(xpath, namespaceMgr);
				if (child == null) 
				{
					throw new XmlExceptionHandler("Invalid xpath: " + xpath);
				}

				if (type != null) 
				{
					switch(type) 
					{
						case "Date":
							// For Date, blank data leaves the node's text untouched; other data is
							// parsed and rewritten with format.
							if (data != null && data.Trim() != "") 
							{
								DateTime date = DateTime.Parse(data);
								child.InnerText = date.ToString(format);
							}
							break;
						default:
							child.InnerText = data;
							break;
					}
				} 
				else
					child.InnerText = data;
			} 
			else 
			{
				string nextXpath = xpath.Substring(0, offset);

				XmlNode child = parent.SelectSingleNode(nextXpath, namespaceMgr);
				if (child != null)
					RecursiveParseMap(child, xpath.Substring(offset + 1), data, type, format);
				else
					throw new XmlExceptionHandler("Invalid xpath: " + nextXpath);
			}
		}

        /// <summary>
        /// ParseConditional - Parses the Conditional based on a database value and the value provided in the mapper
        /// </summary>
        /// <param name="conditional">Conditional Node</param>
        /// <param name="parent">Parent of the Conditional</param>
        /// <param name="dr">Data Row to be processed</param>
        /// <param name="count">number of rows counted</param>
        private void ParseConditional(XmlNode conditional, XmlNode parent, DataRow dr, int count) 
		{
			bool conditionPassed = false;
			XmlNode ifNode = conditional.SelectSingleNode("if");
			if (ifNode != null) 
			{
				string type = "if";
				XmlAttribute typeAtt = ifNode.Attributes["type"];
				if (typeAtt != null)
					type = typeAtt.Value.ToLower();

				XmlNodeList columnNodes = ifNode.SelectNodes("Column");
				for (int index = 0; index < columnNodes.Count; index++) 
				{
					object[] values = GetConditionalValues(columnNodes.Item(index), parent, dr);

					XmlAttribute attType = columnNodes.Item(index).Attributes["type"];
					// type="!" negates the test. The same attribute selects the value source in
					// GetConditionalValues, so a negated column always compares a row column with
					// its value attribute, which it then requires. A null or DBNull value fails
					// MeetsConditional and so passes a negated test.
					bool isNot = (attType != null && attType.Value.Equals("!"));
					//if it passes the conditional test
					if ((!isNot && MeetsConditional(values[0],values[1] + "")) || (isNot && !MeetsConditional(values[0],values[1] + ""))) 
					{
						// Without type "and", the first passing column selects this branch. With
						// "and", the first failing column rejects the branch, and it runs only
						// after the last column passes. A branch with no Column nodes never
						// passes.
						if (!type.Equals("and")) 
						{
							// Running the if branch also applies the Drop paths of every elseif
							// and of the else.
							SelectConditional(ifNode, conditional.SelectNodes("elseif"), null, conditional.SelectSingleNode("else"), null, parent, dr, count);
							conditionPassed = true;
							break;
						}
					} 
					else 
					{
						if (type.Equals("and")) 
						{
							conditionPassed = false;
							break;
						}
					}

					if (type.Equals("and") && index == columnNodes.Count - 1) 
					{
						SelectConditional(ifNode, conditional.SelectNodes("elseif"), null, conditional.SelectSingleNode("else"), null, parent, dr, count);
						conditionPassed = true;
						break;
					}
				}
			}
			if (!conditionPassed) 
			{
				XmlNodeList elseIfNodes = conditional.SelectNodes("elseif");
				foreach (XmlNode elseIfNode in elseIfNodes) 
				{
					// Stops after the first elseif that passes.
					if (conditionPassed) 
						break;


					string type = "elseif";
					XmlAttribute typeAtt = elseIfNode.Attributes["type"];
					if (typeAtt != null)
						type = typeAtt.Value.ToLower();

					XmlNodeList columnNodes = elseIfNode.SelectNodes("Column");
					for (int index = 0; index < columnNodes.Count; index++) 
					{
						

						object[] values = GetConditionalValues(columnNodes.Item(index), parent, dr);

						XmlAttribute attType = columnNodes.Item(index).Attributes["type"];
						bool isNot = (attType != null && attType.Value.Equals("!"));
						//if it passes the conditional test
						if ((!isNot && MeetsConditional(values[0],values[1] + "")) || (isNot && !MeetsConditional(values[0],values[1] + ""))) 
						{
							if (!type.Equals("and")) 
							{
								// The matched elseif is excluded from the drops by its id, so
								// every elseif needs an id attribute once any elseif is selected.
								// The Drop paths of the if and of the else are applied as well.
								SelectConditional(elseIfNode, conditional.SelectNodes("elseif"), elseIfNode.Attributes["id"].Value, conditional.SelectSingleNode("if"), conditional.SelectSingleNode("else"), parent, dr, count);
								conditionPassed = true;
								break;
							}
						} 
						else 
						{
							if (type.Equals("and")) 
							{
								conditionPassed = false;
								break;
							}
						}

						if (type.Equals("and") && index == columnNodes.Count - 1) 
						{	
							SelectConditional(elseIfNode, conditional.SelectNodes("elseif"), elseIfNode.Attributes["id"].Value, conditional.SelectSingleNode("if"), conditional.SelectSingleNode("else"), parent, dr, count);
							conditionPassed = true;
							break;
						}
					}
				}
			}

			if (!conditionPassed) 
			{
				XmlNode elseNode = conditional.SelectSingleNode("else");
				if (elseNode != null) 
				{
					// Only Map and Mapping run under else, and a nested Conditional there is
					// ignored. The else node's own Drop paths are never applied; the if and every
					// elseif have theirs applied below.
					XmlNodeList mapOrMappings = elseNode.ChildNodes;
					foreach (XmlNode mapOrMapping in mapOrMappings) 
					{
						switch(mapOrMapping.Name) 
						{
							case "Map":
								ParseMap(mapOrMapping, parent, dr, count);
								break;
							case "Mapping":
								ParseMapping(mapOrMapping, parent);
								break;
						}
					}
				}


				if (ifNode != null)
				{ 
					XmlNodeList drops = ifNode.SelectNodes("Drop");
					foreach(XmlNode drop in drops)
					{
						XmlNode dropped = ParseXPath(drop.InnerText, parent);
						if (dropped != null) {
							// An attribute has no ParentNode, so it is removed through its owner
							// element.
							if (dropped is XmlAttribute)
								((XmlAttribute)dropped).OwnerElement.RemoveAttributeNode((XmlAttribute)dropped);
							else
								dropped.ParentNode.RemoveChild(dropped);
						}
					}
				}
				XmlNodeList elseIfNodes2 = conditional.SelectNodes("elseif");
				foreach (XmlNode elseIfNode in elseIfNodes2) 
				{
					XmlNodeList drops = elseIfNode.SelectNodes("Drop");
					foreach(XmlNode drop in drops)
					{
						XmlNode dropped = ParseXPath(drop.InnerText, parent);
						if (dropped != null) {
							if (dropped is XmlAttribute)
								((XmlAttribute)dropped).OwnerElement.RemoveAttributeNode((XmlAttribute)dropped);
							else
								dropped.ParentNode.RemoveChild(dropped);
						}
					}
				}
			}
		}

        /// <summary>
        /// GetConditionalValues - Get Values to be evaluated based on their types defined by the xml mapper
        /// </summary>
        /// <param name="column">Column Node</param>
        /// <param name="parent">Parent of the Column Node</param>
        /// <param name="dr">The Data Row being processed</param>
        /// <returns>array of values to be evaluated</returns>
        private object[] GetConditionalValues(XmlNode column, XmlNode parent, DataRow dr) 
		{
			object[] values = new object[2];

			XmlAttribute colType = column.Attributes["type"];
			XmlAttribute valAtt = column.Attributes["value"];

			// Instance compares text at a path under parent with the value attribute. Instance-DB
			// compares a row column with text at the path given in value. DBKey compares a key
			// table entry with value. Any other type requires a value attribute. Without a type
			// the value is optional.
			if (colType != null) 
			{
				switch(colType.Value) 
				{
					case "Instance":
						values[0] = parent.SelectSingleNode(column.InnerText, namespaceMgr).InnerText;
						if (valAtt != null)
							values[1] = valAtt.Value;
						break;
					case "Instance-DB":
						values[0] = dr[column.InnerText];
						values[1] = parent.SelectSingleNode(valAtt.Value, namespaceMgr).InnerText;
						break;
					case "DBKey":
						values[0] = hash[column.InnerText];
						if (valAtt != null)
							values[1] = valAtt.Value;
						break;
					default:
						values[0] = dr[column.InnerText];
						values[1] = valAtt.Value;
						break;
				}
			} 
			else 
			{
				values[0] = dr[column.InnerText];
				if (valAtt != null)
					values[1] = valAtt.Value;
			}
			return values;
		}

        /// <summary>
        /// SelectConditional - Execute the Contents of the conditional based on its evaluation
        /// </summary>
        /// <param name="ifNode">If Node</param>
        /// <param name="toDrops">Nodes that should not be dropped</param>
        /// <param name="idNotDrop">Node id that should not be dropped</param>
        /// <param name="toDrop1">Node to Drop during the if process</param>
        /// <param name="toDrop2">Node to Drop if the else is process</param>
        /// <param name="parent">Parent of the mapping</param>
        /// <param name="dr">Current Data Row being processed</param>
        /// <param name="count">Number of rows</param>
        private void SelectConditional(XmlNode ifNode, XmlNodeList toDrops, string idNotDrop, XmlNode toDrop1, XmlNode toDrop2, XmlNode parent, DataRow dr, int count) 
		{
			XmlNodeList mapOrMappings = ifNode.ChildNodes;
			foreach (XmlNode mapOrMapping in mapOrMappings) 
			{
				switch(mapOrMapping.Name) 
				{
					case "Map":
						ParseMap(mapOrMapping,parent,dr, count);
						break;
					case "Mapping":
						ParseMapping(mapOrMapping, parent);
						break;
					case "Conditional":
						ParseConditional(mapOrMapping, parent, dr, count);
						break;
				}
			}
			foreach (XmlNode toDrop in toDrops) 
			{
				XmlAttribute id = toDrop.Attributes["id"];
				if (idNotDrop != null && id.Value.Equals(idNotDrop))
					continue;

				XmlNodeList drops = toDrop.SelectNodes("Drop");
				foreach(XmlNode drop in drops)
				{
					XmlNode dropped = ParseXPath(drop.InnerText, parent);
					if (dropped != null) {
						if (dropped is XmlAttribute)
							((XmlAttribute)dropped).OwnerElement.RemoveAttributeNode((XmlAttribute)dropped);
						else
							dropped.ParentNode.RemoveChild(dropped);
					}
				}
			}
			if (toDrop1 != null) 
			{
				XmlNodeList drops = toDrop1.SelectNodes("Drop");
				foreach(XmlNode drop in drops)
				{
					XmlNode dropped = ParseXPath(drop.InnerText, parent);
					if (dropped != null) {
						if (dropped is XmlAttribute)
							((XmlAttribute)dropped).OwnerElement.RemoveAttributeNode((XmlAttribute)dropped);
						else
							dropped.ParentNode.RemoveChild(dropped);
					}
				}
			}
			if (toDrop2 != null) 
			{
				XmlNodeList drops = toDrop2.SelectNodes("Drop");
				foreach(XmlNode drop in drops)
				{
					XmlNode dropped = ParseXPath(drop.InnerText, parent);
					if (dropped != null) {
						if (dropped is XmlAttribute)
							((XmlAttribute)dropped).OwnerElement.RemoveAttributeNode((XmlAttribute)dropped);
						else
							dropped.ParentNode.RemoveChild(dropped);
					}
				}
			}
		}

        /// <summary>
        /// MeetsConditional - Check to see if the object obj equals the string val
        /// </summary>
        /// <param name="obj">First param</param>
        /// <param name="val">Second Param</param>
        /// <returns>true, if they are equal - else false</returns>
        private bool MeetsConditional(object obj, string val) 
		{
			bool result;
			if (obj == null || obj.Equals(DBNull.Value))
				return false;
			result = false;
			// An empty or missing expected value matches any non-null entry. Otherwise the
			// comparison is exact ordinal text of ToString(), so a decimal 1.50 renders "1.50" and
			// does not match "1.5".
			if (val != null && !val.Equals(""))
			{
				if (obj.ToString().Equals(val))
					result = true;
			} 
			else 
				result = true;

			return result;
		}

        /// <summary>
        /// ParseXpath - Parse Xpath and retrieve the Xml Node from the parent based on the Xpath
        /// </summary>
        /// <param name="xpath">X-path to be translate</param>
        /// <param name="parent">Parent that the xpath is based off of</param>
        /// <returns>XmlNode returned by XPATH Translation</returns>
        private XmlNode ParseXPath(string xpath, XmlNode parent) 
		{
			if (xpath != null) 
			{
				// Leading "./" and "../" are consumed here, and "../" moves to parent.ParentNode.
				// Other steps are resolved one at a time up to the first "/". A leading "/" is not
				// split, so the whole path goes to SelectSingleNode. E.g. "../Header/Code" from an
				// Item goes to its parent, then Header, then Code. A null path returns the node
				// reached.
				if (xpath.StartsWith("."))
				{
					if (xpath.StartsWith(".."))
					{
						string nxpath = null;
						if(xpath.Length > 3)
							nxpath = xpath.Substring(3);
						return ParseXPath(nxpath, parent.ParentNode);
					}
					else
					{
						string nxpath = null;
						if(xpath.Length > 2)
							nxpath = xpath.Substring(2);
						return ParseXPath(nxpath, parent);
					}

				}
				else
				{
					int slash = xpath.IndexOf("/");
					string localElement = xpath;
					string nxpath = null;
					if( slash > 0 ) 
					{
						localElement = xpath.Substring(0, slash);
						if(xpath.Length > slash+1)
							nxpath = xpath.Substring(slash+1);
					}
					XmlNode current = parent.SelectSingleNode(localElement, namespaceMgr);
					return ParseXPath(nxpath, current);
				}

			} 
			else 
				return parent;
		}
    }
}
