using System;
using System.Collections;
using System.Data;
using System.Xml;
using System.Globalization;
using Node.Lib.Data;

namespace Node.Xml
{

	/// <summary>
	/// This class is used to populate database tables from data in the 
	/// Xml.&nbsp;
	/// </summary>
	public class XmlDataPopulator
	{
		
		#region Private Instance Variables
		private string success = "SUCCESS";
		
		private string tableName;
		private string tableNameColumnName;
		private string columnNameColumnName;
		private string lastUsedColumnName;
		
		private string mapper;
		private DBAdapter db;
		private bool hasPrimaryIdentityTable;
		
		private XmlDocument xmlInstance;
		private XmlNamespaceManager namespaceMgr;
		private Hashtable instanceKeys;
		private Hashtable dbKeys;
		#endregion

		#region Constructors
		/// <summary>
		/// This is the default XmlDataPopulator Constructor.&nbsp;
		///
		/// @param mappingFile the XML Mapping script used to populate
		/// the database tables.
		/// @param xmlInstance the Xml Instance values used in populating the database tables.
		/// </summary>
		public XmlDataPopulator(string mappingFile, XmlDocument xmlInstance)
		{
			mapper = mappingFile;			
			this.xmlInstance = xmlInstance;
		}
		#endregion
		
		#region Public Properties
		/// <summary>
		/// This property is used to set the DBAdapter that is used to interface with
		/// the database.
		///
		/// @return the DBAdapter used to interface with the database.
		/// @param value the DBAdapter that is used to interface with the database.
		/// </summary>
		public DBAdapter DB 
		{
			set 
			{
				if (value != null)
					db = value;
				else
					throw new XmlExceptionHandler("Invalid Database Object");
			}
			
			get 
			{
				return db;
			}
		}

		/// <summary>
		/// This property is used to access the key value pairs that consists
		/// of both the key value pairs associated with the current instance
		/// and the database key pairs that are created through the populating
		/// the database tables.
		///
		/// @return the key value pairs associated with the instance and the 
		/// values that were created while populating the database tables.
		/// </summary>
		public Hashtable KeyValuePairs 
		{
			get 
			{
				return instanceKeys;
			}
		}
		
		/// <summary>
		/// This property is used to get or set the status string that
		/// is returned when the conversion succeeds.
		///
		/// @return the success status string
		/// @param value the status string that represents a successful conversion.
		/// </summary>
		public string SUCCESS
		{
			get
			{
				return success;
			}
			set
			{
				success = value;
			}
		}
		#endregion

		#region Convert Method
		///<summary>
		///This method is used to perform the conversion of the XML document into
		///the database tables.&nbsp;The XML instance and Mapping scripts
		///are used to populate the tables within one transaction.
		///</summary>
		///<returns>
		///Returns the success status string, or the error text if the mapping failed
		///and the transaction was rolled back.
		///</returns>
		public string Convert()
		{
			string status = String.Empty;
			try
			{
				// Clone the instance just in case we are going to modify it
				// NOTE: This works around an XPath problem with default namespaces.
				string clonedInstance = xmlInstance.OuterXml.Replace(" xmlns=\"\"", "").Replace("xmlns=", "xmlns:xxxyyyzzz=");
				// The caller's document is left untouched. The field now holds the rewritten copy,
				// so a later Convert rewrites that copy again.
				xmlInstance = new XmlDocument();
				xmlInstance.LoadXml(clonedInstance);
			
				XmlDocument xmlMapper = new XmlDocument();
				xmlMapper.LoadXml(mapper);
				// Initialize may create the adapter from the DataSource, so it must run before
				// BeginTransaction. A failure status returns before any transaction is opened,
				// though the finally block still closes an adapter that exists.
				status = Initialize(xmlMapper);
				if (!status.Equals(SUCCESS))
					return status;

				// Every mapping runs in this one transaction. Any exception below rolls all of
				// them back, and the exception text, stack trace included, becomes the returned
				// status.
				db.BeginTransaction();
				XmlNodeList list = xmlMapper.SelectNodes("/MappingScript/Mapping");
				if (list != null && list.Count > 0)
				{
					for (int i = 0; i < list.Count; i++)
					{
						// Parses the mapping for the root node of the instance

						ParseMapping(list.Item(i), xmlInstance);
					}
				}
				db.CommitTransaction();
				status = SUCCESS;
			}
			catch( XmlException e )
			{
				if( db != null )
					db.RollbackTransaction();
				status = e.ToString();				
			}
			catch (Exception e) 
			{
				if( db != null )
					db.RollbackTransaction();
				status = e.ToString();
			}
			finally 
			{
				if( db != null )
					db.Close();
			}
			return status;
		}
		#endregion

		#region SetKeyValues Method
		///<summary>
		///This method is used to set the instance values in to the keystore
		///so that the users can transfer data from one instance directly to 
		///the mapping without having to persist it first.
		///</summary>
		///<param name="hashValues">Hashtable of key value pairs to be set into the instance keystore.</param>
		public void SetKeyValuePairs(Hashtable hashValues)
		{
			// The caller's table is kept by reference, so keys added and removed during Convert
			// change it, and KeyValuePairs returns the same object.
			if(hashValues != null)
				instanceKeys = hashValues;
			else
				instanceKeys = new Hashtable();
		}
		#endregion

		#region Initialization Methods		
		///<summary>
		///This method is used to initalize certain values for when the mapping script and xml instance
		///are initalized.&nbsp;
		///</summary>
		///<param name="mappingDoc">XML instance mapping script</param>
		///<returns>
		///Success if everything initialized and falure if an error occurs.
		///</returns>
		private string Initialize(XmlDocument mappingDoc) 
		{
			// Keys preset through SetKeyValuePairs survive, while database keys start empty on
			// each Convert.
			if (instanceKeys == null)
				instanceKeys = new Hashtable();
			dbKeys = new Hashtable();
			
			namespaceMgr = XmlUtility.GetNamespaceManager(xmlInstance);
			
			string status = "";
			// Load MetaData
			XmlNode metaData = mappingDoc.SelectSingleNode("/MappingScript/MetaData");
			if (metaData != null) 
			{
				InitializeMetaData(metaData);
			}
			
			// Load Variables
			XmlNode variable = mappingDoc.SelectSingleNode("/MappingScript/Variable");
			if (variable != null) 
			{				
				InitializeVariables(variable);
			}
				
			// Load DataSource
			XmlNode dataSource = mappingDoc.SelectSingleNode("/MappingScript/DataSource");
			if (dataSource != null) 
			{
				string dataSourceStatus = InitializeDataSource(dataSource);
				if (dataSourceStatus.Equals(SUCCESS)) 
				{
					status = InitializePrimaryKeyIdentity(mappingDoc);
				}
				else
					status = dataSourceStatus;
			}
			else {
				// With no DataSource, the adapter must have been set through DB before Convert.
				status = InitializePrimaryKeyIdentity(mappingDoc);
			}
			return status;
		}
		
