/*
 * Checks that the change log builder turns edits to a DataTable into an audit message, an XML
 * detail and a style sheet id in the working set. It also checks that the log writer then stores
 * them in the Log table. Builder and Writer share the Log, LogDetail and LogStyle keys, so the
 * builder must activate first.
 */
using System;
using System.Data;
using Sage.AOF;
using Sage.Data.CRE;
using Xunit;

namespace Sage.Business.CRE.Tests
{
	public class LoggingTests
	{
		private readonly WorkingSet _workingSet = new WorkingSet();
		private readonly DataTable _table;

		public LoggingTests()
		{
			// The 'Cust code' column comment and the Terminology row mapping Cust to Customer are
			// why key descriptions read "Customer code"; Log is emptied so counts start at zero.
			Db.Run("DROP TABLE IF EXISTS log_cust; CREATE TABLE log_cust (Code VARCHAR(10) NOT NULL PRIMARY KEY COMMENT 'Cust code', Name TEXT NULL COMMENT '');"
				+ "DELETE FROM Terminology; INSERT INTO Terminology VALUES ('Cust', 'Customer'); DELETE FROM Log;");
			_table = Db.Build(_workingSet, "log_cust", "Code", "Name");
			_table.Rows.Add("C1", "Old");
			_table.Rows.Add("C2", "Gone");
			// Accepting the rows marks them unchanged, so only edits made inside a test count as
			// changes.
			_table.AcceptChanges();
		}

		private TableChangeLogBuilderAgent Builder()
		{
			TableChangeLogBuilderAgent builder = new TableChangeLogBuilderAgent();
			builder.DataTableName = "log_cust";
			builder.SourceTableName = "log_cust";
			builder.Columns.AddRange(new[] { "Code", "Name" });
			builder.RowHeadingColumns.Add("Code");
			builder.Description = "Customers";
			builder.ReturnParamName = "Log";
			builder.ReturnParamNameDetail = "LogDetail";
			builder.ReturnParamNameDetailStyleSheetId = "LogStyle";
			return builder;
		}

		private TimberlineLogWriterAgent Writer()
		{
			TimberlineLogWriterAgent writer = new TimberlineLogWriterAgent();
			writer.LogWorkingSetKey = "Log";
			writer.LogDetailWorkingSetKey = "LogDetail";
			writer.LogDetailStyleSheetWorkingSetKey = "LogStyle";
			return writer;
		}

		[Fact]
		public void ChangesAreLoggedAndWritten()
		{
			_table.Rows[0]["Name"] = "New";
			Builder().Activate(_workingSet);
			Writer().Activate(_workingSet);

			Assert.StartsWith("Customers updated on ", (string)_workingSet.GetValue("Log"));
			Assert.Equal("AuditSetup", _workingSet.GetValue("LogStyle"));
			Assert.Contains("<Column Description=\"Name\" Before=\"Old\" After=\"New\" />", (string)_workingSet.GetValue("LogDetail"));
			// The stored Details must equal the working set detail exactly, found by style sheet
			// id and message prefix.
			Assert.Equal(_workingSet.GetValue("LogDetail"), Db.Run("SELECT Details FROM Log WHERE DetailsStyleSheetId = 'AuditSetup' AND Message LIKE 'Customers updated on %'"));
		}

		[Fact]
		public void ReasonsDescriptionsLookupsAndRtf()
		{
			_table.Columns.Add("Extra");
			// The expected After is "Plain text", so RTF markup is reduced to its text before
			// logging.
			_table.Rows[0]["Name"] = @"{\rtf1\ansi Plain {\b text}}";
			_table.Rows[1].Delete();
			// Three values are given because Extra now exists, and the lookup event turns "x" into
			// "Looked up".
			_table.Rows.Add("C3", "Added", "x");
			TableChangeLogBuilderAgent builder = Builder();
			builder.Columns.Add("Extra");
			builder.ColumnDescriptionEvent = (sender, e) => e.ColumnDescription = e.ColumnName == "Extra" ? "Extra field" : null;
			builder.LookUpValueEvent = (sender, e) => e.ReturnValue = e.ValueToLookUp == "x" ? "Looked up" : e.ValueToLookUp;

			string xml = builder.GetAuditRowChanges(_table);
			Assert.Contains("<Row Reason=\"changed\"><Key Description=\"Customer code\" Value=\"C1\" /><Column Description=\"Name\" Before=\"Old\" After=\"Plain text\" /></Row>", xml);
			// A deleted row logs its key value as Before, with an empty After.
			Assert.Contains("<Row Reason=\"deleted\"><Key Description=\"Customer code\" Value=\"C2\" /><Column Description=\"Customer code\" Before=\"C2\" After=\"\" />", xml);
			Assert.Contains("<Column Description=\"Extra field\" Before=\"\" After=\"Looked up\" />", xml);
			Assert.Contains("Reason=\"added\"", xml);
		}

		[Fact]
		public void NothingIsLoggedOrWrittenWithoutAChangeOrADatabase()
		{
			Builder().Activate(_workingSet);
			// With no pending change the builder leaves the Log key unset, and the writer must
			// still activate without error.
			Assert.False(_workingSet.Contains("Log"));
			Writer().Activate(_workingSet);

			_workingSet.AddValue("Log", "A line");
			// With a database that does not exist, the writer must not let the failure escape and
			// must store nothing; the finally resets the connection info for later tests.
			CurrentConnectionInfo.SetSystemInfo(new AccountingConnectionInfo(Db.ConnectionString.Replace("Database=cre", "Database=cre_missing")));
			try
			{
				Writer().Activate(_workingSet);
			}
			finally
			{
				CurrentConnectionInfo.SetSystemInfo(null);
			}
			Assert.Equal(0L, Db.Run("SELECT COUNT(*) FROM Log"));
		}
	}
}
