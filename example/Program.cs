/*
 * Wires a command-line run against one database table. It reads the connection string from
 * CRE_CONNECTION or a local default, and has MetaDataTableBuilderAgent put a DataTable under the
 * table's name in the working set. It then activates the formatting, validator, unique-ID and
 * row-management agents on that same working set before any row is added. Each stdin line becomes
 * a new row, and the program prints whether the table took it, along with any validator messages
 * arriving on either message board. Last, a change log is built and written through working-set
 * keys, and both log values are printed.
 */
using System;
using System.Data;
using Sage.AOF;
using Sage.Data.CRE;
using Sage.Messaging;

namespace Sage.Business.CRE.Example
{
	/// <summary>
	/// Does the host's part: builds a table of a database table, activates the agents on it, adds
	/// one row per line of standard input (values comma-separated, in the columns' order), then
	/// logs the rows it took.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			// At least the table name and one column name are needed; a shorter command line
			// prints usage and exits with 2.
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: Example.exe TABLE COLUMN [COLUMN ...] < rows.csv");
				return 2;
			}
			string table = args[0];
			CurrentConnectionInfo.SetAccountingInfo(new AccountingConnectionInfo(Environment.GetEnvironmentVariable("CRE_CONNECTION")
				?? "Server=127.0.0.1;Port=3306;User ID=root;Database=cre;SslMode=None"));
			WorkingSet workingSet = new WorkingSet();
			// Both boards get the same responder, which casts each message's data to Exception, so
			// a message of this type carrying anything else would throw inside the responder.
			string validator = new MessageTypeDescriptor("Validator").Xml;
			MessageResponder print = delegate(object data) { Console.WriteLine("Validator: " + ((Exception)data).Message); return null; };
			workingSet.MessageBoard(WorkingSetScope.Application).Subscribe(validator, print);
			workingSet.MessageBoard(WorkingSetScope.DataPipe).Subscribe(validator, print);

			MetaDataTableBuilderAgent builder = new MetaDataTableBuilderAgent();
			builder.SourceTableName = table;
			builder.DataTableName = table;
			// Column names start at args[1]; args[0] is the table, used both as the source table
			// and as the working-set key.
			for (int i = 1; i < args.Length; i++)
				builder.Columns.Add(args[i]);
			builder.Activate(workingSet);
			// Read back under the name given as DataTableName; the cast expects the builder to
			// have stored a DataTable there.
			DataTable dataTable = (DataTable)workingSet.GetValue(table);

			FormattingAgent formatting = new FormattingAgent();
			formatting.SourceTableName = table;
			formatting.DataTableWorkingSetName = table;
			formatting.Activate(workingSet);
			// These activations come before the read loop, so whatever they attach to the table is
			// in place for every row added.
			new MetaDataTableEventValidatorAgent(table, "", table).Activate(workingSet);
			UniqueIDValidationAgent unique = new UniqueIDValidationAgent();
			unique.SourceTableName = table;
			unique.DataTableName = table;
			unique.Activate(workingSet);
			RowManagementAgent rows = new RowManagementAgent();
			rows.TableName = table;
			rows.SourceTableName = table;
			rows.Activate(workingSet);

			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				// A plain split with no quoting, so a value cannot contain a comma; values past
				// the column count are ignored, and missing trailing ones leave those columns at
				// their defaults.
				string[] values = line.Split(',');
				DataRow row = dataTable.NewRow();
				try
				{
					for (int i = 0; i < values.Length && i < dataTable.Columns.Count; i++)
						row[i] = values[i].Length == 0 ? (object)DBNull.Value : values[i];
					// If adding throws, the row is not in the table; the catch reports it and the
					// loop goes on with the next line.
					dataTable.Rows.Add(row);
					Console.WriteLine("Added: " + line);
				}
				catch (Exception x)
				{
					Console.WriteLine("Refused {0}: {1}", line, x.Message);
				}
			}

			TableChangeLogBuilderAgent logBuilder = new TableChangeLogBuilderAgent();
			logBuilder.DataTableName = table;
			logBuilder.SourceTableName = table;
			logBuilder.Description = table;
			foreach (DataColumn column in dataTable.Columns)
				logBuilder.Columns.Add(column.ColumnName);
			// The first column's value heads each row in the log.
			logBuilder.RowHeadingColumns.Add(dataTable.Columns[0].ColumnName);
			// The same three names appear below as the writer's working-set keys, and "Log" and
			// "LogDetail" are read back at the end, so all of them must be changed together.
			logBuilder.ReturnParamName = "Log";
			logBuilder.ReturnParamNameDetail = "LogDetail";
			logBuilder.ReturnParamNameDetailStyleSheetId = "LogStyle";
			logBuilder.Activate(workingSet);
			TimberlineLogWriterAgent logWriter = new TimberlineLogWriterAgent();
			logWriter.LogWorkingSetKey = "Log";
			logWriter.LogDetailWorkingSetKey = "LogDetail";
			logWriter.LogDetailStyleSheetWorkingSetKey = "LogStyle";
			logWriter.Activate(workingSet);
			Console.WriteLine(workingSet.GetValue("Log"));
			Console.WriteLine(workingSet.GetValue("LogDetail"));
			return 0;
		}
	}
}
