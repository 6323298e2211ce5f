/*
 * Runs XmlDataPopulator against the test database and checks the rows it writes from XML documents
 * under a mapping script. The mappings decide per record whether a row is inserted, updated or
 * left alone. They draw new primary keys from the key_counter table and fill child rows with the
 * parent's key. Convert returns SUCCESS or the error text, and the failure cases check that
 * nothing of a failed run stays behind, counters included.
 */
using System.Collections;
using System.Xml;
using Node.Xml;
using Xunit;

public class XmlDataPopulatorTests
{
	/// <summary>
	/// The {0} sets the quantity of Bob's second line; B2\\ is an order number ending in a
	/// backslash.
	/// </summary>
	const string Orders = "<Orders><Order><No>A1</No><Customer>Ann</Customer><Line no='1'><Qty>5</Qty></Line></Order>"
		+ "<Order><No>B2\\</No><Customer>Bob</Customer><Line no='1'><Qty>7</Qty></Line><Line no='2'><Qty>{0}</Qty></Line></Order></Orders>";

	/// <summary>
	/// The {0} takes the connection string. Orders are matched by number and updated or inserted,
	/// each Line is inserted with its parent's id through the DBKey element, and new ids come from
	/// key_counter.
	/// </summary>
	const string OrderMapping = @"<MappingScript>
 <DataSource providerName='MySqlConnector'><Value>{0}</Value></DataSource>
 <PrimaryKeyIdentityTable><TableName>key_counter</TableName><TableColumnName>table_name</TableColumnName>
  <ColumnColumnName>column_name</ColumnColumnName><LastUsedColumnName>last_used</LastUsedColumnName></PrimaryKeyIdentityTable>
 <Mapping type='INSERT,UPDATE'>
  <RootXPath>/Orders/Order</RootXPath>
  <InstanceKeys><Key name='no'>No</Key></InstanceKeys>
  <SQL table='orders' keys='id'>select * from orders where order_no = '@no@'</SQL>
  <PrimaryKey><Table>orders</Table><Column>id</Column></PrimaryKey>
  <Map><Value>order_no</Value><Element>No</Element></Map>
  <Map><Value>customer</Value><Element>Customer</Element></Map>
  <Mapping type='INSERT'>
   <RootXPath>Line</RootXPath>
   <InstanceKeys><Key name='line'>@no</Key></InstanceKeys>
   <SQL table='order_line'>select * from order_line where order_id = '@id@' and line_no = '@line@'</SQL>
   <PrimaryKey><Table>order_line</Table><Column>id</Column></PrimaryKey>
   <Map><Value>order_id</Value><Element type='DBKey'>id</Element></Map>
   <Map><Value>line_no</Value><Element>@no</Element></Map>
   <Map><Value>qty</Value><Element>Qty</Element></Map>
  </Mapping>
 </Mapping>
</MappingScript>";

	/// <summary>
	/// Order A1 already has id 1, and the counters start at 10 for orders and 100 for order lines.
	/// </summary>
	public XmlDataPopulatorTests()
	{
		Db.Run("drop table if exists orders, order_line, key_counter",
			"create table orders (id int primary key, order_no varchar(10), customer varchar(20), note varchar(20))",
			"create table order_line (id int primary key, order_id int, line_no int, qty int)",
			"create table key_counter (table_name varchar(30), column_name varchar(30), last_used int)",
			"insert into orders values (1, 'A1', 'old', null)",
			"insert into key_counter values ('orders', 'id', 10), ('order_line', 'id', 100)");
	}

	static XmlDocument Document(string xml)
	{
		XmlDocument document = new XmlDocument();
		document.LoadXml(xml);
		return document;
	}

	static string Convert(string mapping, string xml)
	{
		// Returns the status of Convert: SUCCESS, or the error text.
		return new XmlDataPopulator(string.Format(mapping, Db.ConnectionString), Document(xml)).Convert();
	}

	[Fact]
	public void RecordsUpdateOrInsertRowsAndChildRowsAreNumbered()
	{
		Assert.Equal("SUCCESS", Convert(OrderMapping, string.Format(Orders, 8)));
		// A1 is updated in place; B2\ is new and gets id 11, one past its counter of 10, with the
		// backslash kept.
		Assert.Equal("1,A1,Ann,;11,B2\\,Bob,", Db.Rows("select * from orders order by id"));
		// Every line is new: ids run 101 to 103 from the counter of 100, and order_id takes the
		// parent's id, 1 or 11.
		Assert.Equal("101,1,1,5;102,11,1,7;103,11,2,8", Db.Rows("select * from order_line order by id"));
		Assert.Equal("orders,id,11;order_line,id,103", Db.Rows("select * from key_counter"));
	}

