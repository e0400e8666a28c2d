using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Data;
using Sage.AOF;
using Sage.Diagnostics;
using Sage.Data.CRE;

namespace Sage.Business.CRE
{
	/// <summary>
	/// Summary description for MetaDataTableBuilderAgent.
	/// </summary>
	public class MetaDataTableBuilderAgent : Sage.AOF.Agent
	{
		#region private fields
		private Sage.Data.CRE.MetaDataLoader _metaDataLoader;

		// the name of the working set key that has the resulting data set name
		private string _workingSetDataSetNameKey = "";

		// the name of the working set key that contains the resulting data table
		private string _workingSetDataTableNameKey = "";

		// the name of the working set key that has the SourceTableName (the name of the table in the database)
		private string _workingSetSourceTableNameKey = "";

		// the name of the working set key that has the StringCollection of column names
		private string _workingSetColumnsKey = "";

		// the name of the resulting data set (this doesn't actually get built - just a placeholder)
		private string _dataSetName = "";

		// the name of the resulting data table
		private string _dataTableName = "";

		// the name of the table in the database whose structure is used to create the table
		private string _sourceTableName = "";

		// the list of columns
		private StringCollection _columns = new StringCollection();
		#endregion

		#region constructors
		public MetaDataTableBuilderAgent()
		{
		}
		#endregion

		#region protected methods
		/// <summary>
		/// Each setting comes from a working set key when one is named and present, otherwise from
		/// the matching static property.
		/// </summary>
		protected override void OnActivate()
		{
			// gather up up the required values from the static settings
			// or, if a working set key was specified, use that value
			string dataTableName = GetDataTableName();
			string sourceTableName = GetSourceTableName();
			StringCollection columns = GetColumns();

			// validate the required fields
			ArgumentValidator.ValidateNonEmptyString(dataTableName, "DataTableName", this.GetType().ToString());
			ArgumentValidator.ValidateNonEmptyString(sourceTableName, "SourceTableName", this.GetType().ToString());
			// At least one column name is required, but names not found in the source metadata are
			// skipped, so the table can still end up with no columns.
			ArgumentValidator.ValidateMinIntegerValue(columns.Count, "Columns", this.GetType().ToString(), 1);

			// create the table
			DataTable outputTable = new DataTable(dataTableName);

			// get the table metadata
			Sage.Data.MetaData.IMetaDataTable sourceTable = this.MetaDataLoader.GetMetaData(sourceTableName,MetaDataLoader.ConnectionType.Estimating_Sqlserver);

			// add the columns
			if (sourceTable != null)
			{
				foreach(string columnName in columns)
				{
					Sage.Data.MetaData.IDataField sourceField = sourceTable[columnName];
					if (sourceField != null)
					{
						outputTable.Columns.Add(columnName, sourceField.DataType);
					}
				}
			}

			// is there an actual dataset name to be used in creating the table
			string dataSetName = GetDataSetName();
			// A null data set name from the working set throws here, while an empty one stores the
			// table directly under its own name.
			if (dataSetName.Length > 0)
			{
				// use the name to create/find a data set
				DataSet outputDataSet = null;
				// An existing data set is reused; if it already holds a table with the same name,
				// Tables.Add throws.
				if (workingSet.Contains(dataSetName))
				{
					outputDataSet = (DataSet)workingSet.GetValue(dataSetName);
				}
				else
				{
					outputDataSet = new DataSet(dataSetName);
					// The new data set is stored before the table is added, so it stays in the
					// working set even if Add fails.
					workingSet.AddValue(dataSetName,outputDataSet);
				}

				// add the table to the data set
				outputDataSet.Tables.Add(outputTable);
			}
			else
			{
				// add the table directly to the working set
				workingSet.AddValue(dataTableName,outputTable);
			}
		}
		#endregion

		#region private methods
		// determine the name of the data set (if any)
		private string GetDataSetName()
		{
			string dataSetName = DataSetName;
			if (WorkingSetDataSetNameKey.Length > 0 && workingSet.Contains(WorkingSetDataSetNameKey))
			{
				dataSetName = (string)workingSet.GetValue(WorkingSetDataSetNameKey);
			}
			return dataSetName;
		}

		// determine the name of the data table
		private string GetDataTableName()
		{
			string dataTableName = DataTableName;
			if (WorkingSetDataTableNameKey.Length > 0 && workingSet.Contains(WorkingSetDataTableNameKey))
			{
				dataTableName = (string)workingSet.GetValue(WorkingSetDataTableNameKey);
			}
			return dataTableName;
		}

		// determine the name of the source table
		private string GetSourceTableName()
		{
			string sourceTableName = SourceTableName;
			if (WorkingSetSourceTableNameKey.Length > 0 && workingSet.Contains(WorkingSetSourceTableNameKey))
			{
				sourceTableName = (string)workingSet.GetValue(WorkingSetSourceTableNameKey);
			}
			return sourceTableName;
		}

		// determine the list of columns
		private StringCollection GetColumns()
		{
			StringCollection columns = Columns;
			if (WorkingSetColumnsKey.Length > 0 && workingSet.Contains(WorkingSetColumnsKey))
			{
				columns = (StringCollection)workingSet.GetValue(WorkingSetColumnsKey);
			}
			return columns;
		}
		#endregion

		#region private properties
		/// <summary>
		/// Built on first use and reused for later activations of this agent.
		/// </summary>
		private MetaDataLoader MetaDataLoader
		{
			get
			{
				if (_metaDataLoader == null)
				{
					_metaDataLoader = new MetaDataLoader();
				}
				return _metaDataLoader;
			}
		}
		#endregion

		#region public properties
		[Category("WorkingSet values")]
		[Description("The name of a working set key that has the SourceTableName (the name of the table in the database)")]
		public string WorkingSetSourceTableNameKey
		{
			get{return _workingSetSourceTableNameKey;}
			set{_workingSetSourceTableNameKey = value;}
		}
		
		[Category("WorkingSet values")]
		[Description("The name of a working set key that has a StringCollection of columns")]
		public string WorkingSetColumnsKey
		{
			get{return _workingSetColumnsKey;}
			set{_workingSetColumnsKey = value;}
		}

		[Category("WorkingSet values")]
		[Description("Optional: the name of a working set key that contains the resulting DataSet name")]
		public string WorkingSetDataSetNameKey
		{
			get{return _workingSetDataSetNameKey;}
			set{_workingSetDataSetNameKey = value;}
		}

		[Category("WorkingSet values")]
		[Description("the name of a working set key that contains the resulting DataTable name")]
		public string WorkingSetDataTableNameKey
		{
			get{return _workingSetDataTableNameKey;}
			set{_workingSetDataTableNameKey = value;}
		}

		[Category("Static values")]
		[Description("the name of the table in the database whose structure is used to create the table")]
		public string SourceTableName
		{
			get{return _sourceTableName;}
			set{_sourceTableName = value;}
		}

		/// <summary>
		/// Read-only; callers add names to this collection, and a working set collection, if
		/// present, is used instead of it.
		/// </summary>
		[Category("Static values")]
		[Description("a StringCollection of column names")]
		public StringCollection Columns
		{
			get{return _columns;}
		}

		[Category("Static values")]
		[Description("Optional: the resulting DataSet name")]
		public string DataSetName
		{
			get{return _dataSetName;}
			set{_dataSetName = value;}
		}

		[Category("Static values")]
		[Description("the name of the resulting data table")]
		public string DataTableName
		{
			get{return _dataTableName;}
			set{_dataTableName = value;}
		}
		#endregion
	}
}
