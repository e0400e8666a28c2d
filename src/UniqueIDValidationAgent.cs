/*
 * Keeps the key columns of a working-set DataTable unique by attaching a ColumnChanging handler to
 * the table during activation. When a key column changes and all required key segments have
 * values, ValidateUniqueKey builds a filter from the proposed value and the row's other key values
 * and looks for another matching row in memory. If the key differs from the row's original key and
 * database checks are enabled, it then asks the database, through either the configured Command or
 * a generated COUNT query. A duplicate is posted to the data-pipe message board as a
 * RowColumnException and then thrown. The metadata loader, formatter and connection are created on
 * first use and cached.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using Sage.AOF;
using Sage.Data.AOF;
using Sage.Data.CRE;

namespace Sage.Business.CRE
{
	/// <summary>
	/// This Agent will compare the value that a user is inputting to the corresponding fields are already in the database.
	/// It will throw an exception back to the working set so that the Status Window can display the appropriate message.
	/// </summary>
    public class UniqueIDValidationAgent : Sage.AOF.Agent
	{
		#region Private Variables

        private string _dataTableName = "";
        private string _dataSetName = "";
        /// <summary>
        /// Database table used for metadata, formatting rules and the generated COUNT query.
        /// </summary>
        private string _sourceTableName = "";

        /// <summary>
        /// Explicit key columns; when empty, GetKeySegments falls back to the metadata primary key.
        /// </summary>
        private System.Collections.Specialized.StringCollection _keySegments = new System.Collections.Specialized.StringCollection();
        /// <summary>
        /// Columns treated as required even if metadata does not mark them Required; a blank value
        /// in any required segment skips validation.
        /// </summary>
        private System.Collections.Specialized.StringCollection _additionalRequiredKeySegments = new System.Collections.Specialized.StringCollection();

        /// <summary>
        /// Prefix sent to ExecuteAndReturn as "Service:Command" or "Service:SQL"; the setter
        /// restores this default on null or empty.
        /// </summary>
        private string _service = DataAccessor.RawCommandsGroup;
        private string _command = "";
        /// <summary>
        /// Maps row column names to command parameter names; used only on the Command path.
        /// </summary>
        private System.Collections.Hashtable _parameterMap = new System.Collections.Hashtable();
        private string _returnParamName = "";

        private Sage.Data.CRE.MetaDataLoader _metaDataLoader;
        private Sage.Business.CRE.FormattingService _formatter;

        /// <summary>
        /// Filter templates shared by the in-memory Select and the SQL WHERE clause: quoted
        /// equality, a three-way OR over the given, unformatted and formatted text, unquoted
        /// equality, and IS NULL.
        /// </summary>
        const string stringFormat = "{0}='{1}'";
        const string formattedStringFormat = "({0}='{1}' OR {0}='{2}' OR {0}='{3}')";
        const string nonStringFormat = "{0}={1}";
        const string nullFormat = "{0} IS NULL";

        /// <summary>
        /// Resolved once by the ConnectionInfo property and reused for every database check.
        /// </summary>
        private Sage.Data.AOF.IConnectionInfo _connectionInfo;

        /// <summary>
        /// When true, only rows already in the table are compared and the database is never
        /// queried.
        /// </summary>
        private bool _inMemoryTableValidationOnly = false;


		#endregion

		#region Constructors

        public UniqueIDValidationAgent()
		{
		}

		#endregion

		#region Activate

        protected override void OnActivate()
		{
            // SourceTableName must be non-empty. Each activation adds another handler to the
            // table.
            Sage.Diagnostics.ArgumentValidator.ValidateNonEmptyString(this.SourceTableName, "SourceTableName", this.GetType().ToString());
            System.Data.DataTable dataTable = this.GetDataTable();
			
            dataTable.ColumnChanging += new DataColumnChangeEventHandler(ColumnChanging);
		}

        private void ColumnChanging(object sender, System.Data.DataColumnChangeEventArgs e)
        {
            // Runs only for key columns, and only when every required key segment is non-blank,
            // judging the changing column by its proposed value; partial keys are not checked.
            if (IsKeyColumn(e.Column.ColumnName) && AllRequiredKeySegmentsAreSpecified(GetKeySegments(), e.Row, e))
            {
                ValidateUniqueKey(e.Row, System.Data.DataRowAction.Nothing, e);
            }
        }

        private void ValidateUniqueKey(System.Data.DataRow row, System.Data.DataRowAction action, System.Data.DataColumnChangeEventArgs colChangeEventArgs)
        {
            // Same key list that IsKeyColumn used; when it is empty no check runs and the change
            // is accepted.
            StringCollection keySegments = GetKeySegments();

            if (keySegments != null && keySegments.Count > 0)
            {
                bool unique = true;

			//*****************************************************
			//	Check to see if memory is unique
			//*****************************************************
                string filter = BuildWhereClause(keySegments, row, colChangeEventArgs);
                // Select(filter) searches the table's current rows. During ColumnChanging the row
                // still holds its old value, so a match on the proposed key is usually a different
                // row.
                System.Data.DataRow[] foundRows = row.Table.Select(filter);
                // One match is a duplicate unless it is this same row; two or more matches are
                // always a duplicate.
                if (foundRows.Length == 1)
				{
                    if (!ReferenceEquals(foundRows[0], row))
                    {
                        unique = false;
                    }
                }
                else if (foundRows.Length > 1)
                {
                    unique = false;
                }

			//*****************************************************
			//	For the client-server environment, check for duplicate in database
			//*****************************************************
                if (unique && KeyHasBeenModified(keySegments, row, colChangeEventArgs) && !this.InMemoryTableValidationOnly)
                {
			//*****************************************************
			//	Check current memory for one that is deleted
			//*****************************************************
                    foundRows = row.Table.Select(filter, "", System.Data.DataViewRowState.OriginalRows);
                    // Matches rows by their original values, including deleted ones. If any row in
                    // memory originally had this key, the key is accepted without asking the
                    // database.
                    if (foundRows.Length == 0)
                    {
                        // Uses the cached connection, on which the "rls" flag is set to false when
                        // it is an accounting connection.
                        Sage.Business.AOF.EntityService ES = new Sage.Business.AOF.EntityService(ConnectionInfo);

                        //*****************************************************
                        //	this gives more flexibility when dealing with more available info... pass more args if needed
                        //*****************************************************
                        if (Command.Length > 0)
                        {
                            // Command path: parameters come from ParameterMap, and the value named
                            // by ReturnParamName is read as the count of matching rows.
                            System.Collections.Hashtable hash = ES.ExecuteAndReturn(string.Format("{0}:{1}", Service, Command), PrepareInputParams(row, colChangeEventArgs), new string[] { ReturnParamName });
                            // Convert.ToInt16 turns a missing (null) return value into 0, which
                            // counts as unique; a count above Int16 range throws.
                            System.Int16 count = Convert.ToInt16(hash[ReturnParamName]);
                            if (count > 0)
                            {
                                unique = false;
                            }
                        } 
                        else
                        {
			//*****************************************************
			//	Query the database
			//*****************************************************
                            string SQL = string.Format("SELECT COUNT({0}) FROM {1} WHERE {2}", keySegments[0], this.SourceTableName, filter);
                            // Default path: for keys Job and Phase with a proposed Job of A1 this
                            // runs SELECT COUNT(Job) FROM table WHERE Job='A1' AND Phase='10',
                            // reusing the in-memory filter text.
                            System.Collections.Hashtable hashDataSet = ES.ExecuteAndReturn(string.Format("{0}:{1}", Service, SQL), new string[] { "NewDataTable" });
                            System.Data.DataTable returnTable = (System.Data.DataTable)hashDataSet["NewDataTable"];

                            // The first cell of the returned table holds the count; any value
                            // above zero means the key already exists.
                            if (Convert.ToInt32(returnTable.Rows[0][0]) > 0)
                            {
            //*****************************************************
            //	This is a duplicate key
            //*****************************************************
                                unique = false;
                            }
                        }
                    }
                }

                if (!unique)
                {
			//*****************************************************
			//	Create a RowException
			//*****************************************************
                    Sage.Data.AOF.RowColumnException rowException = new Sage.Data.AOF.RowColumnException(row, colChangeEventArgs.Column.ColumnName, "A unique key value is required", action);
                    // The exception is posted under the Validator message type before the throw,
                    // so listeners receive it even though the throw propagates out of the column
                    // change.
                    this.workingSet.MessageBoard(WorkingSetScope.DataPipe).SendMessage(new Sage.Messaging.MessageTypeDescriptor("Validator").Xml, rowException);
                    throw rowException;
                }
            }
        }

        /// <summary>
        /// With no explicit KeySegments, only primary-key columns from metadata trigger validation.
        /// </summary>
        private bool IsKeyColumn(string columnName)
        {
            System.Collections.Specialized.StringCollection keyColumnList = GetKeySegments();

            return keyColumnList.Contains(columnName);
        }

        /// <summary>
        /// Returns false if any required segment is blank (DBNull, null or empty text). A segment
        /// is required when metadata marks it Required or it is listed in
        /// AdditionalRequiredKeySegments. The changing column is judged by its proposed value, the
        /// others by the row's current value. Segments that are not required may be blank.
        /// </summary>
        private bool AllRequiredKeySegmentsAreSpecified(System.Collections.Specialized.StringCollection keySegments, System.Data.DataRow row, System.Data.DataColumnChangeEventArgs colChangeEventArgs)
        {
            bool Ret = true;
			//*****************************************************
			//  This check is for DB Calls
			//*****************************************************
            foreach (string segment in keySegments)
            {
                // A null field, for a column unknown to metadata, can be made required only
                // through the additional list.
                Sage.Data.MetaData.IDataField field = this.MetaDataTable[segment];
                if ( (field != null && field.Required) || _additionalRequiredKeySegments.Contains(segment)) 
                {
                    if (segment == colChangeEventArgs.Column.ColumnName)
                    {
                        if (colChangeEventArgs.ProposedValue == DBNull.Value || colChangeEventArgs.ProposedValue == null || colChangeEventArgs.ProposedValue.ToString().Length == 0)
                        {
                            Ret = false;
                        }
                    }
                    else if (row[segment] == DBNull.Value || row[segment] == null || row[segment].ToString().Length == 0)
                    {
                        Ret = false;
                    }
                }
            }
            return Ret;
        }

        /// <summary>
        /// Returns true for rows with no Original version, that is new rows. Otherwise it returns
        /// true when any key segment differs from its original value, using the proposed value for
        /// the changing column. Setting Job from A1 to A1 with the other keys unchanged returns
        /// false and skips the database check.
        /// </summary>
        private static bool KeyHasBeenModified(System.Collections.Specialized.StringCollection keySegments, System.Data.DataRow row, System.Data.DataColumnChangeEventArgs colChangeEventArgs)
        {
            bool modified = false;
            if (!row.HasVersion(DataRowVersion.Original))
            {
            //*****************************************************
            //	Row is new, definitely need to do checking
            //*****************************************************
                modified = true;
            }
            else
            {
			//*****************************************************
			//	Check all key segments for change
			//*****************************************************
                foreach (string keySegment in keySegments)
                {
                    if (colChangeEventArgs != null && keySegment == colChangeEventArgs.Column.ColumnName)
                    {
			//*****************************************************
			//	This is the modified key segment - check for change
			//*****************************************************
                        if (row[keySegment, DataRowVersion.Original].Equals(colChangeEventArgs.ProposedValue))
                        {
                            continue;
                        }
                        else
                        {
                            modified = true;
                            break;
                        }
                    }
                    else if (!row[keySegment, DataRowVersion.Original].Equals(row[keySegment]))
					{
						modified = true;
						break;
					}
                }
            }
            return modified;
        }

		/// <summary>
		/// This method constructs the WHERE clause to use in the SELECT statement and the memory row search.
		/// </summary>
		/// <returns></returns>
        private string BuildWhereClause(
            System.Collections.Specialized.StringCollection keySegments,
            System.Data.DataRow currentRow,
            System.Data.DataColumnChangeEventArgs colChangeEventArgs)
        {
            // Builds one condition per key segment and joins them with AND, taking the proposed
            // value for the changing column and the current row value for the rest; an empty key
            // list yields an empty string.
            string proposedKeySegment = "";
            string Ret = "";

            if (colChangeEventArgs != null)
            {
                proposedKeySegment = colChangeEventArgs.Column.ColumnName;
            }

            System.Collections.Specialized.StringCollection parts = new StringCollection();
            foreach (string keySeg in keySegments)
            {
                if (keySeg == proposedKeySegment)
                {
                    parts.Add(this.BuildStatement(keySeg, currentRow, colChangeEventArgs.ProposedValue));
                }
                else
                {
                    parts.Add(this.BuildStatement(keySeg, currentRow, currentRow[keySeg]));
                }
            }

            if (parts.Count > 0)
            {
                string[] partsArray = new string[parts.Count];
                parts.CopyTo(partsArray, 0);
                Ret = string.Join(" AND ", partsArray, 0, partsArray.Length);
            }
            return Ret;
        }

        private string BuildStatement(string keySeg, System.Data.DataRow currentRow, object value)
        {
            // DBNull gives "IS NULL". String and DateTime columns are quoted with embedded single
            // quotes doubled. Every other type is converted to the column type and written
            // unquoted, such as Amount=5.
            string Ret = "";

            if (value == System.DBNull.Value)
            {
                Ret = string.Format(nullFormat, keySeg);                
            }
            else if (currentRow.Table.Columns[keySeg].DataType.Equals(System.Type.GetType("System.String")) ||
                     currentRow.Table.Columns[keySeg].DataType.Equals(System.Type.GetType("System.DateTime")))
            {
                //*****************************************************
                //	Escape any ' characters embedded in the search values
                //*****************************************************
                if(this.Formatter.NeedsFormatting(SourceTableName, keySeg))
                {
                    //*****************************************************
                    //	Escape unformatted, formatted 1, and formatted2 values
                    //*****************************************************
                    try
                    {
                        // For formatted columns the condition matches the value as given, its
                        // unformatted text or its formatted text, so a key stored in any of these
                        // forms is found.
                        Ret = string.Format(formattedStringFormat
                            , keySeg
                            , EscapeSingleQuotes(keySeg, currentRow, value.ToString())
                            , EscapeSingleQuotes(keySeg, currentRow, this.Formatter.UnformatText(SourceTableName, keySeg, value.ToString()))
                            , EscapeSingleQuotes(keySeg, currentRow, this.Formatter.FormatText(SourceTableName, keySeg, value.ToString()))
                            );
                    }
                    catch
                    {
                        // If formatting or unformatting throws, a single quoted equality on the
                        // value as given is used instead.
                        Ret = string.Format(stringFormat, keySeg, EscapeSingleQuotes(keySeg, currentRow, value));
                    }
                }
                else
                {
                    Ret = string.Format(stringFormat, keySeg, EscapeSingleQuotes(keySeg, currentRow, value));
                }
            }
            else
            {
                // The converted value is written through string.Format without quotes.
                Ret = string.Format(nonStringFormat, keySeg, ToColumnType(keySeg, currentRow, value));
            }

            return Ret;
        }

        private static object ToColumnType(string keySeg, System.Data.DataRow currentRow, object value)
        {
            // Returns the value unchanged when it is null, DBNull or already of the column type.
            // Otherwise Convert.ChangeType converts it with the table's Locale, so the string "12"
            // becomes the Int32 12; text that cannot convert throws.
            Type dataType = currentRow.Table.Columns[keySeg].DataType;

            if (value == null || value == System.DBNull.Value || dataType.IsInstanceOfType(value))
            {
                return value;
            }

            return Convert.ChangeType(value, dataType, currentRow.Table.Locale);
        }

        private static object EscapeSingleQuotes(string keySeg, System.Data.DataRow currentRow, object value)
        {
            // Doubles single quotes when the column or the value is a string, so O'Neil becomes
            // O''Neil; all other values pass through unchanged.
            object Ret = value;

            if (currentRow.Table.Columns[keySeg].DataType.Equals(System.Type.GetType("System.String")) || value is string)
            {
                Ret = value.ToString().Replace("'", "''");
            }

            return Ret;
        }

        private System.Collections.Hashtable PrepareInputParams(System.Data.DataRow currentRow, System.Data.DataColumnChangeEventArgs colChangeEventArgs)
        {
            // Each ParameterMap entry gives the column's proposed or current value, run through
            // FormatText when the column needs formatting, stored under the mapped parameter name.
            System.Collections.Hashtable inputHash = new System.Collections.Hashtable();
            foreach (object hashKey in this.ParameterMap.Keys)
            {
                string rowColumnName = (string)hashKey;
                string commandParameter = (string)this.ParameterMap[hashKey];

                object value;
                if (colChangeEventArgs != null && colChangeEventArgs.Column.ColumnName == rowColumnName)
                {
                    value = colChangeEventArgs.ProposedValue;
                }
                else
                {
                    value = currentRow[rowColumnName];
                }

                if (this.Formatter.NeedsFormatting(SourceTableName, hashKey.ToString()))
                {
                    value = Formatter.FormatText(SourceTableName, hashKey.ToString(), value.ToString());
                }

                inputHash.Add(commandParameter, value);
            }

            return inputHash;
        }

        /// <summary>
        /// This method defaults to the key segments identified by the primary key
        /// definition for the source table if no key segments are identified in the
        /// workflow.
        /// </summary>
        /// <returns></returns>
        private System.Collections.Specialized.StringCollection GetKeySegments()
        {
            // Returns the KeySegments collection itself when it has entries. Otherwise it fills a
            // new collection from the metadata primary keys on every call.
            if (KeySegments.Count > 0)
            {
                return KeySegments;
            }

            StringCollection segments = new StringCollection();
            MetaDataTable.GetPrimaryKeys(segments);
            return segments;
        }

        private System.Data.DataTable GetDataTable()
        {
            System.Data.DataTable Ret = null;

            // DataTableName is required even when DataSetName names the containing data set.
            Sage.Diagnostics.ArgumentValidator.ValidateNonEmptyString(this.DataTableName, "DataTableName", this.GetType().ToString());

            if (this.DataSetName.Length > 0)
            {
            //*****************************************************
            //	we want data set.table
            //*****************************************************
                System.Data.DataSet ds = (System.Data.DataSet)this.workingSet.GetValue(this.DataSetName);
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

        private Sage.Data.MetaData.IMetaDataTable MetaDataTable
        {
            get
            {
                if (_metaDataLoader == null)
                {
                    _metaDataLoader = new Sage.Data.CRE.MetaDataLoader();
                }

                // Metadata is requested from the loader on each access for the ClientCentral
                // connection type; only the loader instance is cached.
                return _metaDataLoader.GetMetaData(this.SourceTableName, MetaDataLoader.ConnectionType.ClientCentral);
            }
        }

        private Sage.Business.CRE.FormattingService Formatter
        {
            get
            {
                if (_formatter == null)
                {
                    _formatter = new FormattingService();
                }

                return _formatter;
            }
        }

        private Sage.Data.AOF.IConnectionInfo ConnectionInfo
        {
            get
            {

            //*****************************************************
            //	Get CompanyConnectionInfo
            //*****************************************************
                if (this._connectionInfo == null)
                {
                    // Resolved once from the working set and then cached for every later database
                    // check.
                    this._connectionInfo = Sage.Business.AOF.EntityService.GetDefaultConnection(this.workingSet);
                    Sage.Data.CRE.AccountingConnectionInfo tmpConnectionInfo = this._connectionInfo as Sage.Data.CRE.AccountingConnectionInfo;
                    if (tmpConnectionInfo != null)
                    {
                        // For an accounting connection, the clone replaces the cached value, and
                        // the "rls" flag is set to false on it.
                        tmpConnectionInfo = tmpConnectionInfo.Clone() as Sage.Data.CRE.AccountingConnectionInfo;
                        this._connectionInfo = tmpConnectionInfo;

            //*****************************************************
            //	Turn off row level by passing flag in connectionInfo
            //*****************************************************
                        tmpConnectionInfo.SetFlag("rls", false);
                    }
                }

                return this._connectionInfo;
            }
        }
		#endregion

		#region Properties

		[Category("Agent properties")]
		[Description("Optional: Set the name of the data set to be found in the working set containing the specified data table.")]
		public string DataSetName
		{
            get { return _dataSetName; }
            set { _dataSetName = value; }
		}

		[Category("Agent properties")]
		[Description("Set the name of the data table to be found in the named data set or the working set if no data set is named.")]
		public string DataTableName
		{
            get { return _dataTableName; }
            set { _dataTableName = value; }
		}

		[Category("Agent properties")]
		[Description("Set the name of the source database table")]
		public string SourceTableName
		{
            get { return _sourceTableName; }
            set { _sourceTableName = value; }
		}

		[Category("Agent properties")]
		[Description("Name the columns that should form a unique ID for all records in the database table.  If none are specified, the primary key will be used.")]
		[Browsable(false)]
		public System.Collections.Specialized.StringCollection KeySegments
		{
			get {return _keySegments;}
		}

		[Category("Agent properties")]
		[Description("Name the columns that should form a unique ID for all records in the database table.  If none are specified, the primary key will be used.")]
		[Browsable(false)]
		public System.Collections.Specialized.StringCollection AdditionalRequiredKeySegments
		{
			get {return _additionalRequiredKeySegments;}
		}

		[Category("Overrides")]
		[Description("Optional: Override the default behavior by specifying the service to use for determining uniqueness.")]
		public string Service
		{
			get {return _service;}
			set {
                // Null or empty restores the raw-commands default, so Service is never empty.
                if (value == null || value.Length == 0)
                {
                    _service = DataAccessor.RawCommandsGroup;
                }
                else
                {
                    _service = value;
                }
            }
		}

		[Category("Overrides")]
		[Description("Optional: Override the default behavior by specifying a command to issue to check for uniqueness.  This may help performance if the command evaluates to a stored procedure.")]
		public string Command
		{
			// A non-empty Command replaces the generated COUNT query; ParameterMap and
			// ReturnParamName are used only in that case.
			get {return _command;}
			set {_command = value;}
		}

		[Category("Overrides")]
		[Description("Optional: collection of colname -> paramname pairs that is used to specify parameters to pass into the specified service for the specified command")]
		public System.Collections.Hashtable ParameterMap
		{
			get {return _parameterMap;}
		}

		[Category("Overrides")]
		[Description("Optional: specify the name of the return parameter to get from the specified service for the specified command.  The return param is expected to be an integer that is the COUNT of rows matching the specified key.")]
		public string ReturnParamName
		{
			get {return _returnParamName;}
			set {_returnParamName = value;}
		}

		[Category("Agent Properties")]
		[Description("Enable/disable validation against the underlying database")]
		public bool InMemoryTableValidationOnly
		{
			// When true, ValidateUniqueKey stops after the in-memory check and never queries the
			// database.
			get {return _inMemoryTableValidationOnly;}
			set {_inMemoryTableValidationOnly = value;}
		}

		#endregion
	}


}
