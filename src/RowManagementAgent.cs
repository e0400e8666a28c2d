/*
 * Guards a working-set data table against row deletion according to a configurable policy, and
 * seeds the table's column defaults from the database. On activation the agent finds the table and
 * sets DefaultValue for each column that matches the default-values query. It then hooks its
 * handlers either to a shared event controller or directly to the table. The handlers mark blocked
 * deletions with a row error, and they throw only when hooked directly to the table.
 */
using System;
using System.ComponentModel;
using System.Data;

using Sage.AOF;
using Sage.Data.AOF;
using Sage.Data.CRE;

namespace Sage.Business.CRE
{
	/// <summary>
	/// Controlls the allowable operations on rows by marking them as RowError.
	/// </summary>
	[Category("Business"), Description("Manages the deletion of rows based on the specified criteria.")]
	public class RowManagementAgent : Agent
	{
		/// <summary>
		/// Both handlers read this policy; AllowNew has the implicit value 2.
		/// </summary>
		public enum RowDeletionManagement 
		{
			[Description("No rows may be deleted")] AllowNone=0,
			[Description("All rows may be deleted")] AllowAll=1,
			[Description("Only new rows may be deleted")] AllowNew,
		}
			
		/// <summary>
		/// These fields hold working-set key names, not data, and are changed through the matching
		/// properties.
		/// </summary>
		string _wsDataSet = "DataSetName";
		string _wsTable = "Table";
		string _wsSourceTable = "SourceTable";
		/// <summary>
		/// Defaults to allowing every deletion, so nothing is blocked until the property is
		/// changed.
		/// </summary>
		RowDeletionManagement _deletionManagement = RowDeletionManagement.AllowAll;
		string _dataTableEventControllerName = "DataTableEventController";
		const string DEFAULT_CANNOT_DELETE_MESSAGE = "This record has been previously saved.  If you would like to delete it, please do so from within the application.";
		string _wsExceptionErrorString = "DeletionErrorString";
		/// <summary>
		/// OnActivate sets this: false when events arrive through the controller, true when the
		/// agent hooks the table itself.
		/// </summary>
		bool _throwException;

		protected override void OnActivate()
		{
			DataTable table = null;

			// A data set under the DataSet key takes precedence, and the table is looked up in it
			// by TableName. A table missing from that data set leads to the same not-found error
			// as when neither key exists.
			if (workingSet.Contains(this.DataSet))
			{
				DataSet ds = (DataSet)workingSet.GetValue(this.DataSet);
				table = ds.Tables[this.TableName];
			}
			else if (workingSet.Contains(this.TableName))
			{
				table = (DataTable)workingSet.GetValue(this.TableName);
			}

			if (table == null)
				throw new DataException("Table Not Found");

			//Ask the database for the correct default values:
			DataAccessor rawAccessor = new DataAccessor(this.DataConnection);
			// The table name goes into the working set only so the query can substitute it as a
			// parameter, and it is removed right after.
			workingSet.AddValue("@TableName", SourceTableName);
			DataTable defaults = rawAccessor.GetDataTable(DataAccessor.RawCommandsGroup, @"Call sp_getDefaultValues [!string:@TableName]",workingSet);
			workingSet.RemoveValue("@TableName");
			// Exactly one row of defaults is required. Its columns are matched to the table's
			// columns by name, and columns the target table lacks are skipped.
			if(defaults.Rows.Count != 1)
				throw new DataException("Wrong number of rows returned from default record values query");
			DataRow defaultRow = defaults.Rows[0];
			foreach(DataColumn column in defaults.Columns)
			{
				if(table.Columns.Contains(column.ColumnName))
				{
					table.Columns[column.ColumnName].DefaultValue = defaultRow[column];
				}
			}

            // When a controller is present, deletions are seen through its combined
            // changing-or-changed event and are only marked, never thrown. Otherwise both table
            // events are hooked, and blocked deletions throw.
            if (workingSet.Contains(this._dataTableEventControllerName))
            {
                this._throwException = false;
                DataTableEventController eventController = (DataTableEventController)workingSet.GetValue(this._dataTableEventControllerName);
                eventController.RowChangingHandler().RowChangingOrChanged += new DataRowChangeEventHandler(this.table_RowChanging);
            }
            else
            {
                this._throwException = true;
                table.RowDeleting += new DataRowChangeEventHandler(this.table_RowDeleting);
                table.RowChanging += new DataRowChangeEventHandler(this.table_RowChanging);
            }
        }