		///<summary>
		///This method initializes the static metadata within the mapping script.
		///</summary>
		///<param name="metaData">XmlNode containing metadata</param>
		private void InitializeMetaData(XmlNode metaData) 
		{
			// Load MetaData/Namespaces/NameValues
			XmlNodeList nameValuesPairs = metaData.SelectNodes("Namespaces/NameValues");
			foreach (XmlNode pair in nameValuesPairs) 
			{
				XmlNode namespaceName = pair.SelectSingleNode("Name");
				XmlNode namespaceValue = pair.SelectSingleNode("Value");
				// A prefix the manager already knows keeps its URI, so the mapping script cannot
				// override it. Name and Value are both required.
				if (namespaceMgr.LookupNamespace(namespaceName.InnerText) == null) namespaceMgr.AddNamespace(namespaceName.InnerText, namespaceValue.InnerText);
			}
		}

		///<summary>
		///This method initializes the variables within the mapping script.
		///</summary>
		///<param name="variable">XmlNode containing variables</param>
		private void InitializeVariables(XmlNode variable) 
		{
			// Load Variables/Key
			XmlNodeList keys = variable.SelectNodes("Key");
			foreach (XmlNode key in keys) 
			{
				XmlAttribute nameAttribute = key.Attributes["name"];
				// A key already present, for example from SetKeyValuePairs, keeps its value, so
				// script variables act as defaults. Among duplicate names in the script, the first
				// wins.
				if (nameAttribute != null && !instanceKeys.ContainsKey(nameAttribute.Value)) 
				{
					instanceKeys.Add(nameAttribute.Value, key.InnerText);
				}
			}
		}

		///<summary>
		///This method initializes the database adapter.
		///</summary>
		///<param name="dataSource">XmlNode containing the database connection information.</param>
		private string InitializeDataSource(XmlNode dataSource) {
			string status = "";
			XmlAttribute providerName = dataSource.Attributes["providerName"];
			if (providerName != null) 
			{
				XmlNode value = dataSource.SelectSingleNode("Value");
				if (value != null) 
				{
					// An adapter set through DB takes precedence, and the DataSource then only has
					// to carry a providerName and a Value.
					db = (db == null)?new DBAdapter(providerName.Value, value.InnerText):db;
					status = SUCCESS;
				}
				else
					status = "No DataSource Value Found";
			}
			else 
			{
				status = "No DataSource Name Found";
			}
			return status;
		}
		
		///<summary>
		///This method initializes the primary key identity table.
		///</summary>
		///<param name="xmlMapper">Xml Mapping Document</param>
		private string InitializePrimaryKeyIdentity(XmlDocument xmlMapper) 
		{
			string status = "";
			XmlNode primaryKeyIdentityTable = xmlMapper.SelectSingleNode("/MappingScript/PrimaryKeyIdentityTable");
			if (primaryKeyIdentityTable != null) 
			{
				// Once the table is declared, all four child elements are required; a missing one
				// throws, and Convert returns the exception text.
				tableName = primaryKeyIdentityTable.SelectSingleNode("TableName").InnerText;
				tableNameColumnName = primaryKeyIdentityTable.SelectSingleNode("TableColumnName").InnerText;
				columnNameColumnName = primaryKeyIdentityTable.SelectSingleNode("ColumnColumnName").InnerText;
				lastUsedColumnName = primaryKeyIdentityTable.SelectSingleNode("LastUsedColumnName").InnerText;
				hasPrimaryIdentityTable = true;
				status = SUCCESS;
			}
			else {
				hasPrimaryIdentityTable = false;
				status = SUCCESS;
			}
			return status;
		}
		#endregion

