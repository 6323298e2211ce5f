/*
 * Loads XML schemas from schema text or from a URL (optionally through a proxy or with
 * credentials), validates XML text against schemas, and builds a sample XML document from a
 * schema. All schema loading ends in GetSchemas, which compiles readers into an XmlSchemaSet and
 * routes problems through ValidationCallback into the shared validationMessage buffer. The
 * validation methods reset that buffer and return true only when nothing was appended to it.
 * Generation writes through the xmlWriter field into stringBuilder, walking the schema's first
 * global element down through sequences, attributes and simple values, and then parses the text
 * into an XmlDocument. RepeatNumber limits repetition, EmptyValue switches to fixed placeholders,
 * and Dispose closes the writer left by the last generation.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Net;
using System.Globalization;

namespace Node.Xml
{
	/// <summary>
	/// Summary description for XmlSchemaUtility.
	/// </summary>
	public class XmlSchemaUtility : IDisposable
	{
		#region [ Private Variables ]

		//XSD Data Types we support
		private const string XSD_TYPE_BOOLEAN = "boolean";
		/// <summary>
		/// These lowercase names are compared with the trimmed, lowercased local name of a type in
		/// both sample writers, so a type named "Int" or " string " still matches.
		/// </summary>
		private const string XSD_TYPE_DATE = "date";
		private const string XSD_TYPE_TIME = "time";
		private const string XSD_TYPE_INT = "int";
		private const string XSD_TYPE_INTEGER = "integer";
		private const string XSD_TYPE_LONG = "long";
		private const string XSD_TYPE_FLOAT = "float";
		private const string XSD_TYPE_DECIMAL = "decimal";
		private const string XSD_TYPE_DOUBLE = "double";
		private const string XSD_TYPE_QNAME = "qname";
		private const string XSD_TYPE_STRING = "string";
		private const string XSD_TYPE_UNSIGNEDINT = "unsignedint";
		private const string XSD_TYPE_UNSIGNEDLONG = "unsignedlong";
		private const string XSD_TYPE_UNSIGNEDSHORT = "unsignedshort";
		private const string XSD_TYPE_NONNEGATIVEINTEGER = "nonnegativeinteger";
		private const string XSD_TYPE_NONPOSITIVEINTEGER = "nonpositiveinteger";

		//Generator initial parameters
		private StringBuilder stringBuilder;
		/// <summary>
		/// Target of every sample write. Each GenerateXmlInstance overload replaces it and Dispose
		/// closes it; GetSchemaString declares a local writer of the same name and leaves this
		/// field alone.
		/// </summary>
		private XmlTextWriter xmlWriter;
		/// <summary>
		/// Schema being sampled. WriteSampleContentValue and WriteSampleAttributes look up base
		/// types and attribute groups in it, so it must be set before the recursive writers run.
		/// </summary>
		private XmlSchema xmlSchema;
		/// <summary>
		/// Upper bound on how many times a particle is written; WriteSampleParticle takes the
		/// smaller of this and the particle's MaxOccurs.
		/// </summary>
		private int repeat_number = 1;
		private bool bEmptyValue = false;
		/// <summary>
		/// Random.Next(100) yields 0 to 99, which is used for integer values and for the numeric
		/// suffix of string and QName samples.
		/// </summary>
		private const int RANDOM_VALUE = 100;
		/// <summary>
		/// Bounds of the divisor for float samples: Random.Next(10, 20) returns 10 to 19, so the
		/// divisor is never zero.
		/// </summary>
		private const int RANDOM_LOWER = 10;
		private const int RANDOM_UPPER = 20;
		private const int OCCURS_NUM = 1;

		//Default generating values
		private const string STRING_VALUE = "string";
		private const string BOOL_VALUE = "true";
		/// <summary>
		/// Date and time samples are the same in both modes.
		/// </summary>
		private const string DATE_VALUE = "2002-12-12";
		private const string TIME_VALUE = "14:20:00-05:00";
		private const string QUALIFIED_NAME_VALUE = "qualified_name";
		/// <summary>
		/// Prefix written as text in place of a value when a type, particle or facet is not
		/// handled, so the output still parses and shows what was skipped.
		/// </summary>
		private const string NOT_SUPPORT = "Not supported for this type: ";
		/// <summary>
		/// Placeholders used when EmptyValue is true.
		/// </summary>
		private const string EMPTY_INT = "0";
		private const string EMPTY_DOUBLE = "0.00";
		private const string EMPTY_STRING = "";

		//For schema validation
		private StringBuilder validationMessage = new StringBuilder(); 
		/// <summary>
		/// When true, the reader also reports warnings. A warning is appended to validationMessage
		/// like an error, so it also makes SchemaValidation return false.
		/// </summary>
		private bool bWarning = true;

		#endregion  

		#region [ Constructors and Destructors ]

		public XmlSchemaUtility()
		{
		}

		#endregion 

		#region [ Public Properties ]

		/// <summary>
		/// Holds the text collected by ValidationCallback or from exception messages since the last
		/// GetSchemas or SchemaValidation call. Each of those calls replaces the buffer, so read it
		/// before the next call.
		/// </summary>
		public string ValidationMessage
		{
			get{return validationMessage.ToString();}
		}

		public bool ShowWarning
		{
			get{return bWarning;}
			set{bWarning = value;}
		}

		#endregion

		#region [ Public Methods ]

		/// <summary>
		/// The string is turned into a Uri before the call, so a malformed string throws
		/// UriFormatException here, outside the wrapping try block of the Uri overload.
		/// </summary>
		public XmlSchema GetXmlSchema(string url, string proxyServer, string proxyUser, string proxyPassword)
		{
			return GetXmlSchema(new Uri(url), proxyServer, proxyUser, proxyPassword);
		}

		public XmlSchema GetXmlSchema(string url, string server, string user, string password, bool bProxy)
		{
			return GetXmlSchema(new Uri(url), server, user, password, bProxy);
		}			

		/// <summary>
		/// Parses schema text held in memory and returns element 0 of the compiled set's schemas.
		/// </summary>
		public XmlSchema GetXmlSchema(string schemaSource)
		{
			try
			{
				TextReader reader = new StringReader(schemaSource);
				XmlTextReader xmlReader = new XmlTextReader(reader);
				// Clearing the resolver on the reader stops it from resolving external DTDs or
				// entities. GetSchemas still gives the schema set an XmlUrlResolver for includes
				// and imports.
				xmlReader.XmlResolver = null;
				return GetSchemas(new XmlTextReader[]{xmlReader})[0];
			}
			catch(Exception e)
			{
				// Failures from reading or compiling are rethrown as XmlExceptionHandler, with the
				// original exception as inner.
				throw new XmlExceptionHandler(e.Message, e);
			}			
		}

		/// <summary> 
		/// Retrieve Schema include the namespace
		/// 
		/// The method is used to get the schemas for the specified
		/// namespace. The XmlSchemaSet class reads all the schemas and compiles them
		///	into one logical schema.  
		///
		/// The XmlSchemaSet will figure out which namespaces the result
		/// schema belongs to. Here why it can figure out the namespace without a read.
		///
		///	The code to read the schemas from the XmlSchemaCollection is also
		///	modified, as the XmlSchemaSet.Schemas method returns a collection of
		///	schemas, not only the top level schema. 
		///	</summary>
		///	
		///	<param name="readers">XmlTextReader could be a stream or other input</param> 
		///	<param name="resolver">Loads the included and imported schemas; an XmlUrlResolver if null</param> 
		///		  
		///	<returns>XmlSchema[] result </returns> 
		public XmlSchema[] GetSchemas(XmlTextReader[] readers, XmlResolver resolver = null)
		{
			// Readers are added in order and compiled together, so cross-references between them
			// resolve.
			try
			{			
				int count = 0;
				// Reset so that ValidationMessage holds only problems from this load.
				validationMessage = new StringBuilder();
			
				//Create XmlSchemaSet namespace table
				XmlNameTable localTable = new NameTable();
				XmlSchemaSet schemaSet = new XmlSchemaSet(localTable);
				// Includes and imports are fetched through this resolver; the URL overload passes
				// one that carries proxy or credential settings.
				schemaSet.XmlResolver = resolver ?? new XmlUrlResolver();
				// With a handler attached, schema errors and warnings are collected in
				// validationMessage through the callback rather than raised.
				schemaSet.ValidationEventHandler += new ValidationEventHandler( this.ValidationCallback); 
			
				//Add each schema to the set
				foreach( XmlTextReader reader in readers )
				{
					// A null target namespace lets the set take the namespace from each schema's
					// own targetNamespace attribute.
					schemaSet.Add( null, reader );
				}
				schemaSet.Compile();
				// Schemas() also lists imported schemas, so the array can be longer than readers.
				// Callers taking [0] get whichever schema the set lists first.
				XmlSchema[] xsds = new XmlSchema[schemaSet.Schemas().Count];
			
				//The schemaSet.Schemas returns a collection of
				//schemas in namespace table
				foreach( XmlSchema xsd in schemaSet.Schemas() )
				{
					xsds[count++] = xsd;
				}
				return xsds;
			}
			catch(Exception e)
			{
				throw new XmlExceptionHandler(e.Message, e);
			}			
		}

		public string GetSchemaString(string url, bool bFormat, int indentation)
		{
			return GetSchemaString(new Uri(url), bFormat, indentation);
		}

		/// <summary>
		/// Whether a proxy is used is decided by the Uri overload: only when server, user name and
		/// password are all non-null.
		/// </summary>
		public string GetSchemaString(string url, string server, string userName, string password, bool bFormat, int indentation)
		{
			return GetSchemaString(new Uri(url), server, userName, password, bFormat, indentation);
		}

		public string GetSchemaString(string url, string server, string userName, string password, bool bProxy, bool bFormat, int indentation)
		{
			return GetSchemaString(new Uri(url), server, userName, password, bProxy, bFormat, indentation);
		}

		/// <summary>
		/// Xml Schema Validate against feferenced schema in the XML using System.Xml.XmlValidatingReader
		/// </summary>
		/// <param name="xml">The xml content to validate.</param>
		/// <returns>True if Schema validate pass.</returns>
		public bool SchemaValidation(string xml)
		{
			//Check wellform first
			if(!new XmlUtility().CheckWellFormed(xml))
				return false;
			
			// A document that is not well-formed returns false before this reset, so
			// ValidationMessage then still holds the previous call's text.
			validationMessage = new StringBuilder();
			try
			{
				//validation setting
				XmlReaderSettings setting = new XmlReaderSettings();
				setting.ValidationType = ValidationType.Schema;
				// ProcessSchemaLocation makes the reader load the schemas named by
				// xsi:schemaLocation in the document itself, fetched through the XmlUrlResolver
				// below.
				setting.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
				setting.XmlResolver = new XmlUrlResolver();
				if(ShowWarning)
					setting.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
					
				setting.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(ValidationCallback);

				//Create reader
				StringReader srdr = new StringReader(xml);
				// Reading to the end is what drives validation; each problem reaches
				// validationMessage through the callback.
				XmlReader reader = XmlReader.Create(srdr, setting); 			
				
				//Read xml
				while (reader.Read()) ;

				// Any collected text means failure, even when only warnings were reported.
				return validationMessage.Length == 0;
			}
			catch(Exception e)
			{
				// Exceptions from reading, such as a schema location that cannot be fetched,
				// become a false result with their message appended.
				validationMessage.AppendLine(e.Message);
				return false;
			}	
		}

		/// <summary>
		/// The schema text is parsed first. A bad schema string therefore throws
		/// XmlExceptionHandler here instead of returning false.
		/// </summary>
		public bool SchemaValidation(string xml, string schema)
		{
			XmlSchema xsd = GetXmlSchema(schema);
			return SchemaValidation(xml, xsd);
		}

		public bool SchemaValidation(string xml, XmlSchema schema)
		{
			//Check wellform first
			if(!new XmlUtility().CheckWellFormed(xml))
				return false;
			
			validationMessage = new StringBuilder();
			try
			{
				//validation setting
				XmlSchemaSet set = new XmlSchemaSet();
				set.Add(schema);
				
				XmlReaderSettings setting = new XmlReaderSettings();
				setting.ValidationType = ValidationType.Schema;
				if(ShowWarning)
					setting.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;

				// Validation uses only the given schema; the document's own schemaLocation hints
				// are not processed in this overload.
				setting.Schemas = set;
			
				setting.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(ValidationCallback);

				//Create reader
				StringReader srdr = new StringReader(xml);
				XmlReader reader = XmlReader.Create(srdr, setting); 		

				//Read xml
				while (reader.Read()) ;
			
				return validationMessage.Length == 0;
			}
			catch(Exception e)
			{
				validationMessage.AppendLine(e.Message);
				return false;
			}	
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this); 
		}

		#endregion
		
		#region [ Private Methods ]

		/// <summary>
		/// Proxy mode is chosen only when all three values are non-null. Otherwise all three are
		/// dropped, so a user name and password given without a server are not used.
		/// </summary>
		public XmlSchema GetXmlSchema(Uri url, string proxyServer, string proxyUser, string proxyPassword)
		{			
			//Fill in the actual proxy, user name and pass vars
			if(proxyServer != null && proxyUser != null && proxyPassword != null)
			{
				return GetXmlSchema(url, proxyServer, proxyUser, proxyPassword, true);
			}
			else
				return GetXmlSchema(url, null, null, null, false);
		}		

		public XmlSchema GetXmlSchema(Uri url, string server, string user, string password, bool bProxy)
		{
			try
			{
				XmlUrlResolver resolver = new XmlUrlResolver();

				//Fill in the actual proxy, user name and pass vars
				if(server != null && user != null && password != null && bProxy)
				{
					// Proxy mode: the given credentials authenticate to the proxy, requests to the
					// target use the process's default credentials, and local addresses bypass the
					// proxy.
					WebProxy proxy = new WebProxy();
					proxy.Address = new Uri(server);
					proxy.BypassProxyOnLocal = true;
					proxy.Credentials = new NetworkCredential(user, password);
					resolver.Proxy = proxy;
					resolver.Credentials = System.Net.CredentialCache.DefaultCredentials;
				}
				else if(user != null && password != null && !bProxy)
				{
					// Direct mode: server serves as the credential domain, not as a host. If
					// bProxy is true but a value is null, neither branch runs and the resolver
					// sends no credentials.
					resolver.Credentials = new NetworkCredential(user, password, server);
				}

				//Create xmlreader and reader
				using (XmlTextReader reader = new XmlTextReader(url.OriginalString))
				{
					// The same resolver fetches the main document and, through GetSchemas, its
					// includes and imports. The using block disposes the reader after compilation.
					reader.XmlResolver = resolver;
					return GetSchemas(new XmlTextReader[]{reader}, resolver)[0];
				}
			}
			catch(Exception e)
			{
				throw new XmlExceptionHandler(e.Message, e);
			}
		}

		/// <summary>
		/// Loads the schema without a proxy or credentials.
		/// </summary>
		public string GetSchemaString(Uri url, bool bFormat, int indentation)
		{
			return GetSchemaString(url, null, null, null, bFormat, indentation);
		}

		public string GetSchemaString(Uri url, string server, string userName, string password, bool bFormat, int indentation)
		{
			if(server != null && userName != null && password != null)
			{
				return GetSchemaString(url, server, userName, password, true, bFormat, indentation);				
			}
			else
				return GetSchemaString(url, null, null, null, false, bFormat, indentation);
		}

		/// <summary>
		/// Loads and compiles the schema, then writes it back out as text. When bFormat is false,
		/// the indentation argument is ignored.
		/// </summary>
		public string GetSchemaString(Uri url, string server, string userName, string password, bool bProxy, bool bFormat, int indentation)
		{
			//Get actual schema
			XmlSchema xsd = GetXmlSchema(url, server, userName, password, bProxy);
			
			//format	
			StringWriter strWriter = new StringWriter(CultureInfo.CurrentCulture);
			// This local writer shadows the xmlWriter field, so serialising a schema does not
			// disturb a generator's writer.
			XmlTextWriter xmlWriter = new XmlTextWriter(strWriter);
			if(bFormat)
			{
				xmlWriter.Formatting = Formatting.Indented;
				xmlWriter.Indentation = indentation; 
			}

			//output schema string
			xsd.Write(xmlWriter);			
			// The text comes from the StringWriter after xsd.Write has returned.
			return strWriter.ToString();
		}		
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			try				
			{						
				// Only an explicit Dispose closes the writer. The field is cleared in every case,
				// so a second Dispose does nothing.
				if( disposing && xmlWriter != null )					
				{						
					xmlWriter.Close();				
				}			
			}	
			finally			
			{				
				if(xmlWriter != null)				
				{								
					xmlWriter = null;				
				}			
			}	
		}

		private void ValidationCallback(object sender, ValidationEventArgs args)
		{
			//validationMessage
			if (args.Severity == XmlSeverityType.Warning)  
			{
				// The message takes two lines, for example "WARNING: line(3) position(7) "
				// followed by "MESSAGE: " and the reader's text; the line and position come from
				// the exception attached to the event.
				validationMessage.AppendLine("WARNING: line(" + args.Exception.LineNumber + ") position(" + 
											args.Exception.LinePosition +") ");
				validationMessage.AppendLine("MESSAGE: " + args.Message);
			}
			else if (args.Severity == XmlSeverityType.Error) 
			{
				// Errors use the same two-line layout with an ERROR prefix.
				validationMessage.AppendLine("ERROR: line(" + args.Exception.LineNumber + ") position(" + 
											args.Exception.LinePosition +") ");
				validationMessage.AppendLine("MESSAGE: " + args.Message);
			}
		}	
		#endregion	

		#region [ Genarate XmlInstance From an XSD
		
		#region [ Public methods ]

		/// <summary>
		/// Genarate XmlInstance From a URI or Path of an XSD
		/// </summary>
		/// <param name="path">The URI or Path of an xsd.</param>
		/// <returns>An xin</returns>
		public XmlDocument GenerateXmlInstance(string path, string server, string userName, string password)
		{			
			// The XmlSchema overload creates its own builder and writer, which replace the ones
			// made here.
			stringBuilder = new StringBuilder();
			xmlWriter = new XmlTextWriter(new System.IO.StringWriter(stringBuilder, CultureInfo.CurrentCulture));
			// This calls the four-string loader, which uses a proxy only if server, user name and
			// password are all non-null.
			XmlSchema xsd = GetXmlSchema(path, server, userName, password);
			return GenerateXmlInstance(xsd);
		}

		/// <summary>
		/// Genarate XmlInstance From an Xml Schema string
		/// Could be directly format like &gt;xs:schema ..... &lt;/xs:schema&gt;
		/// </summary>
		/// <param name="source">The content of an xsd.</param>
		/// <returns>An xin</returns>
		public XmlDocument GenerateXmlInstance(string source)
		{			
			// As above, the builder and writer are replaced by the XmlSchema overload.
			stringBuilder = new StringBuilder();
			xmlWriter = new XmlTextWriter(new System.IO.StringWriter(stringBuilder, CultureInfo.CurrentCulture));
			XmlSchema xsd = GetXmlSchema(source);
			return GenerateXmlInstance(xsd);
		}

		/// <summary>
		/// Genarate XmlInstance From a compiled Xml Schema
		/// </summary>
		/// <param name="xmlSchemaObject">The Xml Schema</param>
		/// <returns>An xin</returns>
		public XmlDocument GenerateXmlInstance(XmlSchema xmlSchemaObject)
		{		
			// Every generation starts a new buffer, so text from an earlier run is not carried
			// over.
			stringBuilder = new StringBuilder();
			xmlWriter = new XmlTextWriter(new System.IO.StringWriter(stringBuilder, CultureInfo.CurrentCulture));
			try
			{
				// Stored for the lookups of base types and attribute groups made during the
				// recursive walk.
				xmlSchema = xmlSchemaObject;

				//The first element is the root of the sample
				foreach (XmlSchemaElement element in xmlSchema.Elements.Values)
				{
					// Only the first global element in the compiled Elements table is written, and
					// it becomes the document root. With no global elements the builder stays
					// empty, and LoadXml below throws, which is rewrapped.
					WriteSampleElement(element);
					break;
				}	
				
				//Convert StringBuilder to XmlDocument
				XmlDocument doc = new XmlDocument();
				// The text is parsed back so the caller gets a DOM; generated text that is not
				// well-formed fails here.
				doc.LoadXml(stringBuilder.ToString());
				return doc;				
			}
			catch(Exception e)
			{
				throw new XmlExceptionHandler(e.Message, e);
			}
		}


		/// <summary>
		/// Gets or sets repeat number of elements.
		/// </summary>
		/// <value>Repeat number of elements. Default value is 1.</value>
		public int RepeatNumber
		{
			// A value of zero or less makes WriteSampleParticle write no children.
			get{return repeat_number;}
			set{repeat_number = value;}
		}

		/// <summary>
		/// Gets or sets a value indicating the simple value of elements
		/// </summary>
		/// <value>True if the value of elements is empty or just indicate type. Default value id false.</value>
		public bool EmptyValue
		{
			// Read at write time by WriteSampleDataValue.
			get{return bEmptyValue;}
			set{bEmptyValue = value;}
		}


		#endregion

		#region [ Private Method ] 

		/// <summary>
		/// Write element
		/// </summary>
		/// <param name="element"></param>
		private void WriteSampleElement(XmlSchemaElement element)	
		{		
			//Write name	
			xmlWriter.WriteStartElement(element.QualifiedName.Name, element.QualifiedName.Namespace);		

			//Check element type
			if(element.ElementSchemaType is XmlSchemaComplexType)
			{
				//Complex type
				XmlSchemaComplexType complexType = (XmlSchemaComplexType)element.ElementSchemaType;
				
				//content of element with base element
				if(complexType.ContentModel != null)
				{
					// A type with simple or complex content takes its attributes and particles
					// from the extension or restriction, not from the type itself.
					WriteSampleContentValue(complexType.ContentModel.Content);
				}
				else
				{
					//Attribute
					if(complexType.Attributes != null)
						WriteSampleAttributes(complexType.Attributes);

					//Parti
					if(complexType.Particle != null)
						WriteSampleParticle(complexType.Particle);	
				}
			}
			else if(element.ElementSchemaType is XmlSchemaSimpleType)
			{
				//Direct define simple type in schema
				WriteSampleValue(element.ElementSchemaType);
			}
			else
			{
				//refered simple type
				WriteSampleValue(element.SchemaTypeName.Name);
			}	
			// Closes the element opened at the top. In every branch attributes are written before
			// child elements or text, as the writer requires.
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Get value of element with base element or value.
		/// </summary>
		/// <param name="content"></param>
		private void WriteSampleContentValue(XmlSchemaContent content)	
		{
			//If ComplexContent, either "extension" or "restriction".
			if(content is XmlSchemaComplexContentExtension)
			{
				// Output order is base attributes, extension attributes, base particle, then
				// extension particle, so derived content follows base content.
				XmlSchemaComplexContentExtension complexContentExtension = (XmlSchemaComplexContentExtension)content;
				XmlQualifiedName baseName = complexContentExtension.BaseTypeName;
				// The base is looked up only among this schema's named types. A base that is not
				// found gives null here, and neither branch below runs.
				XmlSchemaObject baseSchemaObject = xmlSchema.SchemaTypes[baseName];
				
				if(baseSchemaObject is XmlSchemaComplexType)
				{
					XmlSchemaComplexType baseComplexType = (XmlSchemaComplexType)baseSchemaObject;
					if(baseComplexType.Attributes != null)
						WriteSampleAttributes(baseComplexType.Attributes);
					if(complexContentExtension.Attributes != null)
						WriteSampleAttributes(complexContentExtension.Attributes);
					//Parti
					if(baseComplexType.Particle != null)
						WriteSampleParticle(baseComplexType.Particle);	
				}
				else if(baseSchemaObject is XmlSchemaSimpleType)
				{
					// A simple base writes a text value instead of attributes and children.
					WriteSampleValue(baseSchemaObject);
				}
				
				if(complexContentExtension.Particle != null)
					WriteSampleParticle(complexContentExtension.Particle);	
			}
			else if(content is XmlSchemaComplexContentRestriction)
			{
				// A restriction restates the allowed content, so only its own attributes and
				// particle are written.
				XmlSchemaComplexContentRestriction complexContentRestriction = (XmlSchemaComplexContentRestriction)content;
				
				if(complexContentRestriction.Attributes != null)
					WriteSampleAttributes(complexContentRestriction.Attributes);
				
				if(complexContentRestriction.Particle != null)
					WriteSampleParticle(complexContentRestriction.Particle);
			}
			//If SimpleContent, either "extension" or "restriction".
			else if(content is XmlSchemaSimpleContentExtension)
			{
				XmlSchemaSimpleContentExtension simpleContentExtension = (XmlSchemaSimpleContentExtension)content;
				XmlQualifiedName baseName = simpleContentExtension.BaseTypeName;
				// A built-in base such as xs:string is not in SchemaTypes, so the built-in type is
				// the fallback; its qualified name, here "string", then selects the sample.
				XmlSchemaObject baseSchemaObject = xmlSchema.SchemaTypes[baseName] ?? XmlSchemaType.GetBuiltInSimpleType(baseName);
				
				if(simpleContentExtension.Attributes != null)
					WriteSampleAttributes(simpleContentExtension.Attributes);
				WriteSampleValue(baseSchemaObject);
			}
			else if(content is XmlSchemaSimpleContentRestriction)
			{
				// A simple-content restriction writes only its attributes and no text value.
				XmlSchemaSimpleContentRestriction simpleContentRestriction = (XmlSchemaSimpleContentRestriction)content;
				
				if(simpleContentRestriction.Attributes != null)
					WriteSampleAttributes(simpleContentRestriction.Attributes);
			}
		}

		/// <summary>
		/// Any entry that is not an XmlSchemaAttribute is treated as a group reference and looked
		/// up in this schema's AttributeGroups.
		/// </summary>
		private void WriteSampleAttributes(XmlSchemaObjectCollection attributes)
		{
			foreach(object obj in attributes)
			{
				//Check Attribute or Attributegroup
				if(obj is XmlSchemaAttribute)
				{
					//Directly define Attribute, create Attribute node
					WriteSampleAttribute((XmlSchemaAttribute)obj);
				}
				else 
				{
					//refer to Attributegroup. Creat nodes from attributegroup.
					XmlSchemaAttributeGroup attributeGroup = (XmlSchemaAttributeGroup)xmlSchema.AttributeGroups[((XmlSchemaAttributeGroupRef)obj).RefName];
					// Recursing expands nested groups in place.
					WriteSampleAttributes(attributeGroup.Attributes);
				}
			}	
		}

		/// <summary>
		/// The compiled AttributeSchemaType is preferred, and the declared type name is the
		/// fallback. The value passes through the same sample writers as element text.
		/// </summary>
		private void WriteSampleAttribute(XmlSchemaAttribute attribute)	
		{
			//Write name
			xmlWriter.WriteStartAttribute(attribute.QualifiedName.Name, attribute.QualifiedName.Namespace);
			//Write value
			//Referred type (name)
			if(attribute.AttributeSchemaType != null)
				WriteSampleValue(attribute.AttributeSchemaType);
			else
				WriteSampleValue(attribute.SchemaTypeName.Name);
			xmlWriter.WriteEndAttribute();
		}	

		/// <summary>
		/// Each particle is written min(RepeatNumber, MaxOccurs) times. For example, with
		/// RepeatNumber 3, maxOccurs 2 gives two copies and unbounded gives three. Items with
		/// minOccurs 0 are written as well.
		/// </summary>
		private void WriteSampleParticle(XmlSchemaParticle particle)	
		{

			decimal maxOccurs = repeat_number;
			if (particle.MaxOccurs < repeat_number)
				maxOccurs = particle.MaxOccurs;

			for(int i=0; i<maxOccurs; i++)
			{
				//Element, call WriteSampleElement
				if(particle is XmlSchemaElement)
				{
					WriteSampleElement((XmlSchemaElement)particle);
				}
				//Sequence, call WriteSampleParticle
				else if(particle is XmlSchemaSequence)
				{
					// A sequence repeats as a whole: each pass writes every item in order, and
					// each item applies its own limit. Choice, all and any particles fall to the
					// last branch and write the not-supported text.
					foreach(XmlSchemaParticle newParticle in ((XmlSchemaSequence)particle).Items)
					{
						WriteSampleParticle(newParticle);
					}
				}
				else
					xmlWriter.WriteString(NOT_SUPPORT + particle.ToString());
			}
		}

		/// <summary>
		/// Write simple type value to xml writer
		/// </summary>
		/// <param name="schemaType"></param>
		private void WriteSampleValue(object schemaType)				
		{	
			//directly define SimpleType in element or attriteus
			if(schemaType is XmlSchemaSimpleType)
			{
				// A restriction with at least one facet is sampled from its facets. Otherwise, as
				// for lists, unions and restrictions without facets, the type's qualified name
				// picks the value.
				XmlSchemaSimpleTypeContent simpleType = ((XmlSchemaSimpleType)schemaType).Content;
   
				//Restriction or List
				if(simpleType is XmlSchemaSimpleTypeRestriction && ((XmlSchemaSimpleTypeRestriction)simpleType).Facets.Count > 0)
					WriteSampleRestrictionValue((XmlSchemaSimpleTypeRestriction)simpleType);
				else
					//Write Sample Value bases on SchemaType name
					WriteSampleDataValue(((XmlSchemaSimpleType)schemaType).QualifiedName.Name);
			}			
			else
			{					
				//refered SimpleType
				WriteSampleDataValue(((XmlSchemaType)schemaType).Name);
			}
		}

		/// <summary>
		/// Write a simple data type value to xml writer.
		/// </summary>
		/// <param name="typeName"></param>
		private void WriteSampleValue(string typeName)	
		{
			//Write Sample Value bases on SchemaType name
			WriteSampleDataValue(typeName);
		}


			/// <summary>
			/// Every typed value passes through here, so switching EmptyValue between generations
			/// changes the mode of all values.
			/// </summary>
			private void WriteSampleDataValue(string type)
			{
				if(bEmptyValue)
					WriteSampleDataWithEmptyValue(type);
				else
					WriteSampleDataWithValue(type);			
			}

			/// <summary>
			/// Picks a sample by case-insensitive type name, with a new Random on each call, so two
			/// runs usually differ. For example, int gives 0 to 99, string gives text like
			/// string42, and nonPositiveInteger gives "-" plus 0 to 99. Float, decimal and double
			/// divide 0 to 99 by 10 to 19 and format with "#.00" in the invariant culture: 57/12
			/// gives 4.75, while 0 gives .00 because # drops the leading zero. Names not listed,
			/// such as dateTime, write the not-supported text.
			/// </summary>
			private void WriteSampleDataWithValue(string type)
			{
				Random random = new Random();
				if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_BOOLEAN)
					xmlWriter.WriteString(BOOL_VALUE);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_INT ||
						type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_INTEGER ||
						type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_LONG)
					xmlWriter.WriteString(random.Next(RANDOM_VALUE).ToString(CultureInfo.CurrentCulture));
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_FLOAT ||
						type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_DECIMAL ||
						type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_DOUBLE)
					xmlWriter.WriteString(((float)random.Next(RANDOM_VALUE) / random.Next(RANDOM_LOWER, RANDOM_UPPER)).ToString("#.00",CultureInfo.InvariantCulture));
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_QNAME)
					xmlWriter.WriteString(QUALIFIED_NAME_VALUE + random.Next(RANDOM_VALUE).ToString(CultureInfo.CurrentCulture));
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_DATE)
					xmlWriter.WriteString(DATE_VALUE);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_TIME)
					xmlWriter.WriteString(TIME_VALUE);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_STRING)
					xmlWriter.WriteString(STRING_VALUE + random.Next(RANDOM_VALUE).ToString(CultureInfo.CurrentCulture));
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_UNSIGNEDLONG ||
						type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_UNSIGNEDINT ||
						type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_UNSIGNEDSHORT)
					xmlWriter.WriteString(random.Next(RANDOM_VALUE).ToString(CultureInfo.CurrentCulture));
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_NONNEGATIVEINTEGER)
					xmlWriter.WriteString(random.Next(RANDOM_VALUE).ToString(CultureInfo.CurrentCulture));
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_NONPOSITIVEINTEGER)
					xmlWriter.WriteString("-" + random.Next(RANDOM_VALUE).ToString(CultureInfo.CurrentCulture));
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == EMPTY_STRING)
					xmlWriter.WriteString(STRING_VALUE + random.Next(RANDOM_VALUE).ToString(CultureInfo.CurrentCulture));
				else
					xmlWriter.WriteString(NOT_SUPPORT + type);				
			}

			/// <summary>
			/// Uses the same name matching with fixed placeholders. Numbers become 0 or 0.00,
			/// string and QName become empty text, and boolean, date and time keep the samples of
			/// the random mode.
			/// </summary>
			private void WriteSampleDataWithEmptyValue(string type)
			{
				if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_BOOLEAN)
					xmlWriter.WriteString(BOOL_VALUE);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_INT ||
					type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_INTEGER ||
					type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_LONG)
					xmlWriter.WriteString(EMPTY_INT);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_FLOAT ||
						type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_DECIMAL ||
						type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_DOUBLE)
					xmlWriter.WriteString(EMPTY_DOUBLE);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_QNAME)
					xmlWriter.WriteString(EMPTY_STRING);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_DATE)
					xmlWriter.WriteString(DATE_VALUE);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_TIME)
					xmlWriter.WriteString(TIME_VALUE);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_STRING)
					xmlWriter.WriteString(EMPTY_STRING);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_UNSIGNEDLONG ||
						type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_UNSIGNEDINT ||
						type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_UNSIGNEDSHORT)
					xmlWriter.WriteString(EMPTY_INT);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_NONNEGATIVEINTEGER)
					xmlWriter.WriteString(EMPTY_INT);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == XSD_TYPE_NONPOSITIVEINTEGER)
					xmlWriter.WriteString(EMPTY_INT);
				else if(type.ToLower(CultureInfo.CurrentCulture).Trim() == EMPTY_STRING)
					xmlWriter.WriteString(EMPTY_STRING);
				else
					xmlWriter.WriteString(NOT_SUPPORT + type);				
			}


		/// <summary>
		/// Facets are visited in schema order, and several can add to the same text. Enumeration
		/// and the min or max inclusive and exclusive facets end the scan after writing. For
		/// example, enumerations A, B, C write only A, and a pattern followed by an enumeration
		/// writes the pattern sample and then A. Length and fractionDigits write nothing, while
		/// maxLength 10 writes "10".
		/// </summary>
		private void WriteSampleRestrictionValue(XmlSchemaSimpleTypeRestriction schemaType)
		{
			//Facet
			foreach(XmlSchemaObject obj in schemaType.Facets)	
			{
				if (obj is XmlSchemaEnumerationFacet)
				{
					xmlWriter.WriteString(((XmlSchemaEnumerationFacet)obj).Value);
					break;
				}
				else if (obj is XmlSchemaPatternFacet)
				{
					xmlWriter.WriteString(GetSamplePatternValue(((XmlSchemaPatternFacet)obj).Value));
				}
				else if (obj is XmlSchemaLengthFacet)
				{
				}
				else if (obj is XmlSchemaMaxLengthFacet)
				{
					xmlWriter.WriteString(((XmlSchemaMaxLengthFacet)obj).Value);
				}
				else if (obj is XmlSchemaMaxInclusiveFacet)
				{
					xmlWriter.WriteString(((XmlSchemaMaxInclusiveFacet)obj).Value);
					break;
				}
				else if (obj is XmlSchemaMaxExclusiveFacet)
				{
					xmlWriter.WriteString(((XmlSchemaMaxExclusiveFacet)obj).Value);
					break;
				}
				else if (obj is XmlSchemaMinLengthFacet)
				{
					xmlWriter.WriteString(((XmlSchemaMinLengthFacet)obj).Value);
				}
				else if (obj is XmlSchemaMinInclusiveFacet)
				{
					xmlWriter.WriteString(((XmlSchemaMinInclusiveFacet)obj).Value);
					break;
				}
				else if (obj is XmlSchemaMinExclusiveFacet)
				{
					xmlWriter.WriteString(((XmlSchemaMinExclusiveFacet)obj).Value);
					break;
				}
				else if (obj is XmlSchemaFractionDigitsFacet)
				{
				}
				else if (obj is XmlSchemaTotalDigitsFacet)
				{
					xmlWriter.WriteString(GetSampleTotalDigitsValue(((XmlSchemaTotalDigitsFacet)obj).Value));				
				}
				else if (obj is XmlSchemaWhiteSpaceFacet)
				{
					xmlWriter.WriteString(((XmlSchemaWhiteSpaceFacet)obj).Value);
				}
				else
					xmlWriter.WriteString(NOT_SUPPORT + obj.ToString());
			}			
		}

		
		/// <summary>
		/// Builds as many zeros as the totalDigits value, for example 4 gives 0000. Blank input
		/// gives empty text, and non-numeric text throws from Convert.ToInt32.
		/// </summary>
		private string GetSampleTotalDigitsValue(string pattern)
		{
			if(pattern == null || pattern.Trim() == string.Empty)
				return string.Empty;

			string totalDigits = string.Empty;
			int tdNum = Convert.ToInt32(pattern, CultureInfo.CurrentCulture);
			for(int i=0; i<tdNum; i++)
				totalDigits += "0";
			return totalDigits;
		}
		
		/// <summary>
		/// Replaces each [0-9] class with 1s and then each [A-Z] class with As, and leaves all
		/// other pattern text as it is. For example, [A-Z]{2}-[0-9]{3} becomes [A-Z]{2}-111 and
		/// then AA-111.
		/// </summary>
		private string GetSamplePatternValue(string pattern)
		{
			if(pattern == null || pattern.Trim() == string.Empty)
				return string.Empty;

			//Data Type
			//dataType = [0-9]{6}
			string sampleData = pattern;
			// Each pass removes one class, so the loop ends when none is left.
			while(sampleData.IndexOf("[0-9]") != -1)
			{
				int tempIndex = sampleData.IndexOf("[0-9]");
				string tempFront = sampleData.Substring(0, tempIndex);
				string tempBack = sampleData.Substring(tempIndex + 5);
				// The length check keeps Substring from failing when the class ends the pattern;
				// without a quantifier a single character is written.
				if(tempBack.Length > 0 && tempBack.Substring(0, 1) == "{")
				{
					int tempIndex2 = tempBack.IndexOf("}");
					// Only the lower bound of the quantifier is used, so {2,5} yields two digits.
					int tempCount = Convert.ToInt32(tempBack.Substring(1, tempIndex2 - 1).Split(',')[0], CultureInfo.CurrentCulture);
					for(int i=0; i<tempCount; i++)
					{
						tempFront += "1";
					}
					tempBack = tempBack.Substring(tempIndex2 + 1);
				}
				else
					tempFront += "1";
				
				sampleData = tempFront + tempBack;
			}

			//dataType = [A-Z]{20}
			while(sampleData.IndexOf("[A-Z]") != -1)
			{
				int tempIndex = sampleData.IndexOf("[A-Z]");
				string tempFront = sampleData.Substring(0, tempIndex);
				string tempBack = sampleData.Substring(tempIndex + 5);
				if(tempBack.Length > 0 && tempBack.Substring(0, 1) == "{")
				{
					int tempIndex2 = tempBack.IndexOf("}");
					// The letter loop reads its quantifier the same way, for example [A-Z]{3,8}
					// yields AAA.
					int tempCount = Convert.ToInt32(tempBack.Substring(1, tempIndex2 - 1).Split(',')[0], CultureInfo.CurrentCulture);
					for(int i=0; i<tempCount; i++)
					{
						tempFront += "A";
					}
					tempBack = tempBack.Substring(tempIndex2 + 1);
				}
				else
					tempFront += "A";
				
				sampleData = tempFront + tempBack;
			}
			return sampleData;
		}
		#endregion 
		
		#endregion
	}
}
