// Stand-in for the host's data layer, Sage.Data.CRE and Sage.Data.MetaData: the current
// connections and the dictionary, read from MariaDB's information_schema through MySqlConnector.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using Sage.Data.AOF;
using Sage.Data.MetaData;

namespace Sage.Data.MetaData
{
	public interface IDataField
	{
		Type DataType { get; }
		/// <summary>NOT NULL with no default.</summary>
		bool Required { get; }
		bool AllowNull { get; }
		string ColumnDescription { get; }
		/// <summary>The most characters a text field holds; 0 for other fields.</summary>
		long Length { get; }
		bool Signed { get; }
		/// <summary>Null where the column type sets no bound.</summary>
		decimal? Minimum { get; }
		decimal? Maximum { get; }
	}

	public interface IMetaDataTable
	{
		IDataField this[string columnName] { get; }
		void GetPrimaryKeys(StringCollection keys);
	}
}

namespace Sage.Data.CRE
{
	public class AccountingConnectionInfo : IConnectionInfo, ICloneable
	{
		private readonly string _connectionString;
		private readonly Hashtable _flags = new Hashtable();

		public AccountingConnectionInfo(string connectionString)
		{
			_connectionString = connectionString;
		}

		public string ConnectionString { get { return _connectionString; } }

		public void SetFlag(string name, object value)
		{
			_flags[name] = value;
		}

		public object Clone()
		{
			AccountingConnectionInfo clone = new AccountingConnectionInfo(_connectionString);
			foreach (DictionaryEntry flag in _flags)
				clone.SetFlag((string)flag.Key, flag.Value);
			return clone;
		}
	}

	/// <summary>
	/// The connections the host has opened; the host sets them.
	/// </summary>
	public static class CurrentConnectionInfo
	{
		private static IConnectionInfo _accounting, _system;

		public static IConnectionInfo GetAccountingInfo() { return _accounting; }
		public static IConnectionInfo GetSystemInfo() { return _system; }
		public static void SetAccountingInfo(IConnectionInfo info) { _accounting = info; }
		public static void SetSystemInfo(IConnectionInfo info) { _system = info; }

		/// <summary>The accounting connection, else the system one.</summary>
		internal static IConnectionInfo Current() { return _accounting ?? _system; }
	}

	internal class DataField : IDataField
	{
		public Type DataType { get; set; }
		public bool Required { get; set; }
		public bool AllowNull { get; set; }
		public string ColumnDescription { get; set; }
		public long Length { get; set; }
		public bool Signed { get; set; }
		public decimal? Minimum { get; set; }
		public decimal? Maximum { get; set; }
	}

	internal class MetaDataTable : IMetaDataTable
	{
		public readonly Dictionary<string, IDataField> Fields = new Dictionary<string, IDataField>(StringComparer.OrdinalIgnoreCase);
		public readonly List<string> PrimaryKeys = new List<string>();

		public IDataField this[string columnName]
		{
			get
			{
				IDataField field;
				return Fields.TryGetValue(columnName, out field) ? field : null;
			}
		}

		public void GetPrimaryKeys(StringCollection keys)
		{
			keys.AddRange(PrimaryKeys.ToArray());
		}
	}

	public class MetaDataLoader
	{
		public enum ConnectionType { ClientCentral, Estimating_Sqlserver }

		private static readonly Dictionary<string, int> _integerBits = new Dictionary<string, int>
		{
			{ "tinyint", 8 }, { "smallint", 16 }, { "mediumint", 24 }, { "int", 32 }, { "bigint", 64 }
		};
		private readonly Dictionary<string, IMetaDataTable> _cache = new Dictionary<string, IMetaDataTable>(StringComparer.OrdinalIgnoreCase);

		public IMetaDataTable GetMetaData(string tableName, ConnectionType connectionType)
		{
			return GetMetaData(tableName);
		}

		/// <summary>
		/// The structure of that table on the current connection, or null for an unknown table.
		/// </summary>
		public IMetaDataTable GetMetaData(string tableName)
		{
			IMetaDataTable cached;
			if (_cache.TryGetValue(tableName, out cached))
				return cached;
			IConnectionInfo connection = CurrentConnectionInfo.Current();
			Hashtable parameters = new Hashtable();
			parameters["@table"] = tableName;
			DataTable columns = Sql.Fill(connection, "SELECT COLUMN_NAME, IS_NULLABLE, COLUMN_DEFAULT, DATA_TYPE, COLUMN_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, COLUMN_COMMENT FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table ORDER BY ORDINAL_POSITION", parameters);
			if (columns.Rows.Count == 0)
				return null;
			MetaDataTable table = new MetaDataTable();
			DataTable types = Sql.Fill(connection, "SELECT * FROM `" + tableName.Replace("`", "``") + "` LIMIT 0", null);
			foreach (DataRow column in columns.Rows)
			{
				string name = (string)column["COLUMN_NAME"];
				string dataType = ((string)column["DATA_TYPE"]).ToLowerInvariant();
				bool numeric = _integerBits.ContainsKey(dataType) || dataType == "decimal" || dataType == "float" || dataType == "double";
				DataField field = new DataField();
				field.DataType = types.Columns[name].DataType;
				field.AllowNull = (string)column["IS_NULLABLE"] == "YES";
				field.Required = !field.AllowNull && column["COLUMN_DEFAULT"] == DBNull.Value;
				field.ColumnDescription = (string)column["COLUMN_COMMENT"];
				field.Length = column["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value ? 0 : Convert.ToInt64(column["CHARACTER_MAXIMUM_LENGTH"]);
				field.Signed = !((string)column["COLUMN_TYPE"]).ToLowerInvariant().Contains("unsigned");
				if (numeric)
				{
					decimal? bound = null;
					int bits;
					if (_integerBits.TryGetValue(dataType, out bits))
					{
						bound = 1;
						for (int i = 0; i < (field.Signed ? bits - 1 : bits); i++)
							bound *= 2;
						bound -= 1;
					}
					else if (dataType == "decimal")
					{
						int precision = Convert.ToInt32(column["NUMERIC_PRECISION"]), scale = Convert.ToInt32(column["NUMERIC_SCALE"]);
						bound = Pow10(precision - scale) - 1 / Pow10(scale);
					}
					field.Maximum = bound;
					field.Minimum = !field.Signed ? 0 : -bound - (bound.HasValue && _integerBits.ContainsKey(dataType) ? 1 : 0);
				}
				table.Fields[name] = field;
			}
			parameters["@index"] = "PRIMARY";
			foreach (DataRow key in Sql.Fill(connection, "SELECT COLUMN_NAME FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table AND INDEX_NAME = @index ORDER BY SEQ_IN_INDEX", parameters).Rows)
				table.PrimaryKeys.Add((string)key[0]);
			_cache[tableName] = table;
			return table;
		}

		/// <summary>
		/// That table's comment in the database, else its name.
		/// </summary>
		public static string Description(DataTable table)
		{
			IConnectionInfo connection = CurrentConnectionInfo.Current();
			if (connection != null)
			{
				Hashtable parameters = new Hashtable();
				parameters["@table"] = table.TableName;
				DataTable result = Sql.Fill(connection, "SELECT TABLE_COMMENT FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table", parameters);
				if (result.Rows.Count > 0 && result.Rows[0][0].ToString().Length > 0)
					return result.Rows[0][0].ToString();
			}
			return table.TableName;
		}

		public static string FileName(DataTable table)
		{
			return table.TableName;
		}

		private static decimal Pow10(int exponent)
		{
			decimal result = 1;
			for (int i = 0; i < exponent; i++)
				result *= 10;
			return result;
		}
	}
}
