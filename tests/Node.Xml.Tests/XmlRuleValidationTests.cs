/*
 * Runs XmlRuleValidation over a small order document and reads the message texts it reports.
 * Helpers build ParentNode and Node rules whose Yes and No outcomes write yes or no, so each
 * expected string traces which rules passed, which were skipped and where control went. The last
 * test looks values up in the test database.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Node.Xml;
using Xunit;

public class XmlRuleValidationTests
{
	/// <summary>
	/// Three lines, the second with a Qty of x that is not a number; Code is four characters long
	/// and Amount five.
	/// </summary>
	const string Source = "<o:Order xmlns:o='urn:o'><o:Code>AB12</o:Code><o:Amount>12.50</o:Amount><o:Tax>0</o:Tax>"
		+ "<o:Line><o:Qty>1</o:Qty></o:Line><o:Line><o:Qty>x</o:Qty></o:Line><o:Line><o:Qty>3</o:Qty></o:Line></o:Order>";

	static XmlRuleValidation Validate(string rules, string source = Source) =>
		new XmlRuleValidation(new XPathDocument(new StringReader("<Rules>" + rules + "</Rules>")), new XPathDocument(new StringReader(source)));

	/// <summary>
	/// Runs the validation, then joins the MessageText of every reported error with commas, in
	/// document order.
	/// </summary>
	static string Messages(XmlRuleValidation validation)
	{
		validation.Validates();
		XmlDocument document = new XmlDocument();
		document.LoadXml(validation.GetValidateMessage());
		return string.Join(",", document.SelectNodes("//MessageText").Cast<XmlNode>().Select(node => node.InnerText));
	}

	/// <summary>
	/// One node with one rule: the value, by default the node's own text, goes to the validator,
	/// and the outcome writes yes or no.
	/// </summary>
	static string Node(string id, string nodeValue, string validator, string yes = "<Yes type='GOTO'>yes</Yes>", string no = "<No type='GOTO'>no</No>",
		string value = "<Value type='NODEVALUE'/>") =>
		"<Node id='" + id + "' type='XPATH' tag='" + id + "'><NodeValue>" + nodeValue + "</NodeValue><NodeRule id='r'>" + value + validator + yes + no + "</NodeRule></Node>";

	/// <summary>
	/// MinLength 0 holds for any value, so the node always takes its Yes outcome, with the type and
	/// target given.
	/// </summary>
	static string Always(string id, string message, string type = "GOTO", string target = "") =>
		Node(id, ".", "<Validator type='MinLength'>0</Validator>", "<Yes type='" + type + "' target='" + target + "'>" + message + "</Yes>");

	/// <summary>
	/// Amount 12.50 passes SigNumLenMax at 4 and fails at 3, Code fails it, and Tax 0 passes at 1.
	/// The three lines meet every count g:2, ge:3, l:4, le:3 and e:3, and two source paths add up
	/// to 4. A Value read from a missing node fails even MinLength 0.
	/// </summary>
	[Theory]
	[InlineData("o:Code", "<Validator type='RegExp'>^[A-Z]{2}[0-9]{2}$</Validator>", "yes")]
	[InlineData("o:Amount", "<Validator type='RegExp'>^[A-Z]{2}[0-9]{2}$</Validator>", "no")]
	[InlineData("o:Code", "<Validator type='MaxLength'>4</Validator>", "yes")]
	[InlineData("o:Amount", "<Validator type='MaxLength'>4</Validator>", "no")]
	[InlineData("o:Amount", "<Validator type='MinLength'>5</Validator>", "yes")]
	[InlineData("o:Code", "<Validator type='MinLength'>5</Validator>", "no")]
	[InlineData("o:Code", "<Validator type='EqualLength'>4</Validator>", "yes")]
	[InlineData("o:Amount", "<Validator type='EqualLength'>4</Validator>", "no")]
	[InlineData("o:Amount", "<Validator type='SigNumLenMax'>4</Validator>", "yes")]
	[InlineData("o:Amount", "<Validator type='SigNumLenMax'>3</Validator>", "no")]
	[InlineData("o:Code", "<Validator type='SigNumLenMax'>9</Validator>", "no")]
	[InlineData("o:Tax", "<Validator type='SigNumLenMax'>1</Validator>", "yes")]
	[InlineData("o:Code", "<Validator type='NodeExist'/>", "yes")]
	[InlineData("o:Missing", "<Validator type='NodeExist'/>", "no")]
	[InlineData(".", "<Validator type='NodeCount' source='o:Line'>g:2,ge:3,l:4,le:3,e:3</Validator>", "yes")]
	[InlineData(".", "<Validator type='NodeCount' source='o:Line,o:Code'>e:4</Validator>", "yes")]
	[InlineData(".", "<Validator type='NodeCount' source='o:Line'>g:3</Validator>", "no")]
	[InlineData(".", "<Validator type='NodeCount' source='o:Line'>ge:4</Validator>", "no")]
	[InlineData(".", "<Validator type='NodeCount' source='o:Line'>l:3</Validator>", "no")]
	[InlineData(".", "<Validator type='NodeCount' source='o:Line'>le:2</Validator>", "no")]
	[InlineData(".", "<Validator type='NodeCount' source='o:Line'>e:2</Validator>", "no")]
	[InlineData("o:Code", "<Validator type='MinLength'>0</Validator>", "no", "<Value type='XPATH'>o:Missing</Value>")]
	public void ValidatorPassesOrFails(string nodeValue, string validator, string expected, string value = "<Value type='NODEVALUE'/>")
	{
		Assert.Equal(expected, Messages(Validate("<ParentNode id='p' root='/o:Order'>" + Node("n", nodeValue, validator, value: value) + "</ParentNode>")));
	}

	[Fact]
	public void UnsupportedValidatorTypeThrows()
	{
		XmlRuleValidation validation = Validate("<ParentNode id='p' root='/o:Order'>" + Node("n", "o:Code", "<Validator type='Foo'/>") + "</ParentNode>");
		// The message shows the validator type in upper case.
		Assert.Equal("The validator type 'FOO' is not supported!", Assert.Throws<XmlExceptionHandler>(() => validation.Validates()).Message);
	}

	[Fact]
	public void GotoSkipsToANodeAndStepSkipsToARule()
	{
		string rules = "<ParentNode id='p' root='/o:Order'>" + Always("n1", "n1", "GOTO", "n3") + Always("n2", "n2")
			+ "<Node id='n3' type='XPATH'><NodeValue>.</NodeValue>"
			+ "<NodeRule id='r1'><Value type='NODEVALUE'/><Validator type='MinLength'>0</Validator><Yes type='STEP' target='r3'>r1</Yes><No/></NodeRule>"
			+ "<NodeRule id='r2'><Value type='NODEVALUE'/><Validator type='MinLength'>0</Validator><Yes>r2</Yes><No/></NodeRule>"
			+ "<NodeRule id='r3'><Value type='NODEVALUE'/><Validator type='MinLength'>0</Validator><Yes type='GOTO'>r3</Yes><No/></NodeRule></Node></ParentNode>";
		// n1 goes to n3, so n2 writes nothing; in n3, r1 steps to r3, so r2 is skipped.
		Assert.Equal("n1,r1,r3", Messages(Validate(rules)));
	}

	[Theory]
	[InlineData("STOP", "n2,stop,n2,p3")]
	[InlineData("JUMP", "n2,jump,p3")]
	public void StopEndsTheNodeAndJumpEndsTheParentNode(string type, string expected)
	{
		string rules = "<ParentNode id='p1' root='/o:Order/o:Line'>"
			+ Node("n1", "o:Qty", "<Validator type='RegExp'>^[0-9]+$</Validator>", "<Yes type='GOTO'/>", "<No type='" + type + "' target='p3'>" + type.ToLower() + "</No>")
			+ Always("n2", "n2") + "</ParentNode><ParentNode id='p2' root='/o:Order'>" + Always("n", "p2")
			+ "</ParentNode><ParentNode id='p3' root='/o:Order'>" + Always("n", "p3") + "</ParentNode>";
		Assert.Equal(expected, Messages(Validate(rules)));
	}

	[Fact]
	public void MessagesTellWhereAndAreCutAtMaxErrorNumber()
	{
		string rules = "<ParentNode id='p1' root='/o:Order/o:Line'>"
			+ Node("Quantity", "o:Qty", "<Validator type='RegExp'>^[0-9]+$</Validator>", "<Yes/>", "<No category='Error'>Qty &amp; more</No>") + "</ParentNode>"
			+ "<ParentNode id='p2' root='/o:Order'>" + Always("n", "second") + "</ParentNode>";
		XmlRuleValidation validation = Validate(rules);
		validation.MaxErrorNumber = 1;
		validation.Validates();
		// Location 2 is the second Line, XPath joins the steps with dots, and the ampersand of the
		// rule text is escaped once more inside MessageText.
		Assert.Equal("<?xml version='1.0' encoding='utf-8' ?><ErrorMessage><Error><Tag>Quantity</Tag><Value>x</Value><XPath>o:Order.o:Line.o:Qty</XPath>"
			+ "<Location>2</Location><MessageText>Qty &amp;amp; more</MessageText><Category>Error</Category></Error></ErrorMessage>", validation.GetValidateMessage());
		validation.MaxErrorNumber = -1;
		// A fresh validation, without the limit set, reports both messages.
		Assert.Equal("Qty &amp; more,second", Messages(Validate(rules)));
	}

	[Fact]
	public void SqlValueAndSqlDataListLookUpTheDatabase()
	{
		Db.Run("drop table if exists product", "create table product (code varchar(10), name varchar(20))", "insert into product values ('AB12', 'Bolt'), ('CD34', 'Nut')");
		// xpath:$.$ puts the current Code into the query and xpath:$../o:Name$ the Name beside it;
		// the Name of item 1 holds a quote and a backslash, yet the query still runs.
		string rules = "<DBSource><DB name='main' providerName='MySqlConnector' connectionString='" + Db.ConnectionString + "'/></DBSource><ParentNode id='p' root='/o:Order/o:Item'>"
			+ Node("n1", "o:Code", "<Validator type='RegExp'>^Bolt$</Validator>", value: "<Value type='SQLVALUE' source='main'>select name from product where code = 'xpath:$.$'</Value>")
			+ Node("n2", "o:Code", "<Validator type='SQLDataList' source='main'>select code from product where name &lt;&gt; 'xpath:$../o:Name$'</Validator>") + "</ParentNode>";
		// Item 1: AB12 is Bolt, and both names differ from its own, so AB12 is in the list. Item
		// 2: CD34 is Nut, not Bolt, and the list leaves out the code of Nut.
		Assert.Equal("yes,yes,no,no", Messages(Validate(rules, "<o:Order xmlns:o='urn:o'><o:Item><o:Code>AB12</o:Code><o:Name>it's \\</o:Name></o:Item>"
			+ "<o:Item><o:Code>CD34</o:Code><o:Name>Nut</o:Name></o:Item></o:Order>")));
	}
}
