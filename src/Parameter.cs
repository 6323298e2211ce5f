using System.Collections;
using System.Data;

namespace Node.Lib.Data
{
	/// <summary>
	/// A named value handed to a SQL statement or stored procedure run by the DBAdapter.
	/// </summary>
	public class Parameter
	{
		#region Constructors
		/// <summary>
		/// Creates an input parameter.
		/// </summary>
		/// <param name="name">Name of the parameter, with or without the leading '@'.</param>
		/// <param name="value">Value of the parameter.</param>
		public Parameter(string name, object value)
		{
			Name = name;
			Value = value;
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Name of the parameter.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Value of the parameter.
		/// </summary>
		public object Value { get; }

		/// <summary>
		/// Direction of the parameter. Default is Input.
		/// </summary>
		public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

		/// <summary>
		/// Size of the parameter; zero or less leaves it to the provider.
		/// </summary>
		public int Size { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Puts a new parameter, named @p and its number in the list, in the place of a placeholder of
		/// the SQL: of the placeholder in single quotes as a whole, and of the bare placeholder.
		/// </summary>
		/// <returns>The SQL with the parameter's name in the placeholder's place.</returns>
		public static string Bind(string sql, string placeholder, object value, ArrayList parameters)
		{
			string name = "@p" + parameters.Count;
			parameters.Add(new Parameter(name, value));
			return sql.Replace("'" + placeholder + "'", name).Replace(placeholder, name);
		}
		#endregion
	}
}
