// Stand-in for the host's data layer, Sage.Data.AOF, over MariaDB through MySqlConnector:
// connections, raw SQL commands, row exceptions and the table event controller.
using System;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;
using Sage.AOF;

namespace Sage.Data.AOF
{
	public interface IConnectionInfo
	{
		string ConnectionString { get; }
	}

	internal static class Sql
	{
		/// <summary>
		/// Runs the SQL with the values as parameters and returns its result.
		/// </summary>
		public static DataTable Fill(IConnectionInfo connectionInfo, string sql, IDictionary parameters)
		{
			using (MySqlConnection connection = new MySqlConnection(connectionInfo.ConnectionString))
			using (MySqlCommand command = new MySqlCommand(sql, connection))
			{
				if (parameters != null)
				{
					foreach (DictionaryEntry parameter in parameters)
						command.Parameters.AddWithValue((string)parameter.Key, parameter.Value ?? DBNull.Value);
				}
				DataTable table = new DataTable();
				new MySqlDataAdapter(command).Fill(table);
				return table;
			}
		}
	}

	public class DataAccessor
	{
		public const string RawCommandsGroup = "RAW_DB_COMMANDS";
		private static readonly Regex _macro = new Regex(@"\[!\w+:(@\w+)\]");
		private static readonly Regex _call = new Regex(@"^\s*Call\s+(\w+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private readonly IConnectionInfo _connectionInfo;

		public DataAccessor(IConnectionInfo connectionInfo)
		{
			_connectionInfo = connectionInfo;
		}

		/// <summary>
		/// Each [!type:@Name] becomes the parameter @Name holding the working set's @Name, and
		/// "Call proc args" runs as CALL proc(args).
		/// </summary>
		public DataTable GetDataTable(string group, string command, WorkingSet workingSet)
		{
			if (group != RawCommandsGroup)
				throw new ArgumentException("Unknown command group " + group, "group");
			Hashtable parameters = new Hashtable();
			string sql = _macro.Replace(command, delegate(Match m)
			{
				parameters[m.Groups[1].Value] = workingSet.GetValue(m.Groups[1].Value);
				return m.Groups[1].Value;
			});
			Match call = _call.Match(sql);
			if (call.Success)
				sql = string.Format("CALL {0}({1})", call.Groups[1].Value, call.Groups[2].Value.Trim());
			return Sql.Fill(_connectionInfo, sql, parameters);
		}
	}

	public class RowColumnException : DataException
	{
		private readonly DataRow _row;
		private readonly string _columnName;
		private readonly DataRowAction _action;

		public RowColumnException(DataRow row, string columnName, string message, DataRowAction action) : base(message)
		{
			_row = row;
			_columnName = columnName;
			_action = action;
		}

		public RowColumnException(DataRow row, DataRowAction action) : this(row, null, row.RowError, action)
		{
		}

		public DataRow Row { get { return _row; } }
		public string ColumnName { get { return _columnName; } }
		public DataRowAction Action { get { return _action; } }
	}

	/// <summary>
	/// Raises RowChangingOrChanged for the table's RowChanging, RowChanged, RowDeleting and RowDeleted.
	/// </summary>
	public class RowChangeEvents
	{
		public event DataRowChangeEventHandler RowChangingOrChanged;

		internal RowChangeEvents(DataTable table)
		{
			table.RowChanging += Raise;
			table.RowChanged += Raise;
			table.RowDeleting += Raise;
			table.RowDeleted += Raise;
		}

		private void Raise(object sender, DataRowChangeEventArgs e)
		{
			if (RowChangingOrChanged != null)
				RowChangingOrChanged(sender, e);
		}
	}

	public class DataTableEventController
	{
		private readonly RowChangeEvents _rowEvents;

		public DataTableEventController(DataTable table)
		{
			_rowEvents = new RowChangeEvents(table);
		}

		public RowChangeEvents RowChangingHandler()
		{
			return _rowEvents;
		}
	}
}