		[Category("Agent Properties"), Description("Tells the agent how to deal with row deletion requests on this dataTable")]
		public RowDeletionManagement ManageRowDeletion
		{
			get{return this._deletionManagement;}
			set{this._deletionManagement=value;}
		}

		[Category("Agent Properties"), Description("The workingset name of the data table event contoller object")]
		public string DataTableEventController
		{
			get{return this._dataTableEventControllerName;}
			set{this._dataTableEventControllerName=value;}
		}

		[Category("Agent Properties"), Description("The working set name dataset that contains the table that to watch")]
		public string DataSet
		{
			get{return this._wsDataSet;}
			set{this._wsDataSet=value;}
		}

		[Category("Agent Properties"), Description("The table whose values need to be defaulted")]
		public string TableName
		{
			get{return this._wsTable;}
			set{this._wsTable=value;}
		}

		[Category("Agent Properties"), Description("The table whose values need to be defaulted")]
		public string SourceTableName
		{
			get{return this._wsSourceTable;}
			set{this._wsSourceTable=value;}
		}

		[Category("Agent Properties"), Description("The working set error string for the row deletion exception")]
		public string DeletionExceptionString
		{
			get{return this._wsExceptionErrorString;}
			set{this._wsExceptionErrorString=value;}
		}

		/// <summary>
		/// Every action other than Delete is ignored. AllowNew lets rows still in the Added state
		/// be deleted and blocks all others, while AllowNone blocks every row. A working-set value
		/// under the DeletionExceptionString key replaces the default error text.
		/// </summary>
		private void table_RowChanging(object sender, DataRowChangeEventArgs e)
		{
			if (e.Action == DataRowAction.Delete)
			{	
				switch (this._deletionManagement)
				{
					case RowDeletionManagement.AllowAll:
						break;
					case RowDeletionManagement.AllowNew:
						if(e.Row.RowState != DataRowState.Added)
						{
							e.Row.RowError = DEFAULT_CANNOT_DELETE_MESSAGE;
							if (workingSet.Contains(this.DeletionExceptionString))
							{
								e.Row.RowError = workingSet.GetValue(this.DeletionExceptionString).ToString();
							}

							// When the agent is hooked directly to the table, this exception
							// propagates out of the caller's delete. In the controller case the
							// row only carries the error text.
							if (this._throwException)
							{
								throw(new RowColumnException(e.Row, e.Action));
							}
						}
						break;
					case RowDeletionManagement.AllowNone:
						e.Row.RowError = "Rows in this table may not be deleted at this time.";
						if (workingSet.Contains(this.DeletionExceptionString))
						{
							e.Row.RowError = workingSet.GetValue(this.DeletionExceptionString).ToString();
						}

						if (this._throwException)
						{
							throw(new RowColumnException(e.Row, e.Action));
						}
						break;
				}
			}
		}

		/// <summary>
		/// Applies the same policy as table_RowChanging and is attached to the table's RowDeleting
		/// event only when no controller is found.
		/// </summary>
		private void table_RowDeleting(object sender, DataRowChangeEventArgs e)
		{
			if (e.Action == DataRowAction.Delete)
			{
				switch (this._deletionManagement)
				{
					case RowDeletionManagement.AllowAll:
						break;
					case RowDeletionManagement.AllowNew:
						if(e.Row.RowState != DataRowState.Added)
						{
							e.Row.RowError = DEFAULT_CANNOT_DELETE_MESSAGE;
							if (workingSet.Contains(this.DeletionExceptionString))
							{
								e.Row.RowError = workingSet.GetValue(this.DeletionExceptionString).ToString();
							}

							if (this._throwException)
							{
								throw(new RowColumnException(e.Row, e.Action));
							}
						}
						break;
					case RowDeletionManagement.AllowNone:
						e.Row.RowError = "Rows in this table may not be deleted at this time.";
						if (workingSet.Contains(this.DeletionExceptionString))
						{
							e.Row.RowError = workingSet.GetValue(this.DeletionExceptionString).ToString();
						}

						if (this._throwException)
						{
							throw(new RowColumnException(e.Row, e.Action));
						}
						break;
				}
			}
		}
		/// <summary>
		/// Gets the current connection info, prefering the accounting library.
		/// </summary>
		protected IConnectionInfo DataConnection
		{
			// Prefers the accounting connection and, when that is null, returns whatever
			// GetSystemInfo gives.
			get
			{
				IConnectionInfo connectionInfo = CurrentConnectionInfo.GetAccountingInfo();
				if (connectionInfo == null)
					connectionInfo = CurrentConnectionInfo.GetSystemInfo();
				return connectionInfo;
			}
		}
	}
}
