/*
 * Checks proposed values and whole rows of a DataTable against the column dictionary loaded for
 * SourceTableName, throwing RowColumnException at the first rule broken. ValidateColumnCanChange
 * covers nulls, ValidateColumn covers text length and numeric sign and bounds, and
 * CheckRequiredFields covers a whole row. Each looks its field up by column name, so a table or
 * column the loader does not know is never refused. The override tables, keyed by column name,
 * replace the dictionary's sign, minimum and maximum per column.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using Sage.Data.AOF;
using Sage.Data.CRE;
using Sage.Data.MetaData;

namespace Sage.Business.CRE
{
	/// <summary>
	/// Checks the values of a DataTable against the dictionary of its source table: nulls, text
	/// length, sign, minimum, maximum and required fields. Columns the dictionary does not know pass.
	/// </summary>
	public class MetaDataTableValidator
	{
		private string _sourceTableName = "";
		private StringCollection _additionalRequiredFields = new StringCollection();
		/// <summary>
		/// A column missing from an override table reads as null there, which falls back to the
		/// dictionary's setting.
		/// </summary>
		private Hashtable _signedNumericOverrides = new Hashtable();
		private Hashtable _minimumValueOverrides = new Hashtable();
		private Hashtable _maximumValueOverrides = new Hashtable();
		private MetaDataLoader _metaDataLoader = new MetaDataLoader();

		public string SourceTableName
		{
			get{return _sourceTableName;}
			set{_sourceTableName = value;}
		}

		public StringCollection AdditionalRequiredFields
		{
			get{return _additionalRequiredFields;}
		}

		public Hashtable SignedNumericOverrides
		{
			get{return _signedNumericOverrides;}
		}

		public Hashtable MinimumValueOverrides
		{
			get{return _minimumValueOverrides;}
		}

		public Hashtable MaximumValueOverrides
		{
			get{return _maximumValueOverrides;}
		}

		/// <summary>
		/// Refuses a null for a field that does not allow nulls.
		/// </summary>
		public void ValidateColumnCanChange(DataRow row, DataColumn column, object proposedValue)
		{
			IDataField field = GetField(column.ColumnName);
			if (field != null && !field.AllowNull && IsNull(proposedValue))
				throw new RowColumnException(row, column.ColumnName, string.Format("{0} may not be empty.", Describe(field, column.ColumnName)), DataRowAction.Change);
		}

		/// <summary>
		/// Refuses text longer than the field, and a number that breaks its sign, minimum or maximum,
		/// an override replacing the dictionary's setting.
		/// </summary>
		public void ValidateColumn(DataRow row, DataColumn column, object proposedValue)
		{
			IDataField field = GetField(column.ColumnName);
			// Null passes here even for a field that refuses nulls; that case is left to
			// ValidateColumnCanChange.
			if (field == null || IsNull(proposedValue))
				return;
			string name = column.ColumnName;
			string text = Convert.ToString(proposedValue, CultureInfo.InvariantCulture);
			// Only string values are length-checked, and a field length of 0 means no limit.
			if (proposedValue is string && field.Length > 0 && text.Length > field.Length)
				Refuse(row, name, "{0} may not be longer than {1} characters.", field, field.Length);
			decimal number;
			// A non-numeric field, or text that does not parse as a number, ends the checks; "abc"
			// on an int column is not refused here.
			if (!IsNumeric(field.DataType) || !decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				return;
			// The override goes through Convert.ToBoolean, so a stored "false" or 0 treats the
			// column as unsigned.
			bool signed = SignedNumericOverrides[name] != null ? Convert.ToBoolean(SignedNumericOverrides[name]) : field.Signed;
			if (!signed && number < 0)
				Refuse(row, name, "{0} may not be negative.", field, 0);
			// Refuse always throws, so only the first broken rule is reported; -3 in an unsigned
			// column fails on the sign before the minimum is checked.
			object minimum = MinimumValueOverrides[name] ?? field.Minimum;
			if (minimum != null && number < Convert.ToDecimal(minimum, CultureInfo.InvariantCulture))
				Refuse(row, name, "{0} may not be less than {1}.", field, minimum);
			object maximum = MaximumValueOverrides[name] ?? field.Maximum;
			if (maximum != null && number > Convert.ToDecimal(maximum, CultureInfo.InvariantCulture))
				Refuse(row, name, "{0} may not be more than {1}.", field, maximum);
		}

		/// <summary>
		/// Refuses a row whose required field, by the dictionary or AdditionalRequiredFields, is
		/// null or empty.
		/// </summary>
		public void CheckRequiredFields(DataRow row, DataRowAction action)
		{
			foreach (DataColumn column in row.Table.Columns)
			{
				IDataField field = GetField(column.ColumnName);
				// AdditionalRequiredFields is matched against the column name with case-sensitive
				// string comparison.
				bool required = (field != null && field.Required) || AdditionalRequiredFields.Contains(column.ColumnName);
				// Unlike ValidateColumnCanChange, an empty string counts as missing here; a single
				// space still passes.
				if (required && (IsNull(row[column]) || row[column].ToString().Length == 0))
					throw new RowColumnException(row, column.ColumnName, string.Format("{0} is required.", Describe(field, column.ColumnName)), action);
			}
		}

		private IDataField GetField(string columnName)
		{
			IMetaDataTable table = _metaDataLoader.GetMetaData(SourceTableName);
			// No dictionary for the table gives null for every column, so all of them pass.
			return table == null ? null : table[columnName];
		}

		private static void Refuse(DataRow row, string columnName, string format, IDataField field, object limit)
		{
			throw new RowColumnException(row, columnName, string.Format(format, Describe(field, columnName), limit), DataRowAction.Change);
		}

		private static string Describe(IDataField field, string columnName)
		{
			return field == null || string.IsNullOrEmpty(field.ColumnDescription) ? columnName : field.ColumnDescription;
		}

		private static bool IsNull(object value)
		{
			return value == null || value == DBNull.Value;
		}

		private static bool IsNumeric(Type type)
		{
			TypeCode code = Type.GetTypeCode(type);
			// The TypeCode range from SByte to Decimal takes every integer type plus Single,
			// Double and Decimal, but not Boolean or Char.
			return code >= TypeCode.SByte && code <= TypeCode.Decimal;
		}
	}
}
