// The library's example: prints a sample instance of a schema, or validates an instance against it.
// dotnet run --project example -- SCHEMA.xsd [INSTANCE.xml]
using System;
using System.IO;
using System.Xml.Schema;
using Node.Xml;

if (args.Length == 0)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- SCHEMA.xsd [INSTANCE.xml]");
	return 1;
}
XmlSchemaUtility schemaUtility = new XmlSchemaUtility();
XmlSchema schema = schemaUtility.GetXmlSchema(Path.GetFullPath(args[0]), null, null, null);
if (args.Length == 1)
{
	Console.WriteLine(XmlUtility.toXmlString(schemaUtility.GenerateXmlInstance(schema), 2));
	return 0;
}
bool valid = schemaUtility.SchemaValidation(File.ReadAllText(args[1]), schema);
Console.WriteLine(valid ? "valid" : "not valid");
Console.Write(schemaUtility.ValidationMessage);
return valid ? 0 : 2;
