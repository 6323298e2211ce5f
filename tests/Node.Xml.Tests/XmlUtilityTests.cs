/*
 * Tests for the static XmlUtility helpers: entity escaping, XML date and time text, indented
 * output with a chosen quote, namespace managers built from a string, an XPathDocument or an
 * XmlDocument, and the well-formedness check that reports through ValidateMessage.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Node.Xml;
using Xunit;

public class XmlUtilityTests
{
	[Fact]
	public void EntityReferencesEscapeAndUnescapeOnce()
	{
		string text = "a<b & \"c\" 'd' &lt;";
		string escaped = XmlUtility.ReplaceByEntityRef(text);
		// An existing &lt; is escaped again to &amp;lt;, and unescaping reverses one level only,
		// giving the input back.
		Assert.Equal("a&lt;b &amp; &quot;c&quot; &apos;d&apos; &amp;lt;", escaped);
		Assert.Equal(text, XmlUtility.ReplaceByCharacter(escaped));
	}

	[Fact]
	public void DatesAndTimesHaveXmlForm()
	{
		DateTime dateTime = new DateTime(5, 1, 2, 9, 5, 7);
		// Year 5 is padded to four digits.
		Assert.Equal("0005-01-02", XmlUtility.toXmlDate(dateTime));
		Assert.Equal("09:05:07", XmlUtility.toXmlTime(dateTime));
		// The date and time are joined by a space.
		Assert.Equal("2014-11-12 19:15:17", XmlUtility.toXmlDateTime(new DateTime(2014, 11, 12, 19, 15, 17)));
	}

	[Fact]
	public void XmlStringIsIndentedWithTheChosenQuote()
	{
		XmlDocument document = new XmlDocument();
		document.LoadXml("<a><b x=\"1\"/></a>");
		Assert.Equal("<a>\n   <b x=\"1\" />\n</a>", XmlUtility.toXmlString(document, 3).Replace("\r", ""));
		// The second argument is the indent width, the third the attribute quote.
		Assert.Equal("<a>\n <b x='1' />\n</a>", XmlUtility.toXmlString(document, 1, '\'').Replace("\r", ""));
	}

	[Fact]
	public void NamespaceManagerHoldsTheRootDeclarations()
	{
		string xml = "<p:a xmlns:p='urn:p' xmlns='urn:default'><b xmlns:q='urn:q'/></p:a>";
		XmlDocument document = new XmlDocument();
		document.LoadXml(xml);
		foreach (XmlNamespaceManager manager in new[] { XmlUtility.GetNamespaceManager(xml),
			XmlUtility.GetNamespaceManager(new XPathDocument(new StringReader(xml))), XmlUtility.GetNamespaceManager(document) })
		{
			Assert.Equal("urn:p", manager.LookupNamespace("p"));
			// q is declared on a child, so only the root declarations are in the manager.
			Assert.Null(manager.LookupNamespace("q"));
		}
	}

	[Fact]
	public void WellFormedCheckTellsOfTheLatestCall()
	{
		XmlUtility utility = new XmlUtility();
		Assert.False(utility.CheckWellFormed("<a><b></a>"));
		Assert.StartsWith("Not a well formed xml instance: ", utility.ValidateMessage);
		Assert.True(utility.CheckWellFormed("<a/>"));
		// Each call resets ValidateMessage, so a success clears the earlier error.
		Assert.Equal("", utility.ValidateMessage);
	}
}
