/*
 * Checks that the validator agent refuses cell edits and new rows that break the val_item column
 * definitions, throwing RowColumnException. Limits come from the schema unless the agent's
 * overrides or extra required fields replace them. A controller found in the working set can
 * switch the checks off.
 */
using System;
using System.Data;
using Sage.AOF;
using Sage.Business.AOF;
using Sage.Data.AOF;
using Xunit;

namespace Sage.Business.CRE.Tests
{
	public class ValidatorTests
	{
		private readonly WorkingSet _workingSet = new WorkingSet();
		private readonly DataTable _table;

		public ValidatorTests()
		{
			Db.Run("DROP TABLE IF EXISTS val_item; CREATE TABLE val_item (Code VARCHAR(5) NOT NULL COMMENT 'Item code', Qty INT UNSIGNED NULL, Price DECIMAL(5,2) NULL, Note VARCHAR(20) NULL)");
			_table = Db.Build(_workingSet, "val_item", "Code", "Qty", "Price", "Note");
			_table.Rows.Add("A", 1, 1m, "");
		}

		private MetaDataTableEventValidatorAgent Activate()
		{
			MetaDataTableEventValidatorAgent agent = new MetaDataTableEventValidatorAgent("val_item", "", "val_item");
			agent.Activate(_workingSet);
			return agent;
		}

		private RowColumnException Refused(string column, object value)
		{
			DataRow row = _table.Rows[0];
			object before = row[column];
			// The exception must name the column and the row must keep its previous value, so a
			// refused edit leaves the cell untouched.
			RowColumnException refused = Assert.Throws<RowColumnException>(() => row[column] = value);
			Assert.Equal(column, refused.ColumnName);
			Assert.Equal(before, row[column]);
			return refused;
		}

		[Fact]
		public void AgentRefusesWhatTheDictionaryForbids()
		{
			Activate();
			Assert.Contains("Item code", Refused("Code", "ABCDEF").Message);
			_table.Rows[0]["Code"] = "ABCDE";
			Assert.Equal("ABCDE", _table.Rows[0]["Code"]);
		}

		[Fact]
		public void NullsLengthSignAndBoundsAreChecked()
		{
			Activate();
			Refused("Code", DBNull.Value);
			Refused("Qty", -1);
			// DECIMAL(5,2) stops at 999.99 in magnitude, so 1000 and -999.991 are refused while
			// -999.99 passes; Qty is nullable, so DBNull is accepted.
			Refused("Price", 1000m);
			Refused("Price", -999.991m);
			_table.Rows[0]["Price"] = -999.99m;
			_table.Rows[0]["Qty"] = DBNull.Value;
		}

		[Fact]
		public void RequiredFieldsAndOverridesReplaceTheDictionary()
		{
			MetaDataTableEventValidatorAgent agent = Activate();
			// Overrides replace the schema: false forbids negatives, and the bounds narrow Price
			// to -2 through 10.
			agent.SignedNumericOverrides["Price"] = false;
			Refused("Price", -1m);
			agent.SignedNumericOverrides["Price"] = true;
			agent.MinimumValueOverrides["Price"] = -2;
			agent.MaximumValueOverrides["Price"] = 10;
			_table.Rows[0]["Price"] = -2m;
			Refused("Price", -2.01m);
			Refused("Price", 10.01m);
			agent.AdditionalRequiredFields.Add("Note");

			Assert.Throws<RowColumnException>(() => _table.Rows.Add(DBNull.Value, 1, 1m, "n"));
			// Once Note is required, an empty string counts as missing; failed adds leave no row,
			// so the count is two.
			Assert.Throws<RowColumnException>(() => _table.Rows.Add("B", 1, 1m, ""));
			_table.Rows.Add("C", 1, 1m, "n");
			Assert.Equal(2, _table.Rows.Count);
		}

		[Fact]
		public void ControllerUndoAndEntityRulesActivation()
		{
			DataTableValidationController controller = new DataTableValidationController();
			_workingSet.AddValue("DataTableValidationController", controller);
			Activate();
			controller.EnableColumnChangingValidation = false;
			controller.EnableRowChangingValidation = false;
			// With both switches off, a six-character code and a row without Code are accepted.
			_table.Rows[0]["Code"] = "ABCDEF";
			_table.Rows.Add(DBNull.Value);
			controller.EnableColumnChangingValidation = true;
			// Inside the Undoing scope the column check lets an oversize code through, and once it
			// ends the check applies again.
			using (Db.Undoing())
				_table.Rows[0]["Code"] = "GHIJKL";
			Refused("Code", "MNOPQR");

			DataTable other = _table.Clone();
			WorkingSet workingSet = new WorkingSet();
			// Activated as entity rules, the agent takes its source table from the Configuration
			// XML and guards the given clone.
			workingSet.AddValue("Configuration", "<MetaDataTableEventValidatorAgent><SourceTableName>val_item</SourceTableName></MetaDataTableEventValidatorAgent>");
			((IEntityRulesAgent)new MetaDataTableEventValidatorAgent()).Activate(workingSet, other);
			Assert.Throws<RowColumnException>(() => other.Rows.Add(DBNull.Value));
			DataRow added = other.Rows.Add("ABC");
			Assert.Throws<RowColumnException>(() => added["Code"] = "ABCDEF");
		}
	}
}
