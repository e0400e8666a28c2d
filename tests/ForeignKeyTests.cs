/*
 * Checks ForeignKeyNewRowAssignmentAgent on the Phase child of a Job–Phase relation on JobId. A
 * new child row takes JobId from the parent row stored in the parent's FOCUS_ROW extended
 * property, and is refused with a DataException while that property is unset.
 */
using System.Data;
using Sage.AOF;
using Sage.Business.AOF;
using Xunit;

namespace Sage.Business.CRE.Tests
{
	public class ForeignKeyTests
	{
		[Fact]
		public void NewChildRowTakesTheParentsFocusedKeyOrIsRefused()
		{
			DataSet set = new DataSet();
			DataTable parent = set.Tables.Add("Job");
			parent.Columns.Add("Name");
			parent.Columns.Add("JobId", typeof(int));
			DataTable child = set.Tables.Add("Phase");
			child.Columns.Add("Phase");
			child.Columns.Add("JobId", typeof(int));
			set.Relations.Add(parent.Columns["JobId"], child.Columns["JobId"]);
			DataRow job = parent.Rows.Add("Office", 42);

			((IEntityRulesAgent)new ForeignKeyNewRowAssignmentAgent()).Activate(new WorkingSet(), child);

			Assert.Throws<DataException>(() => child.NewRow());
			parent.ExtendedProperties[ForeignKeyNewRowAssignmentAgent.FOCUS_ROW] = job;
			Assert.Equal(42, child.NewRow()["JobId"]);
		}
	}
}