	[Theory]
	[InlineData("eight", "qty")]
	[InlineData("8", "gone", "last_used</", "gone</")]
	[InlineData("8", "'@qty@'", "<Value>qty<", "<Value>@qty@<")]
	public void FailedConvertLeavesNoRowAndReturnsTheError(string qty, string error, string from = "{0}", string to = "{0}")
	{
		string status = Convert(OrderMapping.Replace(from, to), string.Format(Orders, qty));
		Assert.NotEqual("SUCCESS", status);
		Assert.Contains(error, status);
		// The update of A1, made before the failure, is gone as well, as are the lines and the
		// counter steps.
		Assert.Equal("1,A1,old,", Db.Rows("select * from orders"));
		Assert.Equal("", Db.Rows("select * from order_line"));
		Assert.Equal("orders,id,10;order_line,id,100", Db.Rows("select * from key_counter"));
	}

	[Fact]
	public void KeysAndDatabaseSetBeforeConvertReachTheMapping()
	{
		// No DataSource here: the adapter is set on the populator, and order_no and id come only
		// from the key pairs handed in.
		XmlDataPopulator populator = new XmlDataPopulator(@"<MappingScript><Variable><Key name='who'>feed</Key></Variable><Mapping type='UPDATE'><RootXPath>/Order</RootXPath>
			<SQL>select * from orders where (order_no, id) = ('@order_no@', '@id@')</SQL><Map><Value>customer</Value><Element type='InstanceKey'>who</Element></Map></Mapping></MappingScript>",
			Document("<Order/>"));
		populator.DB = Db.Adapter();
		Hashtable keys = new Hashtable { { "order_no", "A1" }, { "id", 1 }, { "who", "Kim" } };
		// The pair who replaces the script's Variable of the same name, so customer becomes Kim,
		// not feed.
		populator.SetKeyValuePairs(keys);
		Assert.Equal("SUCCESS", populator.Convert());
		Assert.Equal("1,A1,Kim,", Db.Rows("select * from orders"));
		// The populator keeps the very Hashtable it was given.
		Assert.Same(keys, populator.KeyValuePairs);
	}

	/// <summary>
	/// Wraps a mapping with a Variable src of feed and a DataSource whose {0} takes the connection
	/// string.
	/// </summary>
	static string Mapping(string mapping) => "<MappingScript><Variable><Key name='src'>feed</Key></Variable>"
		+ "<DataSource providerName='MySqlConnector'><Value>{0}</Value></DataSource>" + mapping + "</MappingScript>";