		#region Mapping Parsing Methods
		///<summary>
		///This method is used to parse the XML mapping tree.
		///</summary>
		///<param name="mapping">Mapping node to be used for the parsing</param>
		///<param name="xmlInstanceRoot">XmlNode containing the xml instance to be parsed.</param>
		private void ParseMapping(XmlNode mapping, XmlNode xmlInstanceRoot) 
		{
			if (mapping == null) return;
			
			bool needsInsert = false;
			bool needsUpdate = false;
			bool isQuery = false;
			XmlAttribute mappingType = mapping.Attributes["type"];
			if (mappingType != null) 
			{				
				// These are case-sensitive substring tests, so one type can combine flags, such as
				// "INSERT,UPDATE". QUERY takes the update path but never writes back; it only
				// exposes row keys to child mappings.
				if (mappingType.Value.Contains("QUERY")) 
				{
					isQuery = true;
					needsUpdate = true;
				}

				if (mappingType.Value.Contains("INSERT"))
					needsInsert = true;

				if (mappingType.Value.Contains("UPDATE"))
					needsUpdate = true;
			}

			XmlNodeList rootXPaths = mapping.SelectNodes("RootXPath");
			XmlNode sql = mapping.SelectSingleNode("SQL");
			if (rootXPaths != null && sql != null)
			{
				// There is one node list per RootXPath, aligned by position. The loop below runs
				// as many times as the first list has nodes. XmlNodeList.Item returns null past
				// the end, so a shorter later list yields null nodes. At least one RootXPath is
				// needed, as the first list is always indexed.
				XmlNodeList[] rootInstanceNodesList = new XmlNodeList[rootXPaths.Count];
				for (int j = 0; j < rootXPaths.Count; j++)
					rootInstanceNodesList[j] = xmlInstanceRoot.SelectNodes(rootXPaths.Item(j).InnerText, namespaceMgr);

				XmlAttribute mandatoryAttribute = mapping.Attributes["mandatory"];
				bool rootNodeNull = false;
				
				// Goes through the XmlNodeList making sure the Root XPath value objet type result 
				// is not empty.&nbsp;The Root XPath value should residue to be a list of objects
				// not containing singular element (Text) objects.
				foreach(XmlNodeList rootInstanceNodes in rootInstanceNodesList)
				{
					if (rootInstanceNodes.Count <= 0) 
					{
						rootNodeNull = true;
						break;
					}
				}
				// Alternates run only when some root list is empty and mandatory is exactly
				// "false". Each nested Mapping is applied to every node the alternate XPath
				// selects. The main loop still runs afterwards, once per node in the first list.
				if (rootNodeNull && mandatoryAttribute != null && mandatoryAttribute.Value.Equals("false")) 
				{
					XmlAttribute alternateAttribute = mapping.Attributes["alternate"];
					if (alternateAttribute != null) 
					{
						XmlNodeList mappingAlternates = mapping.SelectNodes("Mapping");
						foreach (XmlNode mappingAlternate in mappingAlternates) 
						{
							XmlNodeList xmlInstanceAlternateNodes = xmlInstanceRoot.SelectNodes(alternateAttribute.Value, namespaceMgr);
							foreach (XmlNode xmlInstanceAlternateNode in xmlInstanceAlternateNodes) 
							{
								ParseMapping(mappingAlternate, xmlInstanceAlternateNode);
							}
						}
					}
				}

				// Goes through all the XmlNodes grabbed by the root XPaths of the mapping scripts,
				// creates a table.&nbsp;Every node is iterated through in the XmlNodeLists (root
				// XPath values.
				for (int i = 0; i < rootInstanceNodesList[0].Count; i++) 
				{
					XmlNode[] rootInstanceNodes = new XmlNode[rootInstanceNodesList.Length];
					for (int j = 0; j < rootInstanceNodesList.Length; j++) 
					{
						rootInstanceNodes[j] = rootInstanceNodesList[j].Item(i);
					}
					XmlNode rootInstanceNode;
					XmlAttribute indexAttribute;
					
					// Stores all the InstanceKeys in the instanceKeys mapping.
					XmlNode instanceKeysNode = mapping.SelectSingleNode("InstanceKeys");
					if (instanceKeysNode != null) 
					{							
						XmlNodeList instanceKeyNodes = instanceKeysNode.SelectNodes("Key");
						foreach (XmlNode instanceKey in instanceKeyNodes) 
						{
							XmlAttribute nameAttribute = instanceKey.Attributes["name"];
							rootInstanceNode = rootInstanceNodes[0];				
							indexAttribute = instanceKey.Attributes["index"];
							if (indexAttribute != null) 
							{
								int index = int.Parse(indexAttribute.Value, CultureInfo.CurrentCulture);
								// An index at or above the number of root lists falls back to the
								// first node; a negative one throws.
								if (index < rootInstanceNodes.Length)
									rootInstanceNode = rootInstanceNodes[index];			
							}
							XmlNode instanceKeyElement = rootInstanceNode.SelectSingleNode(instanceKey.InnerText, namespaceMgr);
							// A key whose XPath matches nothing is not set, so placeholders naming
							// it stay unresolved.
							if (instanceKeyElement != null) instanceKeys.Add(nameAttribute.Value, instanceKeyElement.InnerText);
						}
					}
					
					// Execute the sql to retrieve the normal result of the table
					DataTable result = ExecuteSQL(sql);				

					XmlNodeList mappingChildren = mapping.ChildNodes;
					// An UPDATE-only mapping whose query returns no rows, or an INSERT-only
					// mapping whose query returns rows, does nothing for this node, child mappings
					// included.
					if (needsUpdate && result.Rows.Count > 0) 
					{
						// Goes through the results with the use of the data row object
						// seeing that all the values will go into the table.
						foreach(DataRow row in result.Rows) 
						{
							XmlAttribute keys = sql.Attributes["keys"];
							if (keys != null) 
							{
								// Key column names are split on commas without trimming, so "A, B"
								// looks up a column named " B". Row values are exposed as database
								// keys while this row's UpdateSQL, Map children and child mappings
								// run, and are removed afterwards. Add throws if an enclosing
								// mapping already holds the same column name.
								string[] keysArray = keys.Value.Split(',');
								if (keysArray != null) 
								{
									foreach(string keyColumn in keysArray) 
									{
										dbKeys.Add(keyColumn, row[keyColumn]);
									}
								}
							}
							DataTable updated = null;
							DataRow updatedRow = null;
							// UpdateSQL runs after the row keys are set so it can select this row
							// by them. Only its first row is written.
							XmlNode updateSql = mapping.SelectSingleNode("UpdateSQL");
							if (updateSql != null) 
							{
								updated = ExecuteSQL(updateSql);
								if (updated.Rows.Count > 0) 
									updatedRow = updated.Rows[0];
							}
							else 
							{
								updated = result;
								updatedRow = row;
							}
							foreach (XmlNode mappingChild in mappingChildren) 
							{
								// Non-element children such as comments and text have no
								// attributes, hence the null-conditional lookup.
								XmlAttribute onlyInsert = mappingChild.Attributes?["onlyInsert"];							
								switch (mappingChild.Name) 
								{
									case "Map":
										rootInstanceNode = rootInstanceNodes[0];				
										indexAttribute = mappingChild.Attributes["index"];
										if (indexAttribute != null) 
										{
											int index = int.Parse(indexAttribute.Value, CultureInfo.CurrentCulture);
											if (index < rootInstanceNodes.Length)
												rootInstanceNode = rootInstanceNodes[index];			
										}
										// onlyInsert="true" skips the child here; the insert path
										// applies it regardless.
										if (onlyInsert == null || !onlyInsert.Value.Equals("true"))
											ParseMap(mappingChild, rootInstanceNode, updatedRow);
										break;

									case "Conditional":
										rootInstanceNode = rootInstanceNodes[0];				
										indexAttribute = mappingChild.Attributes["index"];
										if (indexAttribute != null) 
										{
											int index = int.Parse(indexAttribute.Value, CultureInfo.CurrentCulture);
											if (index < rootInstanceNodes.Length)
												rootInstanceNode = rootInstanceNodes[index];			
										}
										if (onlyInsert == null || !onlyInsert.Value.Equals("true"))
											ParseConditional(mappingChild, rootInstanceNode, updatedRow);
										break;
								}
							}
							// The row is written before child mappings run, so their queries see
							// it within the transaction.
							if (!isQuery) 
							{
								if (sql.Attributes["table"] != null)
									db.UpdateDataTable(sql.Attributes["table"].Value, updated);
								else
									db.UpdateDataTable("", updated);
							}

							// Loops through all the children mapping objects of the parent.
							XmlNodeList childMappings = mapping.SelectNodes("Mapping");
							foreach (XmlNode childMapping in childMappings) 
							{
								rootInstanceNode = rootInstanceNodes[0];		
								indexAttribute = childMapping.Attributes["index"];
								if (indexAttribute != null) 
								{
									int index = int.Parse(indexAttribute.Value, CultureInfo.CurrentCulture);
									if (index < rootInstanceNodes.Length)
										rootInstanceNode = rootInstanceNodes[index];			
								}
								XmlAttribute onlyInsert = childMapping.Attributes["onlyInsert"];
								if (onlyInsert == null || !onlyInsert.Value.Equals("true"))
									ParseMapping(childMapping, rootInstanceNode);
							}
							if (keys != null) 
							{
								string[] keysArray = keys.Value.Split(',');
								if (keysArray != null) 
								{
									foreach(string keyColumn in keysArray) 
									{
										dbKeys.Remove(keyColumn);
									}
								}
							}
						}
					}
					else 
					{
						if (needsInsert && result.Rows.Count <= 0) 
						{
							XmlAttribute keys = null;
							bool canInsert = true;
							// Every root node must pass the SQL condition. A single failure skips
							// the insert, but child mappings still run, without this mapping's
							// database keys.
							foreach (XmlNode instanceNode in rootInstanceNodes) 
							{
								if (!MeetsSQLCondition(sql, instanceNode)) 
								{
									canInsert = false;
									break;
								}
							}
							if (canInsert) 
							{							
								DataTable insert = null;
								// Without InsertSQL, the empty lookup result supplies the schema
								// for the new row.
								XmlNode insertSQL = mapping.SelectSingleNode("InsertSQL");
								if (insertSQL != null)
									insert = ExecuteSQL(insertSQL);
								else
									insert = result;				
						
								DataRow dr = insert.NewRow();
						
								// Children apply in document order. A Map using concat, or an
								// AddDate or DB conditional that reads the row, must come after
								// the Map that fills the column it reads.
								foreach (XmlNode mappingChild in mappingChildren) 
								{
									switch (mappingChild.Name) 
									{
										case "PrimaryKey":
											// Without a declared PrimaryKeyIdentityTable, the
											// PrimaryKey is ignored and the column keeps the
											// NewRow default.
											if (hasPrimaryIdentityTable)
												ParsePrimaryKey(mappingChild, dr);
											break;
									
										case "Map":							
											rootInstanceNode = rootInstanceNodes[0];				
											XmlAttribute indexMapAttribute = mappingChild.Attributes["index"];
											if (indexMapAttribute != null) 
											{
												int index = int.Parse(indexMapAttribute.Value, CultureInfo.CurrentCulture);
												if (index < rootInstanceNodes.Length)
													rootInstanceNode = rootInstanceNodes[index];			
											}
											ParseMap(mappingChild, rootInstanceNode, dr);
											break;
									
										case "Conditional":							
											rootInstanceNode = rootInstanceNodes[0];				
											XmlAttribute indexCondAttribute = mappingChild.Attributes["index"];
											if (indexCondAttribute != null) 
											{
												int index = int.Parse(indexCondAttribute.Value, CultureInfo.CurrentCulture);
												if (index < rootInstanceNodes.Length)
													rootInstanceNode = rootInstanceNodes[index];			
											}
											ParseConditional(mappingChild, rootInstanceNode, dr);
											break;
									}
								}
						
								// dr itself is never added. Its values are copied into a new row
								// in Added state, which UpdateDataTable then sees as an insert.
								insert.LoadDataRow(dr.ItemArray, false);

								// Run the Update for the insert table.
								if (sql.Attributes["table"] != null)
									db.UpdateDataTable(sql.Attributes["table"].Value, insert);
								else
									db.UpdateDataTable("", insert);

								// Key values are read from dr, so they reflect what the Map and
								// PrimaryKey children set, not anything later written to the
								// loaded row.
								keys = sql.Attributes["keys"];
								if (keys != null) 
								{
									string[] keysArray = keys.Value.Split(',');
									if (keysArray != null) 
									{
										foreach(string keyColumn in keysArray) 
										{
											dbKeys.Add(keyColumn, dr[keyColumn]);
										}
									}
								}
							}

							// Loops through all the children mapping objects of the parent.
							XmlNodeList childMappings = mapping.SelectNodes("Mapping");
							foreach (XmlNode childMapping in childMappings) 
							{
								rootInstanceNode = rootInstanceNodes[0];				
								indexAttribute = childMapping.Attributes["index"];
								if (indexAttribute != null) 
								{
									int index = int.Parse(indexAttribute.Value, CultureInfo.CurrentCulture);
									if (index < rootInstanceNodes.Length)
										rootInstanceNode = rootInstanceNodes[index];			
								}
								// Child mappings on this path ignore onlyInsert.
								ParseMapping(childMapping, rootInstanceNode);
							}
							if (keys != null) 
							{
								string[] keysArray = keys.Value.Split(',');
								if (keysArray != null) 
								{
									foreach(string keyColumn in keysArray) 
									{
										dbKeys.Remove(keyColumn);
									}
								}
							}
						}
					}  // End result has rows conditional
					
					// Removes all the left over key values.
					if (instanceKeysNode != null) 
					{							
						XmlNodeList instanceKeyNodes = instanceKeysNode.SelectNodes("Key");
						foreach (XmlNode instanceKey in instanceKeyNodes) 
						{
							XmlAttribute nameAttribute = instanceKey.Attributes["name"];
							// Removal goes by name whether or not the key was stored above, so a
							// same-named key from the caller or an enclosing mapping is removed as
							// well.
							instanceKeys.Remove(nameAttribute.Value);
						}
					}
				} // End rootInstanceNode[i]
			}
		}
		
