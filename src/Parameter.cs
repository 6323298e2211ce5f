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
	}
}
