/*
 * Reads a DataTable from the working set, walks its rows sorted by the heading columns, and
 * records each selected row's state, its key values and the before and after text of the
 * configured Columns into an audit row-change object. OnActivate and GetAuditRowChanges both hand
 * the table to BuildAuditRowChangeData. OnActivate writes a one-line summary, the change XML and
 * optionally a style-sheet id into the working set. GetAuditRowChanges instead returns XML that
 * includes the per-row reasons. Column labels come from source-table metadata or from the
 * ColumnDescriptionEvent handler. Every cell value is passed through RTF stripping and then the
 * optional LookUpValueEvent handler.
 */
using System;
using Sage.AOF;
using Sage.Data.CRE;
using System.Data;
using Sage.Business.CRE;

namespace Sage.Business.CRE
{
	/// <summary>
	/// This Agent will retrieve a Data Table from the workingset and build a log based on any value changed in the table.
	/// It will create a log entry and its details and place them in the working set based on its attributes.
	/// </summary>
	public class TableChangeLogBuilderAgent : Sage.AOF.Agent
	{
		#region Private Variables

		/// <summary>
		/// Optional; when non-empty, GetDataTable reads DataTableName as a table inside this
		/// working-set data set instead of as a working-set key of its own.
		/// </summary>
		private string _dataSetName = String.Empty;
        private string _dataTableName = String.Empty;
        /// <summary>
        /// Metadata table name used only by GetFieldInfo to look up column descriptions; rows are
        /// never read from it.
        /// </summary>
        private string _sourceTableName = String.Empty;
		private string _description    = String.Empty;
		/// <summary>
		/// Working-set key that receives the one-line summary text; the detail key below receives
		/// the change XML.
		/// </summary>
		private string _returnParamName = String.Empty;
        private string _returnParamNameDetail = String.Empty;
        /// <summary>
        /// Optional key; the fixed audit style-sheet id is written under it only when it is
        /// non-empty.
        /// </summary>
        private string _returnParamNameDetailStyleSheetid = String.Empty;

        /// <summary>
        /// When true, Added, Modified and Unchanged rows are all logged with an empty before value,
        /// and Deleted rows are skipped.
        /// </summary>
        private bool _logAllRowStatesAsNew;

		/// <summary>
		/// Columns whose before and now values are compared; only these can make a row count as
		/// changed.
		/// </summary>
		System.Collections.Specialized.StringCollection _columns = new System.Collections.Specialized.StringCollection();
        /// <summary>
        /// Columns written as each row's keys, and also used in order as the sort for the row walk.
        /// </summary>
        System.Collections.Specialized.StringCollection _rowHeadingColumns = new System.Collections.Specialized.StringCollection();

        /// <summary>
        /// Created on first use by GetFieldInfo and then reused for later lookups.
        /// </summary>
        private Sage.Data.CRE.MetaDataLoader _metaDataLoader;
        FormattingService _formattingService = new FormattingService();
        System.Collections.Hashtable _fieldLengthHash = new System.Collections.Hashtable();
        
        /// <summary>
        /// Optional callbacks: the first supplies a column label when metadata has none, the second
        /// can replace each cell's text.
        /// </summary>
        private event EventHandler<LogBuilderColumnNameEventArgs> _onGetColumnDescriptionEvent;
        private event EventHandler<LogBuilderValueLookUpEventArgs> _onLookUpValueEvent;

		#endregion

		#region Constructors

		public TableChangeLogBuilderAgent ()
		{
		}

		public TableChangeLogBuilderAgent (string instanceName)
		{
				this.InstanceName = instanceName;
		}

		#endregion

		#region Destructor and Dispose Method

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		#endregion

		#region Activate

        protected override void OnActivate()
		{
		//*****************************************************
		//	Retrieve table from workingset
		//*****************************************************

            System.Data.DataTable dt = GetDataTable();

		//*****************************************************
		//	Create Log and place into working set
		//*****************************************************
            if (dt != null)
            {
                // Summary built from Description and the local date and time at activation; it is
                // stored only if at least one compared column differed.
                string newLogEntry = string.Format("{0} updated on {1} at {2}", Description, System.DateTime.Now.ToShortDateString(), System.DateTime.Now.ToShortTimeString());

                Sage.Logging.Audit.AuditRowChange myRowChange = new Sage.Logging.Audit.AuditRowChange();
                // Fills myRowChange and reports whether any compared column differed; when false,
                // nothing at all is added to the working set.
                bool bSomethingChanged = BuildAuditRowChangeData(dt, ref myRowChange);
                if (bSomethingChanged)
                {
                    this.workingSet.AddValue(this.ReturnParamName, newLogEntry);
                    string detailLogEntry = myRowChange.CreateXml();
                    this.workingSet.AddValue(this.ReturnParamNameDetail, detailLogEntry);
                    if (!string.IsNullOrEmpty(this.ReturnParamNameDetailStyleSheetId))
                    {
                        this.workingSet.AddValue(this.ReturnParamNameDetailStyleSheetId, Sage.Logging.LogDetailsStyleSheet.AuditSetup);
                    }
                }
            }
        }