		///<summary>
		///This method parses the mapping primary key.
		///</summary>
		///<param name="primaryKey">XmlNode that contains the mapping primary key information</param>
		///<param name="dr">DataRow in which the instance must be placed into.</param>
		private void ParsePrimaryKey(XmlNode primaryKey, DataRow dr) 
		{
			XmlNode tableName = primaryKey.SelectSingleNode("Table");
			XmlNode columnName = primaryKey.SelectSingleNode("Column");
			if (tableName != null && columnName != null) 
			{
				// Table and Column must both be present, or the column is left unset.
				dr[columnName.InnerText] = GetSequenceNumber(db, tableName.InnerText, columnName.InnerText);
			}
		}
		
		///<summary>
		///This method executes the SQL.
		///</summary>
		///<param name="sql">XmlNode that contains the SQL statement to be executed.</param>
		///<returns>DataTable containing the results of the Get Data Table call.</returns>
		private DataTable ExecuteSQL(XmlNode sql) 
		{
			DataTable result = null;
			if (sql != null) 
			{
				// replaceWithNull="true" lets a placeholder with before and after markers collapse
				// to "is null" when its key is unknown.
				XmlNode replaceWithNull = sql.Attributes["replaceWithNull"];
				bool nullValues = replaceWithNull != null && replaceWithNull.Value.Equals("true");
				ArrayList parameters = new ArrayList();
				string parsedSQL = ParseSQL(sql.InnerText, nullValues, parameters);
				result = new DataTable();
				result.Locale = CultureInfo.CurrentCulture;
				if (sql.Attributes["table"] != null)
					db.GetDataTable(sql.Attributes["table"].Value, parsedSQL, parameters, result);
				else
					db.GetDataTable("", parsedSQL, parameters, result);
			}
			return result;
		}
		
