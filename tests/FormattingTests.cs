/*
 * Tests FormattingAgent and FormattingService against masks that the constructor writes to
 * ColumnFormat for an in-memory fmt_job table. Code uses '##-###', Qty uses '#', Ref uses 'AA/X'
 * and Name has no mask; one Terminology row is also written. The agent is activated on a working
 * set holding the table's DataSet, and from then on edits to the table are formatted or refused.
 * Listen records the Formatted and Validator messages posted on the Application board while an
 * edit runs.
 */
using System;
using System.Collections;
using System.Data;
using Sage.AOF;
using Sage.Data.AOF;
using Xunit;

namespace Sage.Business.CRE.Tests
{
	public class FormattingTests
	{
		private readonly ArrayList _formatted = new ArrayList();
		private readonly ArrayList _refused = new ArrayList();
		private readonly DataTable _table;

		public FormattingTests()
		{
			Db.Run("DELETE FROM ColumnFormat WHERE TableName = 'fmt_job'; INSERT INTO ColumnFormat VALUES ('fmt_job', 'Code', '##-###'), ('fmt_job', 'Qty', '#'), ('fmt_job', 'Ref', 'AA/X');"
				+ "DELETE FROM Terminology; INSERT INTO Terminology VALUES ('Cust', 'Customer');");
			_table = new DataTable("fmt_job");
			_table.Columns.Add("Code");
			_table.Columns.Add("Name");
			_table.Columns.Add("Qty", typeof(int));
			_table.Columns.Add("Ref");
			_table.Rows.Add("00-000", "", 1, "");
			DataSet set = new DataSet();
			set.Tables.Add(_table);
			WorkingSet workingSet = new WorkingSet();
			workingSet.AddValue("Set", set);
			FormattingAgent agent = new FormattingAgent();
			agent.SourceTableName = "fmt_job";
			agent.DataSetWorkingSetName = "Set";
			agent.DataTableWorkingSetName = "fmt_job";
			agent.Activate(workingSet);
		}

		private void Listen(Action edit)
		{
			// Both subscriptions are disposed when the edit ends, so only messages posted during
			// the edit are kept.
			using (new Subscription(WorkingSetScope.Application, "Formatted", data => { _formatted.Add(data); return null; }))
			using (new Subscription(WorkingSetScope.Application, "Validator", data => { _refused.Add(data); return null; }))
				edit();
		}

		[Fact]
		public void AgentFormatsAnIdAsItChanges()
		{
			DataRow row = _table.Rows[0];
			// The raw value 12345 is stored as 12-345, and exactly one Formatted message is
			// posted.
			Listen(() => row["Code"] = "12345");
			Assert.Equal("12-345", row["Code"]);
			Assert.Single(_formatted);
		}

		[Fact]
		public void AgentRefusesWhatDoesNotFitAndLeavesOtherColumns()
		{
			DataRow row = _table.Rows[0];
			Listen(delegate
			{
				// A letter where a digit is required, and one digit too many, are both refused.
				Assert.Throws<RowColumnException>(() => row["Code"] = "12a45");
				Assert.Throws<RowColumnException>(() => row["Code"] = "123456");
				row["Code"] = "12-345";
				// Name has no mask, and Qty keeps 12 despite its single-digit mask, as the
				// assertion below shows.
				row["Name"] = "12345";
				row["Qty"] = 12;
			});
			// Only the two refused Code edits were reported.
			Assert.Equal(2, _refused.Count);
			Assert.Contains("Code", ((RowColumnException)_refused[0]).Message);
			Assert.Equal(new object[] { "12-345", "12345", 12 }, new[] { row["Code"], row["Name"], row["Qty"] });

			// While IsPerformingUndo is answered with true, the agent stores the value
			// unformatted.
			using (Db.Undoing())
				row["Code"] = "54321";
			Assert.Equal("54321", row["Code"]);
		}

		[Fact]
		public void MasksPlaceLettersAnyCharactersAndLiterals()
		{
			FormattingService service = new FormattingService();
			// In 'AA/X', A takes a letter, X takes any character and '/' is inserted as a literal.
			// Input shorter than the mask stops early, and a digit where a letter is needed throws
			// FormatException.
			Assert.Equal("AB/7", service.FormatText("fmt_job", "Ref", "AB7"));
			Assert.Equal("AB", service.FormatText("fmt_job", "Ref", "AB"));
			Assert.Throws<FormatException>(() => service.FormatText("fmt_job", "Ref", "A17"));
			// UnformatText takes the mask's literals back out.
			Assert.Equal("12345", service.UnformatText("fmt_job", "Code", "12-345"));
			Assert.False(service.NeedsFormatting("fmt_job", "Name"));
			// Each Terminology row replaces a raw word with its description, so Cust becomes
			// Customer.
			Assert.Equal("Customer code", service.ReplaceRawDescriptions("Cust code"));
		}
	}
}