		#endregion

		#region Properties

		public string DataSetName
		{
            get { return _dataSetName; }
            set { _dataSetName = value; }
		}

		public string DataTableName
		{
            get { return _dataTableName; }
            set { _dataTableName = value; }
		}

		public string SourceTableName
		{
            get { return _sourceTableName; }
            set { _sourceTableName = value; }
		}

		public System.Collections.Specialized.StringCollection Columns
		{
            get { return _columns; }
		}

		public System.Collections.Specialized.StringCollection RowHeadingColumns
		{
            get { return _rowHeadingColumns; }
		}

		public string ReturnParamName
		{
			get {return _returnParamName;}
			set {_returnParamName = value;}
		}

        public string ReturnParamNameDetail
		{
            get { return _returnParamNameDetail; }
            set { _returnParamNameDetail = value; }
		}

        public string ReturnParamNameDetailStyleSheetId
        {
            get { return _returnParamNameDetailStyleSheetid; }
            set { _returnParamNameDetailStyleSheetid = value; }
        }

		public string Description
		{
			get {return _description;}
			set {_description = value;}
		}

		public bool LogAllRowStatesAsNew
		{
			get {return _logAllRowStatesAsNew;}
			set {_logAllRowStatesAsNew = value;}
		}

        public EventHandler<LogBuilderColumnNameEventArgs> ColumnDescriptionEvent
        {
            get { return _onGetColumnDescriptionEvent; }
            set { _onGetColumnDescriptionEvent = value; }
        }

        public EventHandler<LogBuilderValueLookUpEventArgs> LookUpValueEvent
        {
            get { return _onLookUpValueEvent; }
            set { _onLookUpValueEvent = value; }
        }

		#endregion

        #region Methods

        /// <summary>
        /// Runs the same comparison as OnActivate on a caller-supplied table but returns XML with
        /// the per-row reasons, or an empty string when dt is null or nothing differed.
        /// </summary>
        public string GetAuditRowChanges(DataTable dt)
        {
            string Ret = string.Empty;

            if (dt != null)
            {
                Sage.Logging.Audit.AuditRowChange arc = new Sage.Logging.Audit.AuditRowChange();
                bool bSomethingChanged = BuildAuditRowChangeData(dt, ref arc);
                if (bSomethingChanged)
                {
                    Ret = arc.CreateXMLWithReason();
                }
            }

            return Ret;
        }

        private System.Data.DataTable GetDataTable()
        {
        //*****************************************************
        //	Retrieve table from workingset
        //*****************************************************

            System.Data.DataTable Ret = null;

            // Throws through the validator when DataTableName is empty, so a table name is
            // required even when a data set name is also given.
            Sage.Diagnostics.ArgumentValidator.ValidateNonEmptyString(this.DataTableName, "DataTableName", this.GetType().ToString());

            if (this.DataSetName.Length > 0)
            {
            //*****************************************************
            //	we want data set.table
            //*****************************************************
                System.Data.DataSet ds = (System.Data.DataSet)this.workingSet.GetValue(this.DataSetName);
                // The DataTableCollection name indexer returns null for an unknown table, and
                // OnActivate then logs nothing.
                Ret = ds.Tables[this.DataTableName];
            }
            else
            {
            //*****************************************************
            //	we are passed in dataTable
            //*****************************************************
                Ret = (System.Data.DataTable)this.workingSet.GetValue(this.DataTableName);
            }

            return Ret;
        }

