using System;
using System.Data;
using System.ComponentModel;

using Sage.AOF;
using Sage.Messaging;
using Sage.Diagnostics;
using Sage.Data.AOF;

namespace Sage.Business.CRE
{
	/// <summary>
	/// Summary description for FormattingAgent.
	/// </summary>
	[Category("Business")]
	[Description("Listens for column changing events in the specified data table and formats/validates the change.")]
	public class FormattingAgent : Agent
	{
		#region public enumeration(s)
		/// <summary>
		/// Not used anywhere in this class.
		/// </summary>
		public enum MetaDataSource{System, Accounting, EstimatingEstimate, EstimatingDatabase};
		#endregion

		#region private instance variables
		private FormattingService _formattingService;
		private string _dataSetWorkingSetName = "";
		private string _dataTableWorkingSetName = "DataTable";
		private string _sourceTableName = "";
		private bool _dataAreFormatted = false;
		/// <summary>
		/// Remembers the last value formatted by ColumnChanging so ColumnChanged can write it back
		/// and the repeat event can be skipped.
		/// </summary>
		private DataColumnChangeEventArgs _formattingInformation = null;
		#endregion

		#region public methods
		protected override void OnActivate()
		{
			_formattingService = new FormattingService();

			DataTable dataTable = null;
			// An empty data set name means the table is stored directly in the working set under
			// DataTableWorkingSetName.
			if (_dataSetWorkingSetName == null  ||  _dataSetWorkingSetName.Length == 0)
			{
				dataTable = (DataTable)workingSet.GetValue(_dataTableWorkingSetName);
			}
			else
			{
				DataSet dataSet = (DataSet)workingSet.GetValue(_dataSetWorkingSetName);
				dataTable = dataSet.Tables[_dataTableWorkingSetName];
			}
			dataTable.ColumnChanging += new DataColumnChangeEventHandler(table_ColumnChanging);
			dataTable.ColumnChanged += new System.Data.DataColumnChangeEventHandler(table_ColumnChanged);
		}
		#endregion

		#region public properties
		[Description("The working set name of the data set (for data table retrieval)")]
		public string DataSetWorkingSetName
		{
			get{return _dataSetWorkingSetName;}
			set{_dataSetWorkingSetName = value;}
		}

		[Description("The working set name of the data table")]
		public string DataTableWorkingSetName
		{
			get{return _dataTableWorkingSetName;}
			set{_dataTableWorkingSetName = value;}
		}

		[Description("e source table name")]
		public string SourceTableName
		{
			get{return _sourceTableName;}
			set{_sourceTableName = value;}
		}
		#endregion

		#region private methods
		private void table_ColumnChanging(object sender, DataColumnChangeEventArgs e)
		{
			// A null proposal clears the pending state so a later ColumnChanged does not write
			// back a stale value.
			if (e.ProposedValue == null)
			{
				_dataAreFormatted = false;
				_formattingInformation = null;
				return;
			}
			if (!_formattingService.NeedsFormatting(SourceTableName, e.Column.ColumnName))
			{
				return;
			}

			//
			// When you are performing a row undo, it seems that the event is thrown once for every column in the table, and each time the DataTable.Rows
			// collection is altered. Therefore, we do not want to modify the row and get into an infinite loop.
			// This will respond to the event that lets all of the agents know that we are performing a data undo
			if (IsPerformingUndo(e.Row.Table))
			{
				_dataAreFormatted = false;
				_formattingInformation = null;
				return;
			}
			//
			// Check to see whether the value that has been proposed is already formatted. For  some reason, possibly a 
			// hold-over from UPD, formatting is applied twice during the ColumnChanging event, so this keeps track of
			// whether the row has been formatted
			if (_dataAreFormatted && _formattingInformation != null
				&& _formattingInformation.Row == e.Row && _formattingInformation.Column == e.Column
				&& _formattingInformation.Row[_formattingInformation.Column].ToString() == e.ProposedValue.ToString())
			{
				_dataAreFormatted = false;
				_formattingInformation = null;
				return;
			}
			try
			{
				// Pending state is cleared before formatting, so a failure leaves nothing to write
				// back.
				_dataAreFormatted = false;
				_formattingInformation = null;

				// Only allow string columns through right now
				if(e.Column.DataType == typeof(System.String))
				{
					string formattedValue = _formattingService.FormatText(SourceTableName,e.Column.ColumnName, e.ProposedValue.ToString());
					e.ProposedValue = formattedValue;
					_formattingInformation = new DataColumnChangeEventArgs(e.Row, e.Column, formattedValue);
					_formattingInformation.ProposedValue = formattedValue;
					_dataAreFormatted = true;
				}
			}
			catch(Exception x)
			{
				// The failure goes out on the message board as a "Validator" message and is also
				// thrown so the change is rejected.
				RowColumnException newException =
					new RowColumnException(e.Row,
					e.Column.ColumnName,x.Message,DataRowAction.Change);

				MessageTypeDescriptor messageDescriptor = new MessageTypeDescriptor("Validator");
				workingSet.MessageBoard(WorkingSetScope.Application).SendMessage(messageDescriptor.Xml, newException);
				throw newException;
			}
		}

		private bool IsPerformingUndo(DataTable t)
		{
			bool bUndo = false;

			MessageTypeDescriptor mtd = new MessageTypeDescriptor("IsPerformingUndo");
			// Any one responder reporting true marks an undo in progress; replies that cannot be
			// read as booleans are ignored.
			MessageResponseCollection rc = new MessageResponseCollection(workingSet.MessageBoard(WorkingSetScope.Application).SendMessage(mtd.Xml, t));
			if(rc.SuccessCount > 0 && rc.Successes != null)
			{
				foreach(SuccessResponse sr in rc.Successes)
				{
					IReturnParam irp = sr.ReturnParams.Find("IsPerformingUndo");
					if(irp != null)
					{
						try
						{
							if(Convert.ToBoolean(irp.Value))
							{
								bUndo = true;
								break;
							}
						}
						catch { }
					}
				}
			}

			return bUndo;
		}
		private void table_ColumnChanged(object sender, System.Data.DataColumnChangeEventArgs e)
		{
			if (_formattingInformation != null)
			{
				if (_dataAreFormatted
					&& e.Row == _formattingInformation.Row && e.Column == _formattingInformation.Column)
				{
					MessageTypeDescriptor messageDescriptor = new MessageTypeDescriptor("Formatted");
					workingSet.MessageBoard(WorkingSetScope.Application).SendMessage(messageDescriptor.Xml, _formattingInformation);

					// Setting the value again fires ColumnChanging, and the matching check there
					// returns early and clears the state, which stops the loop.
					e.Row[e.Column] = _formattingInformation.ProposedValue;
				}
			}
		}
		#endregion
	}
}
