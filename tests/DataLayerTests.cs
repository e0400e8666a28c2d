/*
 * Exercises the data-layer agents against dl_job, which each test drops and recreates with one
 * row, A1; Status defaults to 'open', Qty defaults to 3 and Amount may be null. Db.Build runs
 * MetaDataTableBuilderAgent to put a DataTable named after the source table into a working set.
 * RowManagementAgent and UniqueIDValidationAgent are then activated on that same working set, so
 * they must be set up after the table is built. The helpers Managed and Unique keep that order and
 * return the table for the test to edit.
 */
using System;
using System.Collections;
using System.Data;
using Sage.AOF;
using Sage.Data.AOF;
using Xunit;

namespace Sage.Business.CRE.Tests
{
	public class DataLayerTests
	{
		public DataLayerTests()
		{
			Db.Run("DROP TABLE IF EXISTS dl_job; CREATE TABLE dl_job (Code VARCHAR(10) NOT NULL PRIMARY KEY, Status VARCHAR(10) NOT NULL DEFAULT 'open', Qty INT DEFAULT 3, Amount DECIMAL(9,2) NULL);"
				+ "INSERT INTO dl_job (Code) VALUES ('A1');");
		}

		[Fact]
		public void BuilderTypesTheChosenColumnsFromTheDatabase()
		{
			// 'Missing' is not a column of dl_job and is dropped without error. The other columns
			// keep the requested order and take CLR types from the database types: VARCHAR gives
			// string and DECIMAL gives decimal.
			DataTable table = Db.Build(new WorkingSet(), "dl_job", "Code", "Amount", "Missing");

			Assert.Equal(new[] { "Code", "Amount" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
			Assert.Equal(2, table.Columns.Count);
			Assert.Equal(typeof(string), table.Columns["Code"].DataType);
			Assert.Equal(typeof(decimal), table.Columns["Amount"].DataType);
		}

		[Fact]
		public void BuilderStoresIntoANamedDataSetAndNeedsColumns()
		{
			WorkingSet workingSet = new WorkingSet();
			DataSet existing = new DataSet();
			workingSet.AddValue("Set", existing);
			MetaDataTableBuilderAgent builder = new MetaDataTableBuilderAgent();
			builder.SourceTableName = "dl_job";
			builder.DataTableName = "Jobs";
			builder.DataSetName = "Set";
			// With no columns listed, Activate throws an ArgumentException or a subclass of it.
			Assert.ThrowsAny<ArgumentException>(() => builder.Activate(workingSet));

			builder.Columns.Add("Qty");
			// The DataSet already stored under 'Set' receives the Jobs table, and the INT column
			// Qty becomes int.
			builder.Activate(workingSet);
			Assert.Equal(typeof(int), existing.Tables["Jobs"].Columns["Qty"].DataType);
			// A DataSet name not yet in the working set makes the builder add a new DataSet under
			// that name.
			builder.DataSetName = "NewSet";
			builder.Activate(workingSet);
			Assert.NotNull(((DataSet)workingSet.GetValue("NewSet")).Tables["Jobs"]);
		}

		/// <summary>
		/// Activates row management before adding S1, so the agent watches that row too.
		/// AcceptChanges then makes S1 count as a saved row rather than a new one.
		/// </summary>
		private static DataTable Managed(WorkingSet workingSet, RowManagementAgent.RowDeletionManagement deletion)
		{
			DataTable table = Db.Build(workingSet, "dl_job", "Code", "Status", "Qty");
			RowManagementAgent agent = new RowManagementAgent();
			agent.TableName = "dl_job";
			agent.SourceTableName = "dl_job";
			agent.ManageRowDeletion = deletion;
			agent.Activate(workingSet);
			table.Rows.Add("S1");
			table.AcceptChanges();
			return table;
		}

		[Fact]
		public void RowManagementGivesDefaultsAndRefusesDeletes()
		{
			DataTable table = Managed(new WorkingSet(), RowManagementAgent.RowDeletionManagement.AllowNone);

			DataRow row = table.NewRow();
			// New rows get the database defaults, 'open' and 3.
			Assert.Equal("open", row["Status"]);
			Assert.Equal(3, row["Qty"]);
			// Under AllowNone, deleting a saved row throws and the row stays Unchanged.
			Assert.Throws<RowColumnException>(() => table.Rows[0].Delete());
			Assert.Equal(DataRowState.Unchanged, table.Rows[0].RowState);
		}

		[Fact]
		public void RowManagementAllowsNewRowsOrOnlyMarksWithAController()
		{
			WorkingSet workingSet = new WorkingSet();
			// The refusal's message is taken from this working-set value.
			workingSet.AddValue("DeletionErrorString", "Saved rows stay");
			DataTable table = Managed(workingSet, RowManagementAgent.RowDeletionManagement.AllowNew);
			// Under AllowNew, a row that is added and then deleted before acceptance just leaves
			// the table, so only S1 remains. Deleting the saved S1 is still refused.
			DataRow added = table.Rows.Add("N1");
			added.Delete();
			Assert.Equal(1, table.Rows.Count);
			RowColumnException refused = Assert.Throws<RowColumnException>(() => table.Rows[0].Delete());
			Assert.Equal("Saved rows stay", refused.Message);

			WorkingSet controlled = new WorkingSet();
			DataTable other = Db.Build(controlled, "dl_job", "Code");
			// With a DataTableEventController in the working set, the agent does not throw on
			// delete; it sets a fixed RowError on the row instead.
			controlled.AddValue("DataTableEventController", new DataTableEventController(other));
			RowManagementAgent agent = new RowManagementAgent();
			agent.TableName = "dl_job";
			agent.SourceTableName = "dl_job";
			agent.ManageRowDeletion = RowManagementAgent.RowDeletionManagement.AllowNone;
			agent.Activate(controlled);
			other.Rows.Add("S1").AcceptChanges();
			other.Rows[0].Delete();
			Assert.Equal("Rows in this table may not be deleted at this time.", other.Rows[0].RowError);

			// A TableName that the working set lacks makes Activate throw a DataException.
			agent.TableName = "Missing";
			Assert.Throws<DataException>(() => agent.Activate(controlled));
		}

		/// <summary>
		/// Lets the caller configure the agent before it is activated, then adds B1. B1 therefore
		/// exists only in memory, while A1 exists only in the database.
		/// </summary>
		private static DataTable Unique(WorkingSet workingSet, Action<UniqueIDValidationAgent> configure)
		{
			DataTable table = Db.Build(workingSet, "dl_job", "Code", "Qty");
			UniqueIDValidationAgent agent = new UniqueIDValidationAgent();
			agent.DataTableName = "dl_job";
			agent.SourceTableName = "dl_job";
			configure(agent);
			agent.Activate(workingSet);
			table.Rows.Add("B1");
			return table;
		}

		[Fact]
		public void UniqueIdRefusesKeysInMemoryOrInTheDatabase()
		{
			WorkingSet workingSet = new WorkingSet();
			DataTable table = Unique(workingSet, delegate { });
			ArrayList messages = new ArrayList();
			// Collects the Validator messages that the agent posts on the DataPipe board when it
			// refuses a key.
			workingSet.MessageBoard(WorkingSetScope.DataPipe).Subscribe(new Sage.Messaging.MessageTypeDescriptor("Validator").Xml, delegate(object data) { messages.Add(data); return null; });

			DataRow row = table.NewRow();
			// B1 clashes with the in-memory row. The refusal is thrown and is also posted exactly
			// once, as the exception object itself.
			Assert.Throws<RowColumnException>(() => row["Code"] = "B1");
			Assert.IsType<RowColumnException>(Assert.Single(messages));
			// A1 exists only in the database, so this refusal shows that the agent queries the
			// database as well.
			Assert.Throws<RowColumnException>(() => row["Code"] = "A1");
			row["Code"] = "C1";
			Assert.Equal("C1", row["Code"]);

			// After the database row's Qty is set to NULL, the test expects a new row with Code A1
			// and no Qty to clash on the two-segment key.
			Db.Run("UPDATE dl_job SET Qty = NULL");
			DataTable twoPart = Unique(new WorkingSet(), agent => agent.KeySegments.AddRange(new[] { "Code", "Qty" }));
			Assert.Throws<RowColumnException>(() => twoPart.NewRow()["Code"] = "A1");
		}

		[Fact]
		public void UniqueIdAsksNoDatabaseInMemoryOnlyAndFollowsAnOverride()
		{
			// With InMemoryTableValidationOnly set, A1, which is only in the database, is
			// accepted.
			DataTable inMemory = Unique(new WorkingSet(), agent => agent.InMemoryTableValidationOnly = true);
			inMemory.NewRow()["Code"] = "A1";

			// The overriding command counts rows by Qty, binds the Code value to @qty and reads
			// the count from Matches. At first A1 matches nothing. Once every Qty is 9, the Code
			// '9' matches one row and is refused.
			DataTable overridden = Unique(new WorkingSet(), delegate(UniqueIDValidationAgent agent)
			{
				agent.Command = "SELECT COUNT(*) AS Matches FROM dl_job WHERE Qty = @qty";
				agent.ParameterMap["Code"] = "@qty";
				agent.ReturnParamName = "Matches";
			});
			overridden.NewRow()["Code"] = "A1";
			Db.Run("UPDATE dl_job SET Qty = 9");
			Assert.Throws<RowColumnException>(() => overridden.NewRow()["Code"] = "9");
		}
	}
}