        /// <summary>
        /// Walks the sorted view and starts a new audit row for each selected row, adding its
        /// reason, its heading-column keys and every configured column whose before and now text
        /// differ. Returns true once any column has been added. A selected row with no differing
        /// column still gets its NewRow, reason and keys.
        /// </summary>
        private bool BuildAuditRowChangeData(System.Data.DataTable dt, ref Sage.Logging.Audit.AuditRowChange arc)
        {
            bool Ret = false;
            // The table label and file name are read by static metadata helpers from the DataTable
            // itself, not from SourceTableName.
            arc.Table = Sage.Data.CRE.MetaDataLoader.Description(dt);
            arc.FileName = Sage.Data.CRE.MetaDataLoader.FileName(dt);

            System.Data.DataView sortedDataTable = this.SortTableByRowHeaderColumns(dt);

            string strColumnDescription;
            string strValueBefore;
            string strValueNow;

            foreach (System.Data.DataRowView dataRowView in sortedDataTable)
            {
                // Row selection: normally Modified, Added and Deleted rows; with
                // LogAllRowStatesAsNew, Added, Modified and Unchanged rows, so Deleted rows are
                // then skipped.
                if ((!this.LogAllRowStatesAsNew && (dataRowView.Row.RowState == System.Data.DataRowState.Modified || dataRowView.Row.RowState == System.Data.DataRowState.Added || dataRowView.Row.RowState == System.Data.DataRowState.Deleted))
                    || (this.LogAllRowStatesAsNew && (dataRowView.Row.RowState == System.Data.DataRowState.Added || dataRowView.Row.RowState == System.Data.DataRowState.Modified || dataRowView.Row.RowState == System.Data.DataRowState.Unchanged)))
                {
                    strColumnDescription = strValueBefore = strValueNow = string.Empty;

                    System.Data.DataRow Row = dataRowView.Row;
                    arc.NewRow();

                    // An Unchanged row, which is selected only in LogAllRowStatesAsNew mode, gets
                    // no reason.
                    if (dataRowView.Row.RowState == System.Data.DataRowState.Modified)
                    {
                        arc.AddReason("changed");
                    }
                    else if (dataRowView.Row.RowState == System.Data.DataRowState.Deleted)
                    {
                        arc.AddReason("deleted");
                    }
                    else if (dataRowView.Row.RowState == System.Data.DataRowState.Added)
                    {
                        arc.AddReason("added");
                    }

                    foreach (string column in this._rowHeadingColumns)
                    {
                        strColumnDescription = GetColumnDescription(column);
                        // Keys read the Original version, so deleted rows still yield values;
                        // added rows have no Original version, and GetRowValue falls back to the
                        // row's default version.
                        string strval = GetRowValue(Row, column, DataRowVersion.Original);
                        arc.AddKey(strColumnDescription, strval);
                    }

                    foreach (string column in this.Columns)
                    {
                    //*****************************************************
                    //	This portion of the code is used to lookup the 
                    //	column description and the values before and
                    //	after the change.
                    //*****************************************************

                        strColumnDescription = GetColumnDescription(column);

                        // Added rows, and every row in LogAllRowStatesAsNew mode, compare an empty
                        // before value against the current value, so any non-empty value is
                        // recorded.
                        if (dataRowView.Row.RowState == System.Data.DataRowState.Added || this.LogAllRowStatesAsNew)
                        {
                            strValueBefore = string.Empty; 
                            strValueNow = GetRowValue(Row, column, DataRowVersion.Current);

                        }
                        else if (dataRowView.Row.RowState == System.Data.DataRowState.Modified)
                        {
                            strValueBefore = GetRowValue(Row, column, DataRowVersion.Original);
                            strValueNow = GetRowValue(Row, column, DataRowVersion.Current);
                        }
                        else
                        {
                            // The remaining case is a Deleted row: before is the original value
                            // and now is empty. Numeric zero and Boolean false are blanked first,
                            // so a deleted row whose amount was "0" compares "" with "" and is not
                            // recorded.
                            strValueBefore = GetRowValue(Row, column, DataRowVersion.Original);
                            Type DataType = dt.Columns[column].DataType;

                            //Compare double,decimal,int16,int32,int64,ints and change 0 to Empty string

                            if (DataType == System.Type.GetType("System.Double") ||
                                DataType == System.Type.GetType("System.Decimal") ||
                                DataType == System.Type.GetType("System.Int16") ||
                                DataType == System.Type.GetType("System.Int32") ||
                                DataType == System.Type.GetType("System.Int64") ||
                                DataType == System.Type.GetType("System.UInt16") ||
                                DataType == System.Type.GetType("System.UInt32") ||
                                DataType == System.Type.GetType("System.UInt64"))
                            {
                                // Text that decimal.Parse rejects, such as a Double outside the
                                // decimal range, is left unchanged.
                                try
                                {
                                    if (decimal.Parse(strValueBefore) == 0)
                                        strValueBefore = string.Empty;
                                }
                                catch
                                {
                                }
                            }

                            // The match is case-insensitive, so both "False" and "false" are
                            // blanked.
                            if (DataType == System.Type.GetType("System.Boolean"))
                            {
                            //Compare false(string boolean) and change False to Empty string
                                if (strValueBefore.ToUpper() == bool.FalseString.ToUpper())
                                    strValueBefore = string.Empty;
                            }

                            strValueNow = string.Empty;
                        }

                        // Case-sensitive invariant-culture comparison of the text forms; for
                        // example, before "10" and now "10.0" differ and are recorded.
                        if (String.Compare(strValueBefore, strValueNow, false, System.Globalization.CultureInfo.InvariantCulture) != 0)
                        {
                            arc.AddChangedColumn(strColumnDescription, strValueBefore, strValueNow);
                            Ret = true;
                        }
                    }
                }
            }
            return Ret;
        }

