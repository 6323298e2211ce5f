using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace Node.Lib.Data
{
	/// <summary>
	/// The data layer of the library: runs SQL and stored procedures over an ADO.NET provider
	/// and writes changed DataTables back, all inside one transaction while one is open.
	/// </summary>
	public class DBAdapter
	{
		#region Private Instance Variables
		private const string SELECT_COMMAND = "SelectCommand";
		private const string SELECT_PARAMETERS = "SelectParameters";

		private DbProviderFactory factory;
		private string connectionString;
		private DbConnection connection;
		private DbTransaction transaction;
		private int transactionDepth;
		#endregion

		#region Constructors
		/// <summary>
		/// Registers the providers the library ships: MySqlConnector.
		/// </summary>
		static DBAdapter()
		{
			DbProviderFactories.RegisterFactory("MySqlConnector", MySqlConnectorFactory.Instance);
		}

		/// <summary>
		/// Creates an adapter for a database.
		/// </summary>
		/// <param name="providerName">ADO.NET invariant name of the provider, e.g. "MySqlConnector".</param>
		/// <param name="connectionString">Connection string of the database.</param>
		public DBAdapter(string providerName, string connectionString)
		{
			factory = DbProviderFactories.GetFactory(providerName);
			this.connectionString = connectionString;
		}
		#endregion

		#region Query Methods
		/// <summary>
		/// Runs a query that takes parameters and returns the first column of its first row.
		/// </summary>
		public object ExecuteScalar(string sql, ArrayList parameters)
		{
			try
			{
				return CreateCommand(sql, parameters).ExecuteScalar();
			}
			finally
			{
				CloseUnlessInTransaction();
			}
		}

		/// <summary>
		/// Fills the table with the rows of a query.
		/// </summary>
		public void GetDataTable(string tableName, string sql, DataTable table)
		{
			GetDataTable(tableName, sql, null, table);
		}

		/// <summary>
		/// Fills the table with the rows of a query that takes parameters. The query and its
		/// parameters are kept with the table, so that UpdateDataTable can write the table back.
		/// </summary>
		public void GetDataTable(string tableName, string sql, ArrayList parameters, DataTable table)
		{
			try
			{
				if (tableName != null && tableName != "")
					table.TableName = tableName;
				DbDataAdapter adapter = factory.CreateDataAdapter();
				adapter.SelectCommand = CreateCommand(sql, parameters);
				adapter.Fill(table);
				table.ExtendedProperties[SELECT_COMMAND] = sql;
				table.ExtendedProperties[SELECT_PARAMETERS] = parameters;
			}
			finally
			{
				CloseUnlessInTransaction();
			}
		}

		/// <summary>
		/// Runs a stored procedure and returns its result sets as tables.
		/// </summary>
		public DataSet CallProcedureDataSet(string procedureName, ArrayList parameters)
		{
			try
			{
				DbDataAdapter adapter = factory.CreateDataAdapter();
				adapter.SelectCommand = CreateCommand(procedureName, parameters);
				adapter.SelectCommand.CommandType = CommandType.StoredProcedure;
				DataSet dataSet = new DataSet();
				adapter.Fill(dataSet);
				return dataSet;
			}
			finally
			{
				CloseUnlessInTransaction();
			}
		}
		#endregion

		#region Update Methods
		/// <summary>
		/// Writes the added and changed rows of a table filled by GetDataTable back to the
		/// database, with the INSERT and UPDATE commands derived from the query that filled it.
		/// </summary>
		public void UpdateDataTable(string tableName, DataTable table)
		{
			try
			{
				DbDataAdapter adapter = factory.CreateDataAdapter();
				adapter.SelectCommand = CreateCommand((string)table.ExtendedProperties[SELECT_COMMAND], (ArrayList)table.ExtendedProperties[SELECT_PARAMETERS]);
				DbCommandBuilder builder = factory.CreateCommandBuilder();
				builder.DataAdapter = adapter;
				adapter.InsertCommand = builder.GetInsertCommand();
				adapter.InsertCommand.Transaction = transaction;
				if (table.GetChanges(DataRowState.Modified) != null)
				{
					adapter.UpdateCommand = builder.GetUpdateCommand();
					adapter.UpdateCommand.Transaction = transaction;
				}
				adapter.Update(table);
			}
			finally
			{
				CloseUnlessInTransaction();
			}
		}

		/// <summary>
		/// Runs a statement that takes parameters and returns the number of rows it changed.
		/// </summary>
		public int ExecuteNonQuery(string sql, ArrayList parameters)
		{
			try
			{
				return CreateCommand(sql, parameters).ExecuteNonQuery();
			}
			finally
			{
				CloseUnlessInTransaction();
			}
		}
		#endregion

		#region Transaction Methods
		/// <summary>
		/// Begins a transaction, or joins the one already open.
		/// </summary>
		public void BeginTransaction()
		{
			if (transaction == null)
				transaction = Open().BeginTransaction();
			transactionDepth++;
		}

		/// <summary>
		/// Commits the transaction once the outermost BeginTransaction is matched.
		/// </summary>
		public void CommitTransaction()
		{
			if (transaction == null)
				return;
			transactionDepth--;
			if (transactionDepth == 0)
			{
				transaction.Commit();
				transaction = null;
			}
		}

		/// <summary>
		/// Rolls back the whole transaction.
		/// </summary>
		public void RollbackTransaction()
		{
			if (transaction == null)
				return;
			transaction.Rollback();
			transaction = null;
			transactionDepth = 0;
		}

		/// <summary>
		/// Closes the connection; an open transaction is rolled back. The adapter can be used again.
		/// </summary>
		public void Close()
		{
			if (transaction != null)
				transaction.Dispose();
			if (connection != null)
				connection.Dispose();
			transaction = null;
			transactionDepth = 0;
			connection = null;
		}
		#endregion

		#region Private Methods
		private DbConnection Open()
		{
			if (connection == null)
			{
				connection = factory.CreateConnection();
				connection.ConnectionString = connectionString;
				connection.Open();
			}
			return connection;
		}

		private DbCommand CreateCommand(string sql, ArrayList parameters)
		{
			DbCommand command = Open().CreateCommand();
			command.CommandText = sql;
			command.Transaction = transaction;
			if (parameters != null)
			{
				foreach (Parameter parameter in parameters)
				{
					DbParameter dbParameter = command.CreateParameter();
					dbParameter.ParameterName = parameter.Name;
					dbParameter.Value = parameter.Value;
					dbParameter.Direction = parameter.Direction;
					if (parameter.Size > 0)
						dbParameter.Size = parameter.Size;
					command.Parameters.Add(dbParameter);
				}
			}
			return command;
		}

		private void CloseUnlessInTransaction()
		{
			if (transaction == null)
				Close();
		}
		#endregion
	}
}