		///<summary>
		///This method parses the sql statement parsing out proper values to 
		///be inserted into the sql statement.
		///</summary>
		///<param name="configCommand">String Sql statement containing proper values to be parsed.</param>
		///<param name="replaceWithNull">Determines whether we need to go and replace key values phrases with a Null value</param>
		///<param name="parameters">Receives the parameters that hold the key values of the SQL statement.</param>
		///<returns>String containing the actual SQL statement to be performed after the parse.</returns>
		private string ParseSQL(string configCommand, bool replaceWithNull, ArrayList parameters) 
		{
			string sqlCommand = configCommand;
			// Configuration constants variables used to loop through the command string 
			// found in the root node of the configuration
			int startIdx = 0;
			int endIdx = -1;
			int tempStartIdx = startIdx;
			int tempEndIdx = endIdx;
			do 
			{			
				// Placeholders are @key@ or @key|before|after@. Every '@' counts as a delimiter,
				// so a stray '@' pairs with the next one. Instance keys are looked up before
				// database keys.
				startIdx = sqlCommand.IndexOf("@", endIdx + 1);
				if(startIdx >= endIdx + 1) 
				{
					endIdx = sqlCommand.IndexOf("@", startIdx + 1);
					if (endIdx >= startIdx + 1) 
					{
						string key = sqlCommand.Substring(startIdx + 1, endIdx - startIdx - 1);
						string[] parts = key.Split(new string[]{"|"}, StringSplitOptions.RemoveEmptyEntries);
						if (parts != null && parts.Length > 0) 
						{
							string keyValue = parts[0];
							string findBefore = null;
							string findAfter = null;
							// Before and after markers apply only with exactly three non-empty
							// parts.
							if (parts.Length == 3) 
							{
								findBefore = parts[1];
								findAfter = parts[2];
							}
							string identity = null;
							if (instanceKeys.Contains(keyValue)) 
								identity = instanceKeys[keyValue] + "";
							else if (dbKeys.Contains(keyValue)) 
								identity = dbKeys[keyValue] + "";
							if (identity != null) 
							{
								// Scanning resumes just after the placeholder's start position.
								sqlCommand = Parameter.Bind(sqlCommand, "@" + key + "@", identity, parameters);
								endIdx = startIdx;
							}
							else 
							{
								// Example: with before "=" and after ")", "P = @K|=|)@)" becomes
								// "P is null". The span runs from the nearest "=" before the
								// placeholder through the first ")" after it, and both markers are
								// included. Without markers, an unresolved placeholder stays in
								// the SQL text as written.
								if (replaceWithNull && findBefore != null && findAfter != null) 
								{												
									bool foundBefore = false;
									while (!foundBefore) 
									{
										while (startIdx >= 0 && sqlCommand[startIdx] != findBefore[0]) startIdx--;
										int index;
										for (index = 0; index < findBefore.Length && sqlCommand[index + startIdx] == findBefore[index]; index++);
										if (index == findBefore.Length) foundBefore = true;
										else if (startIdx > 0) startIdx--;
										else break;
									}
									bool foundAfter = false;
									while(!foundAfter) 
									{
										while (endIdx < sqlCommand.Length && sqlCommand[endIdx] != findAfter[0]) endIdx++;
										int index;
										for (index = 0; index < findAfter.Length && sqlCommand[index + endIdx] == findAfter[index]; index++);
										if (index == findAfter.Length) 
										{
											foundAfter = true;
											endIdx = endIdx + index;		
										}
										else if (endIdx < sqlCommand.Length) endIdx++;
										else break;
									}
									if (foundBefore && foundAfter) 
									{
										String condition = sqlCommand.Substring(startIdx, endIdx - startIdx);
										sqlCommand = sqlCommand.Replace(condition, "is null");
										// 7 is the length of "is null", so scanning resumes after
										// the inserted text.
										endIdx = startIdx + 7;
									}
								}
							}
						}
					}
				}
				// The loop stops when an iteration moves neither index.
				if (startIdx == tempStartIdx && endIdx == tempEndIdx) 
				{
					break;
				}
				tempStartIdx = startIdx;
				tempEndIdx = endIdx;
			}
			while (startIdx >= 0 && endIdx + 1 < sqlCommand.Length); // End loop

			return sqlCommand;
		}


		///<summary>
		///This method parses the value parsing out proper key values to 
		///be inserted into it.
		///</summary>
		///<param name="configCommand">String value containing proper key values to be parsed.</param>
		///<returns>String containing the value after the parse.</returns>
		private string ParseValue(string configCommand) 
		{
			string sqlCommand = configCommand;
			// Configuration constants variables used to loop through the command string 
			// found in the root node of the configuration
			int startIdx = 0;
			int endIdx = -1;

			do 
			{			
				// Unlike ParseSQL, values are spliced into the text directly. After a replacement,
				// scanning resumes just past the inserted value: "T_@Id@" with Id 42 gives "T_42"
				// and stops at index 4. After an unresolved key it resumes one past the opening
				// '@', so in "@a@b@" with a unknown it next reads "b".
				startIdx = sqlCommand.IndexOf("@", startIdx);
				if(startIdx >= 0) 
				{
					endIdx = sqlCommand.IndexOf("@", startIdx + 1);
					if (endIdx >= startIdx + 1) 
					{
						string keyValue = sqlCommand.Substring(startIdx + 1, endIdx - startIdx - 1);
						string identity = null;
						if (instanceKeys.Contains(keyValue)) 
							identity = instanceKeys[keyValue] + "";
						else if (dbKeys.Contains(keyValue)) 
							identity = dbKeys[keyValue] + "";
						if (identity != null) 
						{
							sqlCommand = sqlCommand.Replace("@" + keyValue + "@", identity);
							startIdx += identity.Length - 1;
						}
					}
					startIdx++;
				}
			}
			while (startIdx >= 0 && startIdx < sqlCommand.Length); // End loop

			return sqlCommand;
		}
			