	[Fact]
	public void MapsFillTheInsertedRow()
	{
		Db.Run("drop table if exists item", "create table item (id int primary key, code varchar(10), name varchar(40), kind varchar(10), made datetime, due datetime, src varchar(10))");
		string mapping = Mapping(@"<Mapping type='INSERT'><RootXPath>/Items/Item</RootXPath><InstanceKeys><Key name='code'>Code</Key></InstanceKeys>
			<SQL>select * from item where code = '@code@'</SQL>
			<Map><Value>id</Value><Element>Id</Element></Map>
			<Map maxLength='1'><Value>code</Value><Element type='InstanceKey'>code</Element></Map>
			<Map><Value>name</Value><Element>First</Element></Map>
			<Map concat=' '><Value>name</Value><Element>Last</Element></Map>
			<Map><Value>made</Value><Element type='Date'>Made</Element></Map>
			<Map><Value>due</Value><Element type='Complex'><AddDate><Source type='DB'>made</Source><Add type='Days'>3</Add><Add type='Months'>1</Add></AddDate></Element></Map>
			<Map><Value>src</Value><Element type='InstanceKey'>src</Element></Map>
			<Conditional><if><Element type='DB' value='3'>id</Element><Element value='a'>Kind</Element><Map><Value>kind</Value><Element type='Constant'>A</Element></Map></if>
			<elseif><Element value='b'>Kind</Element><Map><Value>kind</Value><Element type='Constant'>B</Element></Map></elseif>
			<elseif><Element value='b'>Kind</Element><Map><Value>kind</Value><Element type='Constant'>D</Element></Map></elseif>
			<else><Map><Value>kind</Value><Element type='Constant'>C</Element></Map></else></Conditional></Mapping>");
		// The if holds for item 1 through Kind a and for item 3 through its id of 3 though its
		// Kind is z, so one matching condition is enough; item 2 takes the first elseif on b, not
		// the second.
		Assert.Equal("SUCCESS", Convert(mapping, "<Items><Item><Id>1</Id><Code>K1</Code><First>Ann</First><Last>Smith</Last><Made>2020-01-02</Made><Kind>a</Kind></Item>"
			+ "<Item><Id>2</Id><Code>L2</Code><Last>Lee</Last><Kind>b</Kind></Item><Item><Id>3</Id><Code>M3</Code><Kind>z</Kind></Item></Items>"));
		// maxLength cuts each code to one character; concat joins First and Last with a space, and
		// Lee alone gets none in front; due is made plus three days and a month, 2020-01-02 to
		// 2020-02-05, and stays empty when made is.
		Assert.Equal("1,K,Ann Smith,A,2020-01-02 00:00:00,2020-02-05 00:00:00,feed;2,L,Lee,B,,,feed;3,M,,A,,,feed",
			Db.Rows("select id, code, name, kind, cast(made as char), cast(due as char), src from item order by id"));
	}

	[Fact]
	public void UpdateGoesThroughUpdateSqlAndInsertThroughInsertSqlWithOnlyInsertMaps()
	{
		// The XML comment between UpdateSQL and InsertSQL sits among the mapping elements, and the
		// run is still expected to succeed.
		string mapping = Mapping(@"<Mapping type='INSERT,UPDATE'><RootXPath>/Orders/Order</RootXPath><InstanceKeys><Key name='no'>No</Key></InstanceKeys>
			<SQL keys='id'>select id from orders where order_no = '@no@'</SQL>
			<UpdateSQL>select * from orders where id = @id@</UpdateSQL><!-- the row of the order --><InsertSQL>select * from orders where 1 = 0</InsertSQL>
			<Map onlyInsert='true'><Value>id</Value><Element>Id</Element></Map><Map onlyInsert='true'><Value>order_no</Value><Element>No</Element></Map>
			<Map><Value>customer</Value><Element>Customer</Element></Map><Map onlyInsert='true'><Value>note</Value><Element type='Constant'>new</Element></Map></Mapping>");
		// A1 matches and goes through UpdateSQL with only the customer map, so its id stays 1 and
		// its note null; B2 matches nothing and goes through InsertSQL with every map, note new
		// included.
		Assert.Equal("SUCCESS", Convert(mapping, "<Orders><Order><Id>5</Id><No>A1</No><Customer>Ann</Customer></Order><Order><Id>2</Id><No>B2</No><Customer>Bob</Customer></Order></Orders>"));
		Assert.Equal("1,A1,Ann,;2,B2,Bob,new", Db.Rows("select * from orders order by id"));
	}

	[Theory]
	[InlineData("QUERY", "1,1")]
	[InlineData("INSERT", "")]
	public void QueryAndInsertLeaveAMatchingRowAlone(string type, string lines)
	{
		// Both types find A1 and leave its customer unchanged; under QUERY the child insert still
		// runs with A1's id, under INSERT no child row is written.
		string mapping = Mapping(@"<Mapping type='" + type + @"'><RootXPath>/Order</RootXPath><InstanceKeys><Key name='no'>No</Key></InstanceKeys>
			<SQL keys='id'>select * from orders where order_no = '@no@'</SQL><Map><Value>customer</Value><Element type='Constant'>changed</Element></Map>
			<Mapping type='INSERT'><RootXPath>.</RootXPath><SQL>select * from order_line where 1 = 0</SQL>
			<Map><Value>id</Value><Element type='Constant'>1</Element></Map><Map><Value>order_id</Value><Element type='DBKey'>id</Element></Map></Mapping></Mapping>");
		Assert.Equal("SUCCESS", Convert(mapping, "<Order><No>A1</No></Order>"));
		Assert.Equal("1,A1,old,", Db.Rows("select * from orders"));
		Assert.Equal(lines, Db.Rows("select id, order_id from order_line"));
	}

	[Fact]
	public void ConditionDecidesTheInsertAndMissingKeysMatchNull()
	{
		Db.Run("insert into orders values (2, 'C3', null, null)");
		// The condition on Customer lets only the New element that has one be inserted, so id 4
		// never appears.
		string mapping = Mapping(@"<Mapping type='INSERT'><RootXPath>/Orders/New</RootXPath><SQL condition='Customer'>select * from orders where 1 = 0</SQL>
			<Map><Value>id</Value><Element>Id</Element></Map><Map><Value>customer</Value><Element>Customer</Element></Map></Mapping>
			<Mapping type='UPDATE'><RootXPath>/Orders/Old</RootXPath><InstanceKeys><Key name='cust'>Customer</Key></InstanceKeys>
			<SQL replaceWithNull='true'>select * from orders where customer = '@cust|=|'@' and id > 0</SQL><Map><Value>note</Value><Element type='Constant'>matched</Element></Map></Mapping>");
		// Old has no Customer, so the cust key is missing; with replaceWithNull the query is
		// expected to match the row whose customer is null, C3, and mark only it.
		Assert.Equal("SUCCESS", Convert(mapping, "<Orders><New><Id>3</Id><Customer>Cy</Customer></New><New><Id>4</Id></New><Old/></Orders>"));
		Assert.Equal("1,A1,old,;2,C3,,matched;3,,Cy,", Db.Rows("select * from orders order by id"));
	}

	[Fact]
	public void AlternateMappingRunsWhenAnOptionalRootIsMissing()
	{
		// /Orders/Missing finds nothing and the mapping is optional, so its alternate path runs
		// the child per Order: B2 is inserted, while A1 already exists and its Id of 3 is never
		// used.
		string mapping = Mapping(@"<Mapping type='INSERT' mandatory='false' alternate='/Orders/Order'><RootXPath>/Orders/Missing</RootXPath><SQL>select * from orders</SQL>
			<Mapping type='INSERT'><RootXPath>.</RootXPath><InstanceKeys><Key name='no'>No</Key></InstanceKeys><SQL>select * from orders where order_no = '@no@'</SQL>
			<Map><Value>id</Value><Element>Id</Element></Map><Map><Value>order_no</Value><Element>No</Element></Map></Mapping></Mapping>");
		Assert.Equal("SUCCESS", Convert(mapping, "<Orders><Order><Id>2</Id><No>B2</No></Order><Order><Id>3</Id><No>A1</No></Order></Orders>"));
		Assert.Equal("1,A1,old,;2,B2,,", Db.Rows("select * from orders order by id"));
	}

	[Fact]
	public void InsertGoesIntoATableWithoutPrimaryKey()
	{
		Db.Run("drop table if exists logx", "create table logx (a int, b varchar(10))");
		string mapping = Mapping(@"<Mapping type='INSERT'><RootXPath>/Log/Entry</RootXPath><SQL>select * from logx where 1 = 0</SQL>
			<Map><Value>a</Value><Element>A</Element></Map><Map><Value>b</Value><Element type='InstanceKey'>src</Element></Map></Mapping>");
		// The entries undo the root's default namespace and the unprefixed path still reaches
		// both; logx has no primary key, yet both rows are inserted.
		Assert.Equal("SUCCESS", Convert(mapping, "<Log xmlns='urn:l'><Entry xmlns=''><A>1</A></Entry><Entry xmlns=''><A>2</A></Entry></Log>"));
		Assert.Equal("1,feed;2,feed", Db.Rows("select * from logx order by a"));
	}

	[Fact]
	public void DataSourceWithoutProviderNameIsReportedAndWritesNothing()
	{
		string mapping = @"<MappingScript><DataSource><Value>{0}</Value></DataSource><Mapping type='INSERT'><RootXPath>/Order</RootXPath>
			<SQL>select * from orders where 1 = 0</SQL><Map><Value>id</Value><Element type='Constant'>2</Element></Map></Mapping></MappingScript>";
		// Without providerName the status reports the missing DataSource name, and A1 stays as it
		// was.
		Assert.Equal("No DataSource Name Found", Convert(mapping, "<Order/>"));
		Assert.Equal("1,A1,old,", Db.Rows("select * from orders"));
	}
}
