/*
 * Checks the transaction depth of DBAdapter against a live counter table: an inner commit writes
 * nothing, the outermost commit writes both rows, and a rollback drops the whole transaction even
 * after an inner commit.
 */
using System.Collections;
using Node.Lib.Data;
using Xunit;

public class DBAdapterTests
{
	static void Insert(DBAdapter adapter, int n) => adapter.ExecuteNonQuery("insert into counter values (@n)", new ArrayList { new Parameter("n", n) });

	[Fact]
	public void NestedTransactionCommitsAtTheOutermostCommitAndRollsBackWhole()
	{
		Db.Run("drop table if exists counter", "create table counter (n int)");
		DBAdapter adapter = Db.Adapter();
		adapter.BeginTransaction();
		Insert(adapter, 1);
		adapter.BeginTransaction();
		Insert(adapter, 2);
		adapter.CommitTransaction();
		// Db.Rows reads through its own adapter and connection, so the rows of this still open
		// transaction are not seen yet.
		Assert.Equal("", Db.Rows("select n from counter"));
		adapter.CommitTransaction();
		Assert.Equal("1;2", Db.Rows("select n from counter order by n"));

		adapter.BeginTransaction();
		Insert(adapter, 3);
		adapter.BeginTransaction();
		adapter.CommitTransaction();
		adapter.RollbackTransaction();
		adapter.Close();
		Insert(adapter, 4);
		Assert.Equal("1;2;4", Db.Rows("select n from counter order by n"));
	}
}