		///<summary>
		/// This method is used to parse the XML mapping tree.
		///</summary>
		///<param name="map">Map node to be used for the parsing</param>
		///<param name="xmlInstanceRoot">XmlNode containing the xml instance to be parsed.</param>
		///<param name="dr">DataRow object to be mapped for the return value</param>
		private void ParseMap(XmlNode map, XmlNode xmlInstanceRoot, DataRow dr) 
		{
			string column = GetColumnValue(map);
			XmlNode element = map.SelectSingleNode("Element");
			// maxLength truncates only InstanceKey, DBKey and untyped XPath values. Constant, Date
			// and Complex values are written at full length.
			XmlAttribute maxLength = map.Attributes["maxLength"];
			int max = -1;
			if (maxLength != null) 
			{
				max = int.Parse(maxLength.Value, CultureInfo.CurrentCulture);
			}
			object theValue = DBNull.Value;
			// Element is required. A type other than those listed leaves DBNull.
			XmlAttribute typeAttribute = element.Attributes["type"];
			if (typeAttribute != null) 
			{
				switch (typeAttribute.Value) 
				{
					case "Constant":
						theValue = element.InnerText;
						break;
					case "Date":
						try 
						{
							// An empty Element means the current time; otherwise Element is an
							// XPath into the instance. Any parse failure yields DBNull rather than
							// aborting.
							if (!element.InnerText.Equals("")) 
							{
								XmlNode xmlInstanceNode = xmlInstanceRoot.SelectSingleNode(GetXPathValue(map), namespaceMgr);
								if (xmlInstanceNode != null && !xmlInstanceNode.InnerText.Equals("")) 
									theValue = DateTime.Parse(xmlInstanceNode.InnerText, CultureInfo.CurrentCulture);
								else
									theValue = DBNull.Value;
							}
							else
								theValue = DateTime.Now;
						}
						catch 
						{
							theValue = DBNull.Value;
						}
						break;
					case "InstanceKey":
						if (instanceKeys.Contains(element.InnerText)) 
						{
							string value = instanceKeys[element.InnerText] + "";
							if (max >= 0 && value.Length > max) theValue = value.Substring(0, max);
							else theValue = value;
						}
						else
							theValue = DBNull.Value;
						break;
					case "DBKey":
						if (dbKeys.Contains(element.InnerText)) 
						{
							string value = dbKeys[element.InnerText] + "";
							if (max >= 0 && value.Length > max) theValue = value.Substring(0, max);
							else theValue = value;
						}
						else
							theValue = DBNull.Value;
						break;
					case "Complex":
						theValue = GetComplexElementResult(element, xmlInstanceRoot, dr);
						break;
				}
			}
			else
			{
				// Without a type, Element is an XPath relative to the current instance node, and
				// no match writes DBNull.
				XmlNode xmlInstanceNode = xmlInstanceRoot.SelectSingleNode(GetXPathValue(map), namespaceMgr);
				if (xmlInstanceNode != null) 
				{
					if (max >= 0 && xmlInstanceNode.InnerText.Length > max) theValue = xmlInstanceNode.InnerText.Substring(0, max);
					else theValue = xmlInstanceNode.InnerText;
				}
			}
			XmlAttribute concatAttribute = map.Attributes["concat"];
			if (concatAttribute != null) 
			{
				object currentValue = dr[column];
				if (currentValue != null && !currentValue.Equals(DBNull.Value)) 
				{
					if (theValue != null && !theValue.Equals(DBNull.Value)) 
					{
						string concatValue = concatAttribute.Value;
						// The two characters backslash and n stand for a newline. Example: current
						// "A", concat "; " and value "B" give "A; B". An empty new value leaves
						// the column unchanged.
						if (concatValue.Equals("\\n")) concatValue = "\n";
						dr[column] = currentValue.ToString() + concatValue + theValue.ToString();
					}	
				}
				else
					dr[column] = theValue;	
			}
			else 
				dr[column] = theValue;
		}

		///<summary>
		///This method returns an object that contains a complex element value (AddDate).
		///</summary>
		///<param name="element">XmlNode containing the complex element to be parsed.</param>
		///<param name="xmlNodeInstance">XmlNode that contains the xml instance to be obtained.</param>
		///<param name="dr">DataRow that can be used to retrieve the db values.</param>
		///<returns>Object that represents the complex element.</returns>
		private object GetComplexElementResult(XmlNode element, XmlNode xmlNodeInstance, DataRow dr) 
		{
			object value = null;
			XmlNodeList children = element.ChildNodes;
			// Only AddDate is recognised, and the last one wins; without one the result is null.
			foreach (XmlNode child in children) 
			{
				switch (child.Name) 
				{
					case "AddDate":
						value = AddDate(child, xmlNodeInstance, dr);
						break;
				}
			}
			return value;
		}
		
		///<summary>
		///This method returns an object that contains the AddDate value.
		///</summary>
		///<param name="addDate">XmlNode containing the AddDate elements to be parsed.</param>
		///<param name="xmlNodeInstance">XmlNode that contains the xml instance to be obtained.</param>
		///<param name="dr">DataRow that can be used to retrieve the db values.</param>
		///<returns>Object that represents the complex element.</returns>
		private object AddDate(XmlNode addDate, XmlNode xmlNodeInstance, DataRow dr) 
		{
			object value = DBNull.Value;
			XmlNode addDateSource = addDate.SelectSingleNode("Source");
			bool foundSourceDate = false;
			DateTime sourceDate = DateTime.Now;
			
			// Source is required. With type="DB" it reads an already filled column of dr, which
			// must hold a DateTime. Otherwise Source is an XPath, and an unparsable date there
			// throws and aborts the conversion.
			XmlAttribute sourceType = addDateSource.Attributes["type"];
			if (sourceType != null && sourceType.Value.Equals("DB")) 
			{
				object tempDate = dr[addDateSource.InnerText];
				if (tempDate != null && !tempDate.Equals(DBNull.Value)) 
				{
					sourceDate = (DateTime)tempDate;
					foundSourceDate = true;
				}
			}
			else 
			{
				XmlNode xmlInstanceNode = xmlNodeInstance.SelectSingleNode(addDateSource.InnerText, namespaceMgr);
				if (xmlInstanceNode != null) 
				{
					sourceDate = DateTime.Parse(xmlInstanceNode.InnerText, CultureInfo.CurrentCulture);
					foundSourceDate = true;
				}
			}
			
