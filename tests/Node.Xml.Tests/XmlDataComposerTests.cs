/*
 * Runs XmlDataComposer against the test database and compares the XML it builds from a template
 * and a mapping script. Each test gives its template and mappings inline. The expected strings fix
 * how rows repeat template elements and how nested mappings, conditionals, keys, dates and
 * namespaces fill them. The tables and procedures are rebuilt before every test, and Db turns off
 * parallel runs so no two tests use them at once.
 */
using System;
using System.Collections;
using System.Xml;
using Node.Xml;
using Xunit;

public class XmlDataComposerTests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so this reset runs before every one: three
	/// customers, Cy with a null status, and orders only for customers 1 and 2.
	/// </summary>
	public XmlDataComposerTests()
	{
		Db.Run("drop table if exists customer, cust_order",
			"create table customer (id int primary key, name varchar(20), status varchar(10), joined datetime)",
			"create table cust_order (id int primary key, customer_id int, total int)",
			"insert into customer values (1, 'Ann', 'gold', '2020-01-31 10:00:00'), (2, 'Bob', 'silver', '2021-02-03 00:00:00'), (3, 'Cy', null, '2022-03-04 00:00:00')",
			"insert into cust_order values (1, 1, 5), (2, 1, 6), (3, 2, 7)",
			"drop procedure if exists orders_of",
			"create procedure orders_of(p_customer int) select total from cust_order where customer_id = p_customer order by id",
			"drop procedure if exists echo",
			"create procedure echo(p_int int, p_dec decimal(10,2), p_date datetime, p_str varchar(10)) select p_int, p_dec, cast(p_date as char) p_date, p_str");
	}

	/// <summary>
	/// Puts the head (variables or metadata) before a DataSource whose type names the provider and
	/// whose value is the test connection string, then the mappings, and returns the filled
	/// template as a string.
	/// </summary>
	static string Generate(string template, string mappings, string head = "")
	{
		XmlDocument instance = new XmlDocument();
		instance.LoadXml(template);
		string mapper = "<MappingScript>" + head + "<DataSource type='MySqlConnector'><Value>" + Db.ConnectionString + "</Value></DataSource>" + mappings + "</MappingScript>";
		return new XmlDataComposer(mapper, instance).Generate();
	}

	[Fact]
	public void TemplateIsFilledWithARowEachAndAStoredProcedureOfTheRow()
	{
		// Customers 1 and 2 each repeat the Customer element, and the nested procedure gets each
		// row's id through @id@; the Variable id of 9 in the head does not take the row's place,
		// as the totals 5, 6 and 7 show.
		Assert.Equal("<Customers><Customer id=\"1\"><Name>Ann</Name><Order><Total>5</Total></Order><Order><Total>6</Total></Order></Customer>"
			+ "<Customer id=\"2\"><Name>Bob</Name><Order><Total>7</Total></Order></Customer></Customers>",
			Generate("<Customers><Customer id=''><Name/><Order><Total/></Order></Customer></Customers>",
				@"<Mapping><Element><Name>Customers/Customer</Name></Element><SQL keys='id'>select id, name from customer where id &lt; 3 order by id</SQL>
				<Map><Element>@id</Element><Value>id</Value></Map><Map><Element>Name</Element><Value>name</Value></Map>
				<Mapping><Element><Name>Order</Name></Element><SQL storedProcedure='orders_of'><Parameter name='p_customer' type='integer'>@id@</Parameter></SQL>
				<Map><Element>Total</Element><Value>total</Value></Map></Mapping></Mapping>", "<Variable><Key name='id'>9</Key></Variable>"));
	}

	[Fact]
	public void StoredProcedureParametersAreTyped()
	{
		// The {0} is filled by string.Format, so one mapping serves both the good value 7 and the
		// bad value x; @region@ comes from the head's Variable.
		string mapping = @"<Mapping><Element><Name>R</Name></Element><SQL storedProcedure='echo'><Parameter name='p_int' type='integer'>{0}</Parameter>
			<Parameter name='p_dec' type='decimal'>2.5</Parameter><Parameter name='p_date' type='datetime'>2020-01-02 03:04:05</Parameter>
			<Parameter name='p_str' type='string'>@region@</Parameter></SQL><Map><Element>.</Element><Value>p_int</Value><Value type='Constant'>|</Value>
			<Value>p_dec</Value><Value type='Constant'>|</Value><Value>p_date</Value><Value type='Constant'>|</Value><Value>p_str</Value></Map></Mapping>";
		// The decimal comes back as 2.50 because the procedure's parameter is decimal(10,2), and
		// the date is cast to char inside the procedure.
		Assert.Equal("<R>7|2.50|2020-01-02 03:04:05|EU</R>", Generate("<R/>", string.Format(mapping, 7), "<Variable><Key name='region'>EU</Key></Variable>"));
		Assert.Equal("Could Not Convert x to a integer for Parameter p_int in Stored Procedure echo",
			Assert.Throws<XmlException>(() => Generate("<R/>", string.Format(mapping, "x"))).Message);
	}

	[Fact]
	public void ConditionalKeepsTheBranchThatHoldsAndDropsTheOthers()
	{
		// Ann's status is gold, so the if holds; Bob's id is 2, so the elseif holds; Cy's status
		// is null, so the else holds, and each customer keeps only the element of its own branch.
		Assert.Equal("<r><C><Gold>Ann</Gold></C><C><Silver>Bob</Silver></C><C><Plain>Cy</Plain></C></r>",
			Generate("<r><C><Gold/><Silver/><Plain/></C></r>", @"<Mapping><Element><Name>r/C</Name></Element><SQL>select id, name, status from customer order by id</SQL>
				<Conditional><if><Column value='gold'>status</Column><Map><Element>Gold</Element><Value>name</Value></Map><Drop>Gold</Drop></if>
				<elseif id='s'><Column value='2'>id</Column><Map><Element>Silver</Element><Value>name</Value></Map><Drop>Silver</Drop></elseif>
				<else><Map><Element>Plain</Element><Value>name</Value></Map><Drop>Plain</Drop></else></Conditional></Mapping>"));
	}

	[Fact]
	public void OptionalMappingWithoutRowsRemovesItsElements()
	{
		// Only customers 2 and 3 are read; Cy has no orders, so the optional mapping leaves no
		// Order element under Cy.
		Assert.Equal("<r><C><Name>Bob</Name><Order><Total>7</Total></Order></C><C><Name>Cy</Name></C></r>",
			Generate("<r><C><Name/><Order><Total/></Order></C></r>", @"<Mapping><Element><Name>r/C</Name></Element><SQL keys='id'>select id, name from customer where id > 1 order by id</SQL>
				<Map><Element>Name</Element><Value>name</Value></Map><Mapping mandatory='false' remove='Order'><Element><Name>Order</Name></Element>
				<SQL>select total from cust_order where customer_id = @id@</SQL><Map><Element>Total</Element><Value>total</Value></Map></Mapping></Mapping>"));
	}

	[Fact]
	public void MapValuesAndDatesAreFormed()
	{
		// Count numbers the rows 1 and 2; region is neither a column nor a key of the query, so it
		// takes the head's Variable; appendSpaces puts one space after #. One month after
		// 2020-01-31 gives 2020-02-29, the month's last day, and after 2021-02-03 gives
		// 2021-03-03.
		Assert.Equal("<r><C><No>1</No><Key>1</Key><Region>EU</Region><Label># Ann</Label><Since>2020/01/31</Since><Due>2020-02-29</Due><Year>" + DateTime.Now.Year + "</Year></C>"
			+ "<C><No>2</No><Key>2</Key><Region>EU</Region><Label># Bob</Label><Since>2021/02/03</Since><Due>2021-03-03</Due><Year>" + DateTime.Now.Year + "</Year></C></r>",
			Generate("<r><C><No/><Key/><Region/><Label/><Since/><Due/><Year/></C></r>", @"<Mapping><Element><Name>r/C</Name></Element>
				<SQL keys='id'>select id, name, joined from customer where id &lt; 3 order by id</SQL>
				<Map><Element>No</Element><Value type='Count'/></Map><Map><Element>Key</Element><Value type='DBKey'>id</Value></Map>
				<Map><Element>Region</Element><Value type='DBKey'>region</Value></Map>
				<Map><Element>Label</Element><Value type='Constant'>#</Value><Value appendSpaces='1'>name</Value></Map>
				<Map><Element type='Date' format='yyyy/MM/dd'>Since</Element><Value>joined</Value></Map>
				<Map><Element type='Date' format='yyyy-MM-dd'>Due</Element><Value type='AddDate'><AddDate><Source>joined</Source><Add type='Months'>1</Add></AddDate></Value></Map>
				<Map><Element type='Date' format='yyyy'>Year</Element><Value type='CurrentDateTime'/></Map></Mapping>", "<Variable><Key name='region'>EU</Key></Variable>"));
	}

	[Fact]
	public void MetaDataNamespacesReachTheTemplate()
	{
		// Only the prefix c is declared in the MetaData and used in the Name path; x:Name is still
		// filled, and the Note that resets the default namespace stays as it was.
		Assert.Equal("<Customers xmlns=\"urn:c\" xmlns:x=\"urn:x\"><Customer><x:Name>Ann</x:Name><Note xmlns=\"\" /></Customer></Customers>",
			Generate("<Customers xmlns='urn:c' xmlns:x='urn:x'><Customer><x:Name/><Note xmlns=''/></Customer></Customers>", @"<Mapping><Element><Name>c:Customers/c:Customer</Name></Element>
				<SQL>select name from customer where id = 1</SQL><Map><Element>x:Name</Element><Value>name</Value></Map></Mapping>",
				"<MetaData><Namespaces><NameValues><Name>c</Name><Value>urn:c</Value></NameValues></Namespaces></MetaData>"));
	}

	[Fact]
	public void KeysAndDatabaseCanBeHandedIn()
	{
		// Each C of the template is repeated for the rows its own Id lets through: Id 2 yields Ann
		// and Bob, Id 1 yields Ann alone.
		XmlDocument instance = new XmlDocument();
		instance.LoadXml("<r><C><Id>2</Id><Name/></C><C><Id>1</Id><Name/></C></r>");
		// The literal 'x@y' holds an @ that is expected to stay as written, and the status key
		// below holds a backslash, yet the query still runs.
		XmlDataComposer composer = new XmlDataComposer(@"<MappingScript><Mapping><Element><Name>r/C</Name></Element><InstanceKeys><Key name='cid'>Id</Key></InstanceKeys>
			<SQL>select name from customer where name &lt;&gt; 'x@y' and id &lt;= @cid@ and status &lt;&gt; '@status@' order by id</SQL><Map><Element>Name</Element><Value>name</Value></Map></Mapping></MappingScript>", instance);
		// This script has no DataSource, so the adapter is set on the composer directly.
		composer.DB = Db.Adapter();
		composer.KeyValues = new Hashtable { { "status", "a\\" } };
		Assert.Equal("<r><C><Id>2</Id><Name>Ann</Name></C><C><Id>2</Id><Name>Bob</Name></C><C><Id>1</Id><Name>Ann</Name></C></r>", composer.Generate());
	}

	[Fact]
	public void MissingMapperOrDataSourceTypeThrows()
	{
		XmlDocument instance = new XmlDocument();
		instance.LoadXml("<r/>");
		// A null mapper and a DataSource without a type attribute each throw XmlExceptionHandler
		// with the message shown.
		Assert.Equal("No Mapper Found", Assert.Throws<XmlExceptionHandler>(() => new XmlDataComposer(null, instance).Generate()).Message);
		Assert.Equal("DataSource Type is Not Specified", Assert.Throws<XmlExceptionHandler>(() =>
			new XmlDataComposer("<MappingScript><DataSource><Value>x</Value></DataSource></MappingScript>", instance).Generate()).Message);
	}
}
