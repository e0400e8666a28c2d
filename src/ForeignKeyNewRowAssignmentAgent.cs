using System;
using System.Windows.Forms;
using System.Data;
using System.Xml.Serialization;
using Sage.AOF;
using Sage.Business.AOF;
using Sage.Diagnostics;


namespace Sage.Business.CRE
{
	/// <summary>
	/// Summary description for ForeignKeyNewRowAssignmentAgent.
	/// </summary>
	public class ForeignKeyNewRowAssignmentAgent : IEntityRulesAgent
	{
        /// <summary>
        /// Set by Activate and read by the new-row handler, so Activate must run before any row is
        /// created.
        /// </summary>
        public DataTable    _childTable;

        public const string FOCUS_ROW = "FOCUS_ROW";

        public void Activate(WorkingSet workingset, DataTable table)
        {
            _childTable = table;

            // add extended property FOCUS_ROW to ParentTable
            AddExtendedPropertyToParents(FOCUS_ROW);

            // attach to the new row event
            _childTable.TableNewRow += new System.Data.DataTableNewRowEventHandler(_childTable_TableNewRow);
        }
        
        
        /// <summary>
        /// Unhooking uses a new delegate for the same method, which removes the handler Activate
        /// added.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (_childTable != null)
            {
                // detach from the new row event
                _childTable.TableNewRow -= new System.Data.DataTableNewRowEventHandler(_childTable_TableNewRow);
            }
        }


        #region private routines
        /// <summary>
        /// Every foreign-key parent must have a non-null FOCUS_ROW before a row is created, or the
        /// new row is rejected with a DataException.
        /// </summary>
        private void _childTable_TableNewRow(object sender, DataTableNewRowEventArgs e)
        {
            try
            {
                // for all parent tables in this table
                foreach (System.Data.Constraint c in _childTable.Constraints)
                {
                    if (c is ForeignKeyConstraint)
                    {
                        ForeignKeyConstraint fkc = (ForeignKeyConstraint)c;

                        // Only single-column keys are filled, from the constraint's related
                        // column of the parent's focused row.
                        if (fkc.RelatedTable.ExtendedProperties.ContainsKey(FOCUS_ROW) && fkc.RelatedTable.ExtendedProperties[FOCUS_ROW] != null)
                        {
                            //found single Foreign Key Constraint
                            if (fkc.Columns.Length == 1)
                                // assign foreign key column its parent row value
                                e.Row[fkc.Columns[0]] = ((DataRow)fkc.RelatedTable.ExtendedProperties[FOCUS_ROW])[fkc.RelatedColumns[0]];
                        }
                        else
                        {
                            // wait a second, parent doesn't have FOCUS_ROW
                            throw new DataException(string.Format("Parent table - {0}, FOCUS_ROW is null.", fkc.RelatedTable.TableName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorTrace.WriteLine(this, ex.Message);
                // The error is logged and rethrown, so the row creation still fails for the
                // caller.
                throw;
            }
        }

        // adds a user defined property to each parent table's ExtendedProperties
        private void AddExtendedPropertyToParents(string property)
        {        // for all parent tables in this table
            foreach (System.Data.Constraint c in _childTable.Constraints)
            {
                if (c is ForeignKeyConstraint)
                {
                    ForeignKeyConstraint fkc = (ForeignKeyConstraint)c;
                    // Existing FOCUS_ROW values are kept, so a second activation does not reset a
                    // parent's focused row.
                    if (!fkc.RelatedTable.ExtendedProperties.ContainsKey(property))
                        fkc.RelatedTable.ExtendedProperties.Add(property, null);
                }
            }
        }
        #endregion
	}
}
