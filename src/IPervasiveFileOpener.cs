/*
 * Declares the statuses of a file opener and the members it must offer. Its methods keep a list of
 * data file names and make that list, or a single file, accessible, answering with a bool. Next to
 * them, the open, create and file-type checks answer with a status. Read-only properties give the
 * last error text, title and status, plus the current file's name, number and modes.
 */
namespace Sage.Business.CRE
{
	/// <summary>
	/// The outcome of a PervasiveFileOpener call.
	/// </summary>
	public enum PervasiveFileOpenerStatus
	{
		/// <summary>
		/// No values are set, so members number from 0 in this order; inserting or reordering one
		/// changes the number of each member after it.
		/// </summary>
		pvfoIO_VALID,
		pvfoFILE_NOT_FOUND,
		pvfoOPTIONAL_FILE_NOT_FOUND,
		pvfoIN_USE,
		pvfoCORRUPT_DATA,
		pvfoINCOMPATIBLE_FILE,
		pvfoSECURITY_VIOLATION,
		pvfoERROR_NOT_HANDLED,
		pvfoMISMATCHED_FILE_CODES
	}

	/// <summary>
	/// Ensures access to data files, reporting each call through its status, message and title.
	/// </summary>
	public interface IPervasiveFileOpener
	{
		string GetError { get; }
		string GetErrorTitle { get; }
		PervasiveFileOpenerStatus GetStatus { get; }
		string GetFullFileName { get; }
		short GetFileNumber { get; }
		bool GetSharedFileMode { get; }
		bool GetFileCreated { get; }
		bool IsNamedDataFile(string strFileAbbr);
		void AddDataFileToFileList(string strFileName);
		void RemoveDataFileFromFileList(string strFileName);
		bool EnsureFileListAccessibility();
		bool EnsureOptionalFileListAccessibility();
		bool EnsureSingleFileAccessibility(string strFileName);
		bool EnsureSingleFileAccessibility(string strFileName, bool bOptional);
		void ReleaseFiles();
		bool IsFileOpen(string strFileName);
		int GetFileNumberForFileName(string strFileName);
		PervasiveFileOpenerStatus OpenDataFile(string strFileName, bool bOptional);
		PervasiveFileOpenerStatus OpenOrCreateDataFile(string strFileName, bool bOptional, short fileCode);
		PervasiveFileOpenerStatus ValidateFileType(string strFileName, short fileCode);
		PervasiveFileOpenerStatus ValidateFileTypes(string strFileName, short fileCode1, short fileCode2);
		void SetExclusiveSharedFileMode(bool bDenyAccess);
	}
}
