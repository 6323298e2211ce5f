// The library's example: prints a sample instance of a schema, or validates an instance against it.
// dotnet run --project example -- SCHEMA.xsd [INSTANCE.xml]
using System;
using System.IO;
using Node.Xml;

if (args.Length == 0)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- SCHEMA.xsd [INSTANCE.xml]");
	return 1;
}
XmlSchemaUtility schemaUtility = new XmlSchemaUtility();
if (args.Length == 1)
{
	Console.WriteLine(XmlUtility.toXmlString(schemaUtility.GenerateXmlInstance(File.ReadAllText(args[0])), 2));
	return 0;
}
bool valid = schemaUtility.SchemaValidation(File.ReadAllText(args[1]), File.ReadAllText(args[0]));
Console.WriteLine(valid ? "valid" : "not valid");
Console.Write(schemaUtility.ValidationMessage);
return valid ? 0 : 2;
