using System;
using System.Data;
using System.Linq;
using Node.Lib.Data;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The test database: the MariaDB that test.sh starts, or the one NODE_XML_DB names.
/// </summary>
static class Db
{
	internal static readonly string ConnectionString = Environment.GetEnvironmentVariable("NODE_XML_DB")
		?? "Server=localhost;Database=nodexml_test;User ID=nodexml;Password=nodexml";

	internal static DBAdapter Adapter() => new DBAdapter("MySqlConnector", ConnectionString);

	internal static void Run(params string[] statements)
	{
		DBAdapter adapter = Adapter();
		foreach (string statement in statements)
			adapter.ExecuteNonQuery(statement, null);
	}

	/// <summary>The rows of a query, as "a,b;c,d".</summary>
	internal static string Rows(string sql)
	{
		DataTable table = new DataTable();
		Adapter().GetDataTable("", sql, table);
		return string.Join(";", table.Rows.Cast<DataRow>().Select(row => string.Join(",", row.ItemArray)));
	}
}