			if (foundSourceDate) 
			{
				XmlNodeList addList = addDate.SelectNodes("Add");
				// Adds apply in document order. AddMonths and AddYears clamp to the last valid day
				// of the month, so the order of Months and Days can change the result. Months and
				// Years take whole numbers.
				foreach (XmlNode add in addList) 
				{
					XmlAttribute date = add.Attributes["type"];
					if (date != null) 
					{
						switch (date.Value) 
						{
							case "Seconds":
								sourceDate = sourceDate.AddSeconds(double.Parse(add.InnerText, CultureInfo.CurrentCulture));
								break;
							case "Minutes":
								sourceDate = sourceDate.AddMinutes(double.Parse(add.InnerText, CultureInfo.CurrentCulture));
								break;
							case "Hours":
								sourceDate = sourceDate.AddHours(double.Parse(add.InnerText, CultureInfo.CurrentCulture));
								break;
							case "Days":
								sourceDate = sourceDate.AddDays(double.Parse(add.InnerText, CultureInfo.CurrentCulture));
								break;
							case "Months":
								sourceDate = sourceDate.AddMonths(int.Parse(add.InnerText, CultureInfo.CurrentCulture));
								break;
							case "Years":
								sourceDate = sourceDate.AddYears(int.Parse(add.InnerText, CultureInfo.CurrentCulture));
								break;
						}
					}					
				}
				value = sourceDate;
			}
			return value;
		}

		///<summary>
		///This method gets the XPath value from the Mapping element.
		///</summary>
		///<param name="map">XmlNode containing the mapping element.</param>
		///<returns>String that is the XPath value.</returns>
		private string GetXPathValue(XmlNode map) 
		{
			string xpath = null;
			XmlNode element = map.SelectSingleNode("Element");
			if (element != null)
				xpath = element.InnerText;
			return xpath;
		}
	
		///<summary>
		///This method gets the column value from the column name.
		///</summary>
		///<param name="map">XmlNode containing the mapping element.</param>
		///<returns>String that is the column name.</returns>
		private string GetColumnValue(XmlNode map) 
		{
			string column = null;
			XmlNode theValue = map.SelectSingleNode("Value");
			if (theValue != null) 
			{
				column = ParseValue(theValue.InnerText);
			}
			return column;
		}
			
		///<summary>
		/// This method is used to parse the XML mapping per the conditional
		///structure defined by the mapping file.
		///</summary>
		///<param name="conditional">Conditional node to be used for the parsing</param>
		///<param name="parent">Parent xml instance node</param>
		///<param name="dr">DataRow object to be mapped for the return value</param>
		private void ParseConditional(XmlNode conditional, XmlNode parent, DataRow dr) 
		{
			bool set = false;
			XmlNode ifNode = conditional.SelectSingleNode("if");
			if (ifNode != null) 
			{			
				string type = "or";
				XmlAttribute ifAttribute = ifNode.Attributes["type"];
				if (ifAttribute != null) 
				{
					type = ifAttribute.Value;
				}
				
				XmlNodeList ifs = ifNode.SelectNodes("Element");

				for (int i = 0; i < ifs.Count; i++) 
				{			
					if (MeetsConditional(ifs.Item(i), parent, dr)) 
					{					
						// The default "or" selects the branch at the first met element; "and"
						// needs every element met and selects on the last. Any other type, or an
						// empty element list, never selects, leaving later branches to decide.
						if (type.Equals("or") ||
							(type.Equals("and") && i == ifs.Count - 1)) 
						{
							SelectConditional(ifNode, parent, dr);
							set = true;
							break;
						}
					}
					else 
					{
						if (type.Equals("and")) break;
					}
				}
			}
			// Only the first matching branch runs; else runs only when none matched.
			if (!set) 
			{
				XmlNodeList elseIfs = conditional.SelectNodes("elseif");
				foreach (XmlNode elseIfNode in elseIfs) 
				{			
					if (set) break;
					string type = "or";
					XmlAttribute elseIfAttribute = elseIfNode.Attributes["type"];
					if (elseIfAttribute != null) 
					{
						type = elseIfAttribute.Value;
					}
					
					XmlNodeList ifs = elseIfNode.SelectNodes("Element");

					for (int i = 0; i < ifs.Count; i++) 
					{			
						if (MeetsConditional(ifs.Item(i), parent, dr)) 
						{					
							if (type.Equals("or") ||
								(type.Equals("and") && i == ifs.Count - 1)) 
							{
								SelectConditional(elseIfNode, parent, dr);
								set = true;
								break;
							}
						}
						else 
						{
							if (type.Equals("and")) break;
						}
					}
				}
			}
			if (!set) 
			{
				XmlNode elseNode = conditional.SelectSingleNode("else");
				if (elseNode != null)
					SelectConditional(elseNode, parent, dr);
			}
		}
		
		///<summary>
		///This method pulls the value that is within the if, elseif, or else node.
		///</summary>
		///<param name="ifNode">XmlNode that represents the if, elseif, or else node</param>
		///<param name="parent">Parent xml instance node</param>
		///<param name="dr">DataRow object to be mapped for the return value</param>
		private void SelectConditional(XmlNode ifNode, XmlNode parent, DataRow dr) 
		{
			foreach (XmlNode child in ifNode.ChildNodes) 
			{
				switch (child.Name) 
				{
					case "Map":
						ParseMap(child, parent, dr);
						break;
					case "Mapping":
						// A nested Mapping runs the full insert and update logic against this
						// instance node.
						ParseMapping(child, parent);
						break;
					case "Conditional":
						ParseConditional(child, parent, dr);
						break;
				}
			}
		}
		
		///<summary>
		/// This method is to get the value from the configuration object that 
		///was meant to be conditional.
		///
		///@param element the xml element to be evaluated for a conditional
		///@return the value of the element or null if there was no value that was found.
		///</summary>
		private object GetValue(XmlNode element) 
		{
			object value = null;
			XmlAttribute valueAttribute = element.Attributes["value"];
			if (valueAttribute != null) 
			{
				string attributeValue = valueAttribute.Value;
				// "@name@" is looked up by stripping the first and last characters. An unknown
				// name yields null, which turns the condition into a presence test.
				if (attributeValue.IndexOf("@") == 0) 
				{
					if (instanceKeys.Contains(attributeValue.Substring(1, attributeValue.Length - 2))) 
						value = instanceKeys[attributeValue.Substring(1, attributeValue.Length - 2)];
					else if (dbKeys.Contains(attributeValue.Substring(1, attributeValue.Length - 2))) 
						value = dbKeys[attributeValue.Substring(1, attributeValue.Length - 2)];
				}
				else
					value = attributeValue;
			}
			return value;
		}

