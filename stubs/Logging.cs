// Stand-in for the host's logging library, Sage.Logging and Sage.Logging.Audit: log entries
// written to the Log table of db/schema.sql, and the audit XML of changed rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Sage.Data.AOF;
using Sage.Data.CRE;

namespace Sage.Logging
{
	public enum LogType { General, Audit }

	public enum LogSeverity { Information, Warning, Error }

	public static class LogDetailsStyleSheet
	{
		public const string AuditSetup = "AuditSetup";
	}

	public class LoggingException : Exception
	{
		public LoggingException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	public class LogEntry
	{
		private readonly string _message;
		private readonly LogType _type;
		private readonly LogSeverity _severity;

		public LogEntry(string message, LogType type, LogSeverity severity)
		{
			_message = message;
			_type = type;
			_severity = severity;
		}

		public string Details { get; set; }
		public string DetailsStyleSheetId { get; set; }

		/// <summary>
		/// Inserts the entry into the log table on the system connection, else the accounting one.
		/// </summary>
		public void Create()
		{
			Hashtable parameters = new Hashtable();
			parameters["@message"] = _message;
			parameters["@type"] = _type.ToString();
			parameters["@severity"] = _severity.ToString();
			parameters["@details"] = Details;
			parameters["@styleSheet"] = DetailsStyleSheetId;
			try
			{
				Sql.Fill(CurrentConnectionInfo.GetSystemInfo() ?? CurrentConnectionInfo.GetAccountingInfo(),
					"INSERT INTO Log (Message, LogType, Severity, Details, DetailsStyleSheetId, CreatedOn) VALUES (@message, @type, @severity, @details, @styleSheet, NOW())", parameters);
			}
			catch (Exception x)
			{
				throw new LoggingException("The log entry was not written: " + x.Message, x);
			}
		}
	}
}

namespace Sage.Logging.Audit
{
	/// <summary>
	/// Collects the changed rows of a table: for each row its reason, keys and changed columns.
	/// </summary>
	public class AuditRowChange
	{
		private class Row
		{
			public string Reason;
			public readonly List<string[]> Keys = new List<string[]>();
			public readonly List<string[]> Columns = new List<string[]>();
		}

		private readonly List<Row> _rows = new List<Row>();

		public string Table { get; set; }
		public string FileName { get; set; }

		public void NewRow() { _rows.Add(new Row()); }
		public void AddReason(string reason) { Current.Reason = reason; }
		public void AddKey(string description, string value) { Current.Keys.Add(new[] { description, value }); }
		public void AddChangedColumn(string description, string before, string after) { Current.Columns.Add(new[] { description, before, after }); }

		public string CreateXml() { return Create(false); }
		public string CreateXMLWithReason() { return Create(true); }

		private Row Current { get { return _rows[_rows.Count - 1]; } }

		private string Create(bool withReason)
		{
			StringWriter text = new StringWriter();
			using (XmlWriter xml = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				xml.WriteStartElement("AuditRowChange");
				xml.WriteAttributeString("Table", Table);
				xml.WriteAttributeString("FileName", FileName);
				foreach (Row row in _rows)
				{
					xml.WriteStartElement("Row");
					if (withReason)
						xml.WriteAttributeString("Reason", row.Reason);
					foreach (string[] key in row.Keys)
					{
						xml.WriteStartElement("Key");
						xml.WriteAttributeString("Description", key[0]);
						xml.WriteAttributeString("Value", key[1]);
						xml.WriteEndElement();
					}
					foreach (string[] column in row.Columns)
					{
						xml.WriteStartElement("Column");
						xml.WriteAttributeString("Description", column[0]);
						xml.WriteAttributeString("Before", column[1]);
						xml.WriteAttributeString("After", column[2]);
						xml.WriteEndElement();
					}
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}
			return text.ToString();
		}
	}
}
