/*
 * Attaches to a data table found in the working set so that a MetaDataTableValidator checks each
 * proposed column value, and each added or changed row, against the metadata of SourceTableName. A
 * DataTableValidationController gates both checks. It is the default one, or one taken from the
 * working set. Both checks are also skipped while any application-scope responder to an
 * IsPerformingUndo message answers true. When started through IEntityRulesAgent, settings are
 * first read from an XML Configuration value and the table is stored under a fixed key before the
 * base Activate runs.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using Sage.AOF;
using Sage.Messaging;
using Sage.Diagnostics;
using Sage.Business.AOF;

namespace Sage.Business.CRE
{
	/// <summary>
	/// Summary description for MetaDataTableEventValidatorAgent.
	/// </summary>
	[Description("Attaches to data table events (column and row changes) to enforce validation based on dictionary information")]
	public class MetaDataTableEventValidatorAgent : Sage.AOF.Agent, IEntityRulesAgent
	{
		#region private fields
		private string _dataSetName = "";
		private string _dataTableName = "";
		/// <summary>
		/// Holds the source table name and the override collections. SourceTableName and the
		/// non-browsable properties below read and write through to it, so they share its state.
		/// </summary>
		private MetaDataTableValidator _validator = new MetaDataTableValidator();
		private string _validationControllerName = "DataTableValidationController";
		/// <summary>
		/// Default controller with both flags true. OnActivate replaces it with the working set's
		/// instance when ValidationControllerName names a non-null value there.
		/// </summary>
		private DataTableValidationController _validationController = new DataTableValidationController();
		#endregion
		#region constructors
		public MetaDataTableEventValidatorAgent()
		{
		}
		public MetaDataTableEventValidatorAgent(string sourceTableName,string dataSetName, string dataTableName)
		{
			SourceTableName = sourceTableName;
			_dataSetName = dataSetName;
			_dataTableName = dataTableName;
		}
		#endregion
		#region protected methods
		protected override void OnActivate()
		{
			ArgumentValidator.ValidateNonEmptyString(DataTableName,"DataTableName",this.GetType().Name);
			ArgumentValidator.ValidateNonEmptyString(SourceTableName,"SourceTableName",this.GetType().Name);
			DataTable dataTable = GetDataTable();
			dataTable.ColumnChanging += new DataColumnChangeEventHandler(this.table_ColumnChanging);
			dataTable.RowChanging += new DataRowChangeEventHandler(this.table_RowChanging);
			// Replacing the controller after the handlers are attached still takes effect, because
			// both handlers read _validationController each time an event fires.
			if (ValidationControllerName.Length > 0 && workingSet.Contains(ValidationControllerName) && workingSet.GetValue(ValidationControllerName) != null)
			{
				_validationController = (DataTableValidationController)workingSet.GetValue(ValidationControllerName);
			}
		}
		#endregion
		#region private methods
		private void table_ColumnChanging(object sender, DataColumnChangeEventArgs e)
		{
			if (_validationController.EnableColumnChangingValidation && OkToValidate(e.Row.Table))
			{
				// Always check the allow nulls setting in the dictionary - even if the field is not required
				this._validator.ValidateColumnCanChange(e.Row,e.Column,e.ProposedValue);
			
				// Validate against the dictionary settings
				this._validator.ValidateColumn(e.Row,e.Column,e.ProposedValue);
			}
		}

		private void table_RowChanging(object sender, DataRowChangeEventArgs e)
		{
			if (_validationController.EnableRowChangingValidation)
			{
				// Only Add and Change rows are checked, so deletes, commits and rollbacks pass
				// through. The cheap flag and action tests run before OkToValidate, which sends a
				// message on every call.
				if (e.Action == DataRowAction.Add || e.Action == DataRowAction.Change)
				{
					if (OkToValidate(e.Row.Table))
					{
						this._validator.CheckRequiredFields(e.Row, e.Action);
					}
				}
			}
		}

		private DataTable GetDataTable()
		{
			DataTable dataTable = null;
			// For example, with DataSetName "" and DataTableName "Items", the result is the
			// working set value under "Items". With a data set name, "Items" is instead looked up
			// among that DataSet's tables.
			if (this.DataSetName.Length > 0)
			{
				DataSet dataSet = (DataSet)workingSet.GetValue(DataSetName);
				dataTable = dataSet.Tables[DataTableName];
			}
			else
			{
				dataTable = (DataTable)workingSet.GetValue(DataTableName);
			}
			return dataTable;
		}
		/// <summary>
		/// Because it is static, this asks through a fresh WorkingSet at application scope rather
		/// than the agent's own. The answer starts true. The first responder whose IsPerformingUndo
		/// parameter converts to true turns it false and ends the loop. Responders without that
		/// parameter change nothing.
		/// </summary>
		private static bool OkToValidate(DataTable dt)
		{
			WorkingSet ws = new WorkingSet();
			MessageTypeDescriptor messageDescriptor = new MessageTypeDescriptor("IsPerformingUndo");
			string response = ws.MessageBoard(WorkingSetScope.Application).SendMessage(messageDescriptor.Xml, dt);
			MessageResponseCollection responses = new MessageResponseCollection(response);
			bool perform = true;
			if (responses.SuccessCount > 0)
			{
				foreach (ISuccessResponse successResponse in responses.Successes)
				{
					IReturnParam returnParam = successResponse.ReturnParams.Find("IsPerformingUndo");
					if (returnParam != null)
					{
						// XmlConvert.ToBoolean accepts only true, false, 1 or 0, so any other
						// returned text throws out of the event handler.
						perform = !XmlConvert.ToBoolean(returnParam.Value);
					}
					if (!perform)
					{
						break;
					}
				}
			}

			return perform;
		}
		void IEntityRulesAgent.Activate(WorkingSet workingSet, DataTable table)
		{
			// The XML configuration is applied first, so the two assignments after it overwrite
			// any DataSetName or DataTableName it carried.
			SetProperties(workingSet, this);
			this.DataSetName = 
				(workingSet.Contains(Sage.Business.CRE.Properties.Constants.EntityRulesAgentDataSetName) 
				? Sage.Business.CRE.Properties.Constants.EntityRulesAgentDataSetName : "");
			this.DataTableName = Sage.Business.CRE.Properties.Constants.EntityRulesAgentDataTableName;
			// Storing the table under the same constant used as DataTableName lets GetDataTable
			// find it when no data set name applies.
			workingSet.SetValue(Sage.Business.CRE.Properties.Constants.EntityRulesAgentDataTableName, table);
			base.Activate(workingSet);
		}
		#endregion
		#region public properties
		[Description("Optional: The name of a data set to be found in the working set")]
		public string DataSetName
		{
			get{return _dataSetName;}
			set{_dataSetName = value;}
		}

		[Description("The name of a data table to be found in the working set or data set")]
		public string DataTableName
		{
			get{return _dataTableName;}
			set{_dataTableName = value;}
		}

		[Description("The name of the database table whose metadata will be used in validating the DataTable")]
		public string SourceTableName
		{
			get{return _validator.SourceTableName;}
			set{_validator.SourceTableName = value;}
		}

		[Description("Optional: The name of a DataTableValidationController that is to be found int the working set")]
		public string ValidationControllerName
		{
			get{return _validationControllerName;}
			set{_validationControllerName = value;}
		}

		[Browsable(false)]
		[Description("Require additional fields beyond what the dictionary says is required")]
		[XmlIgnore]
		public StringCollection AdditionalRequiredFields
		{
			get{return _validator.AdditionalRequiredFields;}
		}

		[Browsable(false)]
		[Description("Clients can override dictionary settings for signed/unsigned nature of numeric fields")]
		[XmlIgnore]
		public Hashtable SignedNumericOverrides
		{
			get{return this._validator.SignedNumericOverrides;}
		}

		[Browsable(false)]
		[Description("override the minimum value for a numeric field")]
		[XmlIgnore]
		public Hashtable MinimumValueOverrides
		{
			get{return this._validator.MinimumValueOverrides;}
		}

		[Browsable(false)]
		[Description("override the maximum value for a numeric field")]
		[XmlIgnore]
		public Hashtable MaximumValueOverrides
		{
			get{return this._validator.MaximumValueOverrides;}
		}
		#endregion

		/// <summary>
		/// Deserializes the Configuration string into a new instance of theObject's runtime type,
		/// then copies every public property not marked XmlIgnore onto theObject. The four override
		/// collections are marked XmlIgnore, so they are not copied. A missing or empty
		/// Configuration leaves theObject unchanged.
		/// </summary>
		protected void SetProperties(WorkingSet workingSet, object theObject)
		{
			Type oType = theObject.GetType();
			if (workingSet.Contains("Configuration"))
			{
				string configuration = workingSet.GetValue("Configuration").ToString();
				if (configuration.Length > 0)
				{
					System.IO.MemoryStream stream = new System.IO.MemoryStream();
					System.IO.StreamWriter writer = new System.IO.StreamWriter(stream);
					writer.Write(configuration);
					// Flushing pushes the writer's buffered text into the stream, and the seek
					// rewinds the stream so the reader starts at the first character.
					writer.Flush();
					stream.Seek(0, System.IO.SeekOrigin.Begin);
					System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer(oType);
					System.Xml.XmlTextReader xmlReader = new XmlTextReader(stream);
					xmlReader.XmlResolver = null;
					object obj = serializer.Deserialize(xmlReader);
					xmlReader.Close();

					PropertyInfo[] pis = obj.GetType().GetProperties();
					foreach (PropertyInfo oPI in pis)
					{
						// Grab the properties out of the settings string that have matching properties on our current settings instance.
						if (oPI.GetCustomAttributes(typeof(XmlIgnoreAttribute), true).Length == 0)
							oType.GetProperty(oPI.Name).SetValue(theObject, oPI.GetValue(obj, null), null);
					}
				}
			}
		}
	}
}
