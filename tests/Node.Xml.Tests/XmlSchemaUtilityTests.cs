/*
 * Tests for XmlSchemaUtility that load one order schema from text, a temp file, a local HTTP
 * listener and a folder of included and imported files, then check indented schema output,
 * instance validation and generated sample instances. The Order constant and the Valid template
 * feed most tests. SchemaFile writes the schema to a fresh temp path. ServeSchema starts a
 * loopback server that acts both as the schema host and as a proxy that demands authentication.
 * Validation results come back as a bool, with the details in ValidationMessage.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using Node.Xml;
using Xunit;

public class XmlSchemaUtilityTests
{
	/// <summary>
	/// The schema gathers the cases the sample generator must handle: a named enumeration, a
	/// pattern facet, an unbounded repeated element, simple content with an attribute, and complex
	/// content extending the named Base type.
	/// </summary>
	const string Order = @"<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'>
 <xs:simpleType name='Status'><xs:restriction base='xs:string'><xs:enumeration value='open'/><xs:enumeration value='shut'/></xs:restriction></xs:simpleType>
 <xs:complexType name='Base'><xs:sequence><xs:element name='A' type='xs:string'/></xs:sequence><xs:attribute name='id' type='xs:int'/></xs:complexType>
 <xs:element name='Order'><xs:complexType><xs:sequence>
  <xs:element name='Id' type='xs:int'/>
  <xs:element name='Name' type='xs:string'/>
  <xs:element name='When' type='xs:date'/>
  <xs:element name='Status' type='Status'/>
  <xs:element name='Code'><xs:simpleType><xs:restriction base='xs:string'><xs:pattern value='[A-Z]{3}[0-9]{2}'/></xs:restriction></xs:simpleType></xs:element>
  <xs:element name='Line' maxOccurs='unbounded'><xs:complexType><xs:sequence><xs:element name='Qty' type='xs:decimal'/></xs:sequence><xs:attribute name='no' type='xs:int'/></xs:complexType></xs:element>
  <xs:element name='Price'><xs:complexType><xs:simpleContent><xs:extension base='xs:decimal'><xs:attribute name='cur' type='xs:string'/></xs:extension></xs:simpleContent></xs:complexType></xs:element>
  <xs:element name='Item'><xs:complexType><xs:complexContent><xs:extension base='Base'><xs:sequence><xs:element name='B' type='xs:int'/></xs:sequence><xs:attribute name='kind' type='xs:string'/></xs:extension></xs:complexContent></xs:complexType></xs:element>
 </xs:sequence></xs:complexType></xs:element>
</xs:schema>";

	/// <summary>
	/// {0} receives extra attributes for the root, such as a schema location, and {1} the text of
	/// B, which the schema types as xs:int, so passing "two" makes the instance invalid.
	/// </summary>
	const string Valid = "<Order{0}><Id>1</Id><Name>n</Name><When>2020-01-02</When><Status>open</Status><Code>ABC12</Code>"
		+ "<Line no='1'><Qty>1.5</Qty></Line><Price cur='EUR'>2.00</Price><Item id='1' kind='k'><A>a</A><B>{1}</B></Item></Order>";

	static string Instance(string attributes, string b) => string.Format(Valid, attributes, b);

	static string SchemaFile()
	{
		// A GUID in the name keeps files from different tests and runs apart; the files are not
		// deleted afterwards.
		string path = Path.Combine(Path.GetTempPath(), "order-" + Guid.NewGuid() + ".xsd");
		File.WriteAllText(path, Order);
		return path;
	}

	[Fact]
	public void SchemaIsLoadedFromText()
	{
		XmlSchema schema = new XmlSchemaUtility().GetXmlSchema(Order);
		Assert.True(schema.Elements.Contains(new XmlQualifiedName("Order")));
		Assert.True(schema.SchemaTypes.Contains(new XmlQualifiedName("Status")));
	}

	[Fact]
	public void SchemaStringOfAFileIsIndented()
	{
		string text = new XmlSchemaUtility().GetSchemaString(SchemaFile(), true, 4);
		// Carriage returns are stripped so the check holds under either newline style; the
		// expected text also shows attributes rewritten with double quotes and four spaces before
		// the first child of the schema root.
		Assert.Contains("\n    <xs:simpleType name=\"Status\">", text.Replace("\r", ""));
	}

	/// <summary>
	/// Serves the schema on 127.0.0.1: directly, and as a proxy for http://schemas.test/,
	/// which answers 407 until the Basic credentials pu:pp come.
	/// </summary>
	static int ServeSchema()
	{
		// Port 0 lets the system pick a free port, which is read back after Start.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		// Only this exact header line counts as authorized; a wrong password encodes to a
		// different line.
		string credentials = "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("pu:pp"));
		Task.Run(() =>
		{
			// The loop serves one connection at a time, forever, on a background task, so several
			// requests in one test reuse the same listener.
			while (true)
			{
				using TcpClient client = listener.AcceptTcpClient();
				using StreamReader reader = new StreamReader(client.GetStream());
				// Headers are read up to the blank line that ends them; no request body is read.
				string request = reader.ReadLine(), line;
				bool authorized = false;
				while (!string.IsNullOrEmpty(line = reader.ReadLine()))
					authorized |= line == credentials;
				// A proxied request carries the absolute URL in its request line, while a direct
				// one carries only the path. Direct requests therefore always get the schema, and
				// only proxied ones without the right credentials get 407. Content-Length uses the
				// character count, which matches the byte count because the schema text is ASCII.
				string response = request.Contains(" http://schemas.test/") && !authorized
					? "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"p\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
					: "HTTP/1.1 200 OK\r\nContent-Length: " + Order.Length + "\r\nConnection: close\r\n\r\n" + Order;
				byte[] bytes = Encoding.ASCII.GetBytes(response);
				client.GetStream().Write(bytes, 0, bytes.Length);
			}
		});
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	[Fact]
	public void SchemaIsLoadedFromAUrlWithCredentialsOrThroughAProxy()
	{
		XmlSchemaUtility utility = new XmlSchemaUtility();
		string server = "http://127.0.0.1:" + ServeSchema();
		string url = server + "/order.xsd";
		// The server ignores the user and password of a direct request, so this only checks that
		// supplying credentials does not get in the way.
		Assert.True(utility.GetXmlSchema(url, null, "user", "secret", false).Elements.Contains(new XmlQualifiedName("Order")));
		Assert.Contains("<xs:element name=\"Order\">", utility.GetSchemaString("http://schemas.test/order.xsd", server, "pu", "pp", true, 2));
		// The 407 answer must surface as an XmlExceptionHandler whose message carries the status
		// code.
		Assert.Contains("407", Assert.Throws<XmlExceptionHandler>(() => utility.GetXmlSchema("http://schemas.test/order.xsd", server, "pu", "wrong")).Message);
		// The instance names the schema by its HTTP URL, so validation fetches it from the same
		// listener.
		Assert.True(utility.SchemaValidation(Instance(" xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xsi:noNamespaceSchemaLocation='" + url + "'", "2")),
			utility.ValidationMessage);
	}

	[Fact]
	public void IncludedAndImportedSchemasAreLoadedBesideTheSchemaFile()
	{
		// The include and import paths are relative, so they must resolve against the folder of
		// a.xsd.
		string folder = Directory.CreateTempSubdirectory().FullName;
		const string Head = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' elementFormDefault='qualified' ";
		File.WriteAllText(Path.Combine(folder, "a.xsd"), Head + @"targetNamespace='urn:a' xmlns='urn:a' xmlns:b='urn:b'>
 <xs:include schemaLocation='d.xsd'/><xs:import namespace='urn:b' schemaLocation='b.xsd'/>
 <xs:element name='Root'><xs:complexType><xs:sequence><xs:element name='C' type='T'/><xs:element ref='b:B'/></xs:sequence></xs:complexType></xs:element></xs:schema>");
		File.WriteAllText(Path.Combine(folder, "d.xsd"), Head + "targetNamespace='urn:a'><xs:complexType name='T'><xs:sequence><xs:element name='D' type='xs:date'/></xs:sequence></xs:complexType></xs:schema>");
		File.WriteAllText(Path.Combine(folder, "b.xsd"), Head + "targetNamespace='urn:b'><xs:element name='B' type='xs:int'/></xs:schema>");
		XmlSchemaUtility utility = new XmlSchemaUtility();
		XmlSchema schema = utility.GetXmlSchema(Path.Combine(folder, "a.xsd"), null, null, null);
		Assert.True(utility.SchemaValidation("<Root xmlns='urn:a' xmlns:b='urn:b'><C><D>2020-01-02</D></C><b:B>3</b:B></Root>", schema), utility.ValidationMessage);
		XmlDocument sample = utility.GenerateXmlInstance(schema);
		// The first child of Root is C, whose only leaf D is an xs:date from the included file;
		// the generator writes the fixed date 2002-12-12 for it.
		Assert.Equal("2002-12-12", sample.DocumentElement.FirstChild.InnerText);
		// The last child is B from the imported namespace, so its text must parse as an int.
		Assert.True(int.TryParse(sample.DocumentElement.LastChild.InnerText, out _), sample.OuterXml);
	}

	[Fact]
	public void InstanceIsValidatedAgainstTheSchemaItNames()
	{
		XmlSchemaUtility utility = new XmlSchemaUtility();
		string location = " xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xsi:noNamespaceSchemaLocation='" + SchemaFile() + "'";
		Assert.True(utility.SchemaValidation(Instance(location, "2")), utility.ValidationMessage);
		Assert.False(utility.SchemaValidation(Instance(location, "two")));
		// The message names the offending element B and carries the line position.
		Assert.Contains("ERROR: line(", utility.ValidationMessage);
		Assert.Contains("'B'", utility.ValidationMessage);
	}

	[Fact]
	public void InstanceIsValidatedAgainstAGivenSchema()
	{
		XmlSchemaUtility utility = new XmlSchemaUtility();
		Assert.True(utility.SchemaValidation(Instance("", "2"), Order), utility.ValidationMessage);
		// A successful call leaves ValidationMessage empty.
		Assert.Equal("", utility.ValidationMessage);
		Assert.False(utility.SchemaValidation(Instance("", "two"), utility.GetXmlSchema(Order)));
		Assert.StartsWith("ERROR: line(1)", utility.ValidationMessage);
	}

	[Fact]
	public void InstanceThatIsNotWellFormedFailsValidation()
	{
		// The missing end tag for Id yields false rather than an exception.
		Assert.False(new XmlSchemaUtility().SchemaValidation("<Order><Id>1</Order>", Order));
	}

	[Fact]
	public void SchemaThatIsNotWellFormedThrows()
	{
		Assert.Throws<XmlExceptionHandler>(() => new XmlSchemaUtility().GetXmlSchema("<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'>"));
	}

	[Fact]
	public void SampleInstanceHasAValueForEveryNodeAndIsValid()
	{
		// RepeatNumber sets how many copies the unbounded Line element gets, two here.
		XmlSchemaUtility utility = new XmlSchemaUtility { RepeatNumber = 2 };
		XmlDocument sample = utility.GenerateXmlInstance(Order);
		Assert.Equal(2, sample.SelectNodes("/Order/Line").Count);
		Assert.Equal("open", sample.SelectSingleNode("/Order/Status").InnerText);
		// The enumeration yields its first value, and the pattern a matching string, AAA11.
		Assert.Equal("AAA11", sample.SelectSingleNode("/Order/Code").InnerText);
		Assert.StartsWith("string", sample.SelectSingleNode("/Order/Item/@kind").Value);
		// Every leaf element and every attribute must hold text.
		foreach (XmlNode node in sample.SelectNodes("//*[not(*)] | //@*"))
			Assert.NotEqual("", node.InnerText);
		Assert.True(utility.SchemaValidation(sample.OuterXml, Order), utility.ValidationMessage);

		// N is bounded 1 to 10 and gets its lower bound 1. P repeats a digit 2 to 4 times and gets
		// the shortest form, 11. The second global element Other does not become the root, as the
		// /R paths show.
		const string Ranges = @"<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='R'><xs:complexType><xs:sequence>
 <xs:element name='N'><xs:simpleType><xs:restriction base='xs:int'><xs:minInclusive value='1'/><xs:maxInclusive value='10'/></xs:restriction></xs:simpleType></xs:element>
 <xs:element name='P'><xs:simpleType><xs:restriction base='xs:string'><xs:pattern value='[0-9]{2,4}'/></xs:restriction></xs:simpleType></xs:element>
 <xs:element name='D' type='xs:decimal'/></xs:sequence></xs:complexType></xs:element><xs:element name='Other' type='xs:string'/></xs:schema>";
		System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
		// Under de-DE the decimal separator is a comma, so the validation below shows the decimal
		// D is written in XML form regardless of culture; the finally block restores the culture
		// for other tests.
		System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
		try
		{
			sample = utility.GenerateXmlInstance(Ranges);
		}
		finally
		{
			System.Globalization.CultureInfo.CurrentCulture = culture;
		}
		Assert.Equal("1", sample.SelectSingleNode("/R/N").InnerText);
		Assert.Equal("11", sample.SelectSingleNode("/R/P").InnerText);
		Assert.True(utility.SchemaValidation(sample.OuterXml, Ranges), utility.ValidationMessage);
	}

	[Fact]
	public void EmptySampleInstanceHasTheEmptyValues()
	{
		// EmptyValue gives numbers zero, decimals 0.00 and strings the empty value. The date,
		// enumeration and pattern keep generated values, which an empty text would fail, and the
		// final check shows the result still validates.
		XmlSchemaUtility utility = new XmlSchemaUtility { EmptyValue = true };
		XmlDocument sample = utility.GenerateXmlInstance(utility.GetXmlSchema(SchemaFile(), null, null, null));
		Assert.Equal("<Order><Id>0</Id><Name /><When>2002-12-12</When><Status>open</Status><Code>AAA11</Code>"
			+ "<Line no=\"0\"><Qty>0.00</Qty></Line><Price cur=\"\">0.00</Price><Item id=\"0\" kind=\"\"><A /><B>0</B></Item></Order>", sample.OuterXml);
		Assert.True(utility.SchemaValidation(sample.OuterXml, Order), utility.ValidationMessage);
	}
}
