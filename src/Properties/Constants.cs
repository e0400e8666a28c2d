/*
 * Holds working-set key names and the message and title texts for the file opener's statuses, most
 * messages paired with a matching _title constant.
 */
namespace Sage.Business.CRE.Properties
{
	/// <summary>
	/// Working-set key names and the texts of PervasiveFileOpener.
	/// </summary>
	public static class Constants
	{
		/// <summary>
		/// These are const, so their values are copied into each assembly that uses them; a change
		/// takes effect there only after that assembly is rebuilt.
		/// </summary>
		public const string EntityRulesAgentDataSetName = "EntityRulesAgentDataSet";
		public const string EntityRulesAgentDataTableName = "EntityRulesAgentDataTable";

		/// <summary>
		/// {0} takes the file name through string.Format, and the trailing space lets a further
		/// message follow directly.
		/// </summary>
		public const string PervasiveFileOpener_CANNOT_ACCESS_FILE = "The file {0} cannot be accessed. ";
		public const string PervasiveFileOpener_CANNOT_ACCESS_FILE_title = "Cannot Access File";
		public const string PervasiveFileOpener_FILE_NOT_FOUND = "The file was not found.";
		public const string PervasiveFileOpener_FILE_NOT_FOUND_title = "File Not Found";
		/// <summary>
		/// Starts with a space, so it reads correctly when appended after another message.
		/// </summary>
		public const string PervasiveFileOpener_OPTIONAL_FILE_NOT_FOUND = " The file is optional.";
		public const string PervasiveFileOpener_OPTIONAL_FILE_NOT_FOUND_title = "Optional File Not Found";
		public const string PervasiveFileOpener_IN_USE = "The file is in use by another user.";
		public const string PervasiveFileOpener_IN_USE_title = "File In Use";
		public const string PervasiveFileOpener_CORRUPT_DATA = "The file's data is corrupt.";
		public const string PervasiveFileOpener_CORRUPT_DATA_title = "Corrupt Data";
		public const string PervasiveFileOpener_INCOMPATIBLE_FILE = "The file is of another version.";
		public const string PervasiveFileOpener_INCOMPATIBLE_FILE_title = "Incompatible File";
		public const string PervasiveFileOpener_SECURITY_VIOLATION = "The password does not allow access to the file.";
		public const string PervasiveFileOpener_SECURITY_VIOLATION_title = "Security Violation";
		public const string PervasiveFileOpener_UNHANDLED_ERROR = "An unexpected error occurred.";
	}
}