        /// <summary>
        /// Returns the metadata field for a column of SourceTableName, or null when the table or
        /// column has no metadata, which lets GetColumnDescription fall back to the event or the
        /// raw name.
        /// </summary>
        private Sage.Data.MetaData.IDataField GetFieldInfo(string strColumnName)
        {
            if (_metaDataLoader == null)
            {
                _metaDataLoader = new Sage.Data.CRE.MetaDataLoader();
            }

            Sage.Data.MetaData.IDataField Ret = null;

            Sage.Data.MetaData.IMetaDataTable dataTable = _metaDataLoader.GetMetaData(this.SourceTableName);
            if (dataTable != null)
            {
                Ret = dataTable[strColumnName];
            }

            return Ret;
        }

        /// <summary>
        /// Joins RowHeadingColumns with ", " and appends a single " ASC"; for example,
        /// {"Job","Phase"} gives "Job, Phase ASC". With no heading columns the sort is empty and
        /// the view keeps table order.
        /// </summary>
        private System.Data.DataView SortTableByRowHeaderColumns(System.Data.DataTable dt)
        {
            string sortString = "";
            foreach (string strSortColumn in this.RowHeadingColumns)
            {
                if (sortString.Length > 0)
                {
                    sortString += ", ";
                }
                sortString += strSortColumn;
            }
            if (sortString.Length > 0)
            {
                sortString += " ASC";
            }

            // The state filter includes deleted rows and only the current version of modified
            // rows, so each row appears once; detached rows are left out.
            return new System.Data.DataView(dt, "", sortString, DataViewRowState.Unchanged | DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent);

        }

        /// <summary>
        /// Reads the requested version when the row has it, otherwise the default version, and
        /// converts it to text (DBNull becomes empty). It then strips RTF and lets LookUpValueEvent
        /// substitute the text.
        /// </summary>
        private string GetRowValue(
                                System.Data.DataRow row, 
                                string strColumn, 
                                System.Data.DataRowVersion dataVersion)
        {
            string Ret;

            if (row.HasVersion(dataVersion))
            {
                Ret = row[strColumn, dataVersion].ToString();
            }
            else
            {
                Ret = row[strColumn].ToString();
            }
            Ret = this.StripRTF(Ret);

            if (this.LookUpValueEvent != null)
            {
                LogBuilderValueLookUpEventArgs e = new LogBuilderValueLookUpEventArgs(this.DataTableName, strColumn, Ret);

                this.LookUpValueEvent(this, e);

                // Whatever the handler leaves in ReturnValue becomes the result, including null.
                Ret = e.ReturnValue;
            }

            return Ret;
        }

        /// <summary>
        /// This method returns either a description from the source table's metadata if it exists, 
        /// else it tries to find a description from ColumnDescriptionEvent.  If it still finds nothing,
        /// it returns the column name.
        /// </summary>
        /// <param name="strColumn">the column whose description to retrieve</param>
        /// <returns>the description of the column</returns>
        private string GetColumnDescription(string strColumn)
        {
            string strColumnDescription = strColumn;

            Sage.Data.MetaData.IDataField field = this.GetFieldInfo(strColumn);
            if (field != null)
            { 
                //*****************************************************
                //	We found a field in the dictionary table
                //*****************************************************

                strColumnDescription = this._formattingService.ReplaceRawDescriptions(field.ColumnDescription);
            }
            else
            {   
                //*****************************************************
                //	We didn't find a field in the dictionary table
                //*****************************************************
                if (this.ColumnDescriptionEvent != null)
                {
                    LogBuilderColumnNameEventArgs e = new LogBuilderColumnNameEventArgs(this.DataTableName, strColumn);
                    this.ColumnDescriptionEvent(this, e);

                    strColumnDescription = e.ColumnDescription;
                }
            }

            // A null or empty label from the metadata or the handler falls back to the raw column
            // name.
            if (strColumnDescription == null || strColumnDescription.Length == 0)
            {
                strColumnDescription = strColumn;
            }

            return strColumnDescription;
        }

        /// <summary>
        /// Only text containing \rtf is treated as rich text; a WinForms RichTextBox converts it to
        /// plain text and is disposed afterwards. If setting Rtf throws, the original string is
        /// returned unchanged.
        /// </summary>
        private string StripRTF(string unconvertedString)
        {
            //if RTF convert to text.
            if (unconvertedString.Contains(@"\rtf"))
            {
                System.Windows.Forms.RichTextBox rtfConverter = new System.Windows.Forms.RichTextBox();
                try
                {
                    rtfConverter.Rtf = unconvertedString;
                    return rtfConverter.Text;
                }
                catch
                {
                }
                finally
                {
                    rtfConverter.Dispose();
                }
            }
            return unconvertedString;
        }
        #endregion
    }


}