		///<summary>
		///This method is used to determine whether or not
		///that a conditional has been met.  The results
		///is whether or not the conditional contains
		///a type attribute with a value of "DB" 
		///and element with no db content, or
		///it pulls from the Xml Instance itself.
		///</summary>
		///<param name="element">XmlNode representing the conditional to be evaluated.</param>
		///<param name="parent">Parent xml instance node</param>
		///<param name="dr">DataRow that could serve as the DB content.</param>
		///<returns>true if the conditional has been met and false if it has not.</returns>
		private bool MeetsConditional(XmlNode element, XmlNode parent, DataRow dr) 
		{
			bool meetsConditional = false;
			XmlAttribute typeAttribute = element.Attributes["type"];
			if (typeAttribute != null && typeAttribute.Value.Equals("DB")) 
			{
				// A DataRow yields DBNull, never null, so this test always passes, and DBNull
				// compares as an empty string. An unknown column name throws.
				object dbValue = dr[element.InnerText];
				if (dbValue != null) 
				{
					object value = GetValue(element);
					if (value != null) 
					{
						if (dbValue.ToString().Equals(value.ToString())) meetsConditional = true;
					}
					else 
					{
						meetsConditional = true;
					}
				}
			}
			else 
			{
				XmlNode xmlValue = parent.SelectSingleNode(element.InnerText, namespaceMgr);
				if (xmlValue != null && !xmlValue.InnerText.Trim().Equals("")) 
				{
					object value = GetValue(element);
					if (value != null) 
					{
						// This is a string comparison, untrimmed and case-sensitive. A non-string
						// key value, such as a database number, never equals the text here, unlike
						// the DB branch, which compares ToString results.
						if (xmlValue.InnerText.Equals(value)) meetsConditional = true;
					}
					else 
					{
						meetsConditional = true;
					}
				}
			}
			return meetsConditional;
		}

		///<summary>
		///This method checks to see if the XmlNode sql has the correct condition
		///checks to see if the parent node matches the current instance.&nbsp;
		///</summary>
		///<param name="sql">SQL Xml Node containing the conditions we must first check.</param>
		///<param name="parent">Parent Xml Node that is the current instance.</param>
		///<returns>true if the parent matches, or false if it does not.</returns>
		private bool MeetsSQLCondition(XmlNode sql, XmlNode parent) 
		{
			bool meetsSQL = false;
			XmlAttribute conditionsAttribute = sql.Attributes["condition"];
			if (conditionsAttribute != null) 
			{
				// Conditions are comma-separated XPaths, and a leading '!' requires the node to be
				// absent or blank. One satisfied condition is enough. Without the attribute every
				// node passes.
				string[] conditions = conditionsAttribute.Value.Split(',');
				if (conditions != null && conditions.Length > 0) 
				{
					foreach (string condition in conditions) 
					{
						bool seeIfNull = false;
						string condCheck = condition;
						if (condition.StartsWith("!")) 
						{
							condCheck = condition.Substring(1);
							seeIfNull = true;
						}
						XmlNode node = parent.SelectSingleNode(condCheck, namespaceMgr);
						if (seeIfNull && (node == null || node.InnerText.Trim().Equals(""))) meetsSQL = true;
						else if (!seeIfNull && (node != null && !node.InnerText.Trim().Equals(""))) meetsSQL = true;
					}
				}
			}
			else 
				meetsSQL = true;
			return meetsSQL;
		}

		///<summary>
		///This method will get the sequence number from the database.
		///</summary>
		///<param name="dbad">DBAdapter that will be used to retrieve the sequence number.</param>
		///<param name="table">Table to retrieve the sequence number for</param>
		///<param name="column">Column to retrieve the sequence number for.</param>
		private int GetSequenceNumber(DBAdapter dbad, String table, String column) 
		{
			if (dbad == null || table == null || column == null) 
			{
				return -1;
			}
			int seqNum = -1;
			try 
			{
				// This begins and commits on the same adapter on which Convert already holds an
				// open transaction.
				dbad.BeginTransaction();
				String lastNumSQL = "select max(" + lastUsedColumnName;
				lastNumSQL += ") MAX from " + tableName;
				lastNumSQL += " where " + tableNameColumnName + " = @" + tableNameColumnName;
				lastNumSQL += " and " + columnNameColumnName + " = @" + columnNameColumnName;
		
				ArrayList selectParms = new ArrayList();
				selectParms.Add(new Parameter(tableNameColumnName, table));
				selectParms.Add(new Parameter(columnNameColumnName, column));
				DataTable dt = new DataTable();
				dt.Locale = CultureInfo.CurrentCulture;
				// max() over no matching rows yields NULL, which arrives as DBNull rather than
				// null, so the null test passes.
				dbad.GetDataTable(tableName, lastNumSQL, selectParms, dt);
				if (dt != null && dt.Rows.Count > 0) 
				{
					object value = dt.Rows[0]["MAX"];
					if (value != null)
					{
						int lastNum = -1;
						// A DBNull or non-integer MAX fails TryParse and leaves 0, so the first
						// number issued is 1; a MAX of 41 issues 42.
						int.TryParse(value.ToString(), out lastNum);

						String numUpdateSQL = "update " + tableName + " set ";
						numUpdateSQL += lastUsedColumnName + " = @" + lastUsedColumnName;
						numUpdateSQL += " where " + tableNameColumnName + " = @" + tableNameColumnName;
						numUpdateSQL += " and " + columnNameColumnName + " = @" + columnNameColumnName;

						ArrayList updateValues = new ArrayList();
						updateValues.Add(new Parameter(lastUsedColumnName, lastNum + 1));
						updateValues.Add(new Parameter(tableNameColumnName, table));
						updateValues.Add(new Parameter(columnNameColumnName, column));
						// The update needs an existing row for this table and column. With none,
						// nothing is updated and the throw rolls the number request back.
						if ( db.ExecuteNonQuery( numUpdateSQL, updateValues ) > 0)
						{
							dbad.CommitTransaction();
							seqNum = lastNum + 1;
						}
						else
							throw new XmlExceptionHandler("No row in " + tableName + " for " + table + "." + column);
					}
				}
			} 
			catch (Exception) 
			{
				dbad.RollbackTransaction();
				throw;
			}
			return seqNum;
		}
		#endregion
	}
}
