/*
 * Two EventArgs types that carry a table name and a column name, and in the second also a value to
 * look up. These are fixed at construction. ColumnDescription and ReturnValue are the only
 * writable members and stay null until something sets them.
 */
namespace Sage.Business.CRE
{
	#region LogBuilderColumnNameEventArgs
	public class LogBuilderColumnNameEventArgs : System.EventArgs
	{
		private string _tableName;
		private string _colName;
		private string _colDescription;

		/// <summary>
		/// The private parameterless constructor leaves only the public one, so the table and
		/// column names must always be passed in, though they may still be null.
		/// </summary>
		private LogBuilderColumnNameEventArgs(){}

		public LogBuilderColumnNameEventArgs(string tableName, string colName)
		{
			_tableName = tableName;
			_colName = colName;
		}

		public string TableName
		{
			get{return _tableName;}
		}

		public string ColumnName
		{
			get{return _colName;}
		}

		public string ColumnDescription
		{
			get{return _colDescription;}
			set{_colDescription = value;}
		}
	}
	#endregion

	#region LogBuilderValueLookUpEventArgs
	public class LogBuilderValueLookUpEventArgs : System.EventArgs
	{
		private string _tableName;
		private string _colName;
		private string _valueToLookUp;
		private string _returnValue;

		private LogBuilderValueLookUpEventArgs(){}

		public LogBuilderValueLookUpEventArgs(string tableName, string colName, string valueToLookUp)
		{
			_tableName = tableName;
			_colName = colName;
			_valueToLookUp = valueToLookUp;
		}

		public string TableName
		{
			get{return _tableName;}
		}

		public string ColumnName
		{
			get{return _colName;}
		}

		public string ValueToLookUp
		{
			get{return _valueToLookUp;}
		}

		public string ReturnValue
		{
			get{return _returnValue;}
			set{_returnValue = value;}
		}
	}
	#endregion
}
