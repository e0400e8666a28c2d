/*
 * Holds two switches, both on by default, that MetaDataTableEventValidatorAgent reads on every
 * event to decide whether to run its column-changing and row-changing checks.
 */
using System.ComponentModel;

namespace Sage.Business.CRE
{
	/// <summary>
	/// Summary description for DataTableValidationController.
	/// </summary>
	public sealed class DataTableValidationController
	{
		#region private fields
		/// <summary>
		/// Changing a flag takes effect on the next event, because the agent reads the property
		/// each time rather than copying it.
		/// </summary>
		private bool _enableColumnChangingValidation = true;
		private bool _enableRowChangingValidation = true;
		#endregion

		#region constructors
		public DataTableValidationController()
		{
		}
		#endregion

		#region public properties
		[Description("Enable/Disable column validation events")]
		public bool EnableColumnChangingValidation
		{
			get{return _enableColumnChangingValidation;}
			set{_enableColumnChangingValidation = value;}
		}

		[Description("Enable/Disable row validation events")]
		public bool EnableRowChangingValidation
		{
			get{return _enableRowChangingValidation;}
			set{_enableRowChangingValidation = value;}
		}
		#endregion
	}
}
