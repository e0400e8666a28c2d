using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Sage.AOF;
using Sage.Business.AOF;
using Sage.Data.AOF;

namespace Sage.Business.CRE
{
	/// <summary>
	/// Formats ID columns by the masks of table ColumnFormat, and replaces raw terms by the
	/// descriptions of table Terminology. In a mask '#' takes a digit, 'A' a letter and 'X' any
	/// character; every other character is a literal.
	/// </summary>
	public class FormattingService
	{
		private Dictionary<string, string> _masks;
		private DataTable _terms;

		public bool NeedsFormatting(string sourceTable, string column)
		{
			return GetMask(sourceTable, column) != null;
		}

		/// <summary>
		/// Drops the mask's literals from the text, then lays its characters into the placeholders,
		/// stopping after the last one.
		/// </summary>
		public string FormatText(string sourceTable, string column, string text)
		{
			string mask = GetMask(sourceTable, column);
			if (mask == null)
				return text;
			string raw = UnformatText(sourceTable, column, text);
			StringBuilder formatted = new StringBuilder();
			int next = 0;
			foreach (char m in mask)
			{
				if (next == raw.Length)
					break;
				if (!IsPlaceholder(m))
				{
					formatted.Append(m);
					continue;
				}
				char c = raw[next++];
				if ((m == '#' && !char.IsDigit(c)) || (m == 'A' && !char.IsLetter(c)))
					throw new FormatException(string.Format("'{0}' does not fit the format {1} of {2}.", text, mask, column));
				formatted.Append(c);
			}
			if (next < raw.Length)
				throw new FormatException(string.Format("'{0}' is longer than the format {1} of {2}.", text, mask, column));
			return formatted.ToString();
		}

		/// <summary>
		/// Drops the mask's literals from the text.
		/// </summary>
		public string UnformatText(string sourceTable, string column, string text)
		{
			string mask = GetMask(sourceTable, column);
			if (mask == null)
				return text;
			StringBuilder raw = new StringBuilder();
			foreach (char c in text)
			{
				if (IsPlaceholder(c) || mask.IndexOf(c) < 0)
					raw.Append(c);
			}
			return raw.ToString();
		}

		public string ReplaceRawDescriptions(string description)
		{
			if (string.IsNullOrEmpty(description))
				return description;
			if (_terms == null)
				_terms = Read("SELECT RawDescription, Description FROM Terminology");
			foreach (DataRow term in _terms.Rows)
				description = description.Replace((string)term["RawDescription"], (string)term["Description"]);
			return description;
		}

		private string GetMask(string sourceTable, string column)
		{
			if (_masks == null)
			{
				_masks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (DataRow format in Read("SELECT TableName, ColumnName, Mask FROM ColumnFormat").Rows)
					_masks[format["TableName"] + "." + format["ColumnName"]] = (string)format["Mask"];
			}
			string mask;
			return _masks.TryGetValue(sourceTable + "." + column, out mask) ? mask : null;
		}

		private static bool IsPlaceholder(char c)
		{
			return c == '#' || c == 'A' || c == 'X';
		}

		private static DataTable Read(string sql)
		{
			WorkingSet workingSet = new WorkingSet();
			return new DataAccessor(EntityService.GetDefaultConnection(workingSet)).GetDataTable(DataAccessor.RawCommandsGroup, sql, workingSet);
		}
	}
}
