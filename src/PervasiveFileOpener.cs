/*
 * Checks data files through a FileOpenerUtility and can keep them open, turning the utility's
 * numeric I/O status into a status value plus a message and a title. Callers either queue names
 * with AddDataFileToFileList and then run an Ensure method, or open single files directly. Every
 * open goes through OpenDataFile or OpenOrCreateDataFile, which reset and then fill the
 * last-result fields read by the Get properties. When reservation is on, each successful open
 * keeps its file number in a name-to-number table for IsFileOpen, the ValidateFileType methods and
 * ReleaseFiles; otherwise each file is closed right after the check. Results describe only the
 * most recent call, so read the properties before making another call.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;

using Sage.Diagnostics;
using Sage.Business.CRE.Properties;
using Sage.Data.CRE;

namespace Sage.Business.CRE
{
	[CLSCompliant(false)]
    [Description("This component ensures access to TS data files.")]
	public class PervasiveFileOpener : IPervasiveFileOpener
	{
		#region Private Fields
		/// <summary>
		/// Fixed at construction: true keeps each successfully opened file open and records its
		/// number, while false closes it right after the check and reports file number 0.
		/// </summary>
		private bool _bReserveFiles;
		/// <summary>
		/// Every open, close, share-mode and file-type call is delegated to this utility, and the
		/// constructor used decides which folder and credentials it is built with.
		/// </summary>
		private Sage.Data.CRE.FileOpenerUtility _fileOpener;
		/// <summary>
		/// Names queued for the Ensure methods; duplicates are kept, and the list is independent of
		/// which files are actually open.
		/// </summary>
		private StringCollection _fileNameCollection;
		/// <summary>
		/// Maps each file name, exactly as it was passed to an open call, to its boxed short file
		/// number; it is filled only when reservation is on and is emptied by ReleaseFiles.
		/// </summary>
		private Hashtable _fileInformation;

		/// <summary>
		/// Last-result fields: each open call resets them at its start, so they describe only the
		/// latest open or validation.
		/// </summary>
		private string  _pvFullFileNameAndPath = string.Empty ;
		private string  _pvFileOpenerErrorMsg  = string.Empty ;
		private string  _pvFileOpenerErrorTitle = string.Empty ;

		PervasiveFileOpenerStatus _pvFileOpenerStatus;

		/// <summary>
		/// Holds the number from the last open: the new or previously reserved number on success
		/// with reservation, 0 with reservation off, and whatever the utility returned when the
		/// open failed.
		/// </summary>
		private short _lastFileNum   = 0;

		/// <summary>
		/// Mirrors the last SetExclusiveSharedFileMode call and starts as shared.
		/// </summary>
		private bool  _pvSharedFileMode = true ;
		/// <summary>
		/// Only OpenOrCreateDataFile sets this, and OpenDataFile does not clear it, so it reports
		/// the last create-capable open.
		/// </summary>
		private bool _pvFileCreated   = false;
		#endregion

		#region Constructors
		/// <summary>
		/// Builds the utility with its parameterless constructor, so no folder is validated here.
		/// </summary>
		public PervasiveFileOpener( bool bReserveFilesToEnsureLaterAccess)
		{
			_bReserveFiles = bReserveFilesToEnsureLaterAccess;
			_fileOpener = new FileOpenerUtility();
			_fileNameCollection = new StringCollection();
			_fileInformation = new Hashtable();
		}

		/// <summary>
		/// The folder must be non-empty, while the user ID and password only need to be non-null,
		/// so empty credentials are accepted.
		/// </summary>
		public PervasiveFileOpener(string strDataFolderPath, string strUserID, string strPassword, bool bReserveFilesToEnsureLaterAccess)
		{
			// validate required parameters
			ArgumentValidator.ValidateNonEmptyString(strDataFolderPath, "strDataFolderPath", "PervasiveFileOpener.PervasiveFileOpener");
			ArgumentValidator.ValidateNonNullReference(strUserID, "strUserID", "PervasiveFileOpener.PervasiveFileOpener");
			ArgumentValidator.ValidateNonNullReference(strPassword, "strPassword", "PervasiveFileOpener.PervasiveFileOpener");

			_bReserveFiles = bReserveFilesToEnsureLaterAccess;
			_fileOpener = new FileOpenerUtility(strDataFolderPath, strUserID, strPassword);
			_fileNameCollection = new StringCollection();
			_fileInformation = new Hashtable();
		}

		public PervasiveFileOpener(string strDataFolderPath, bool bReserveFilesToEnsureLaterAccess)
		{
			// validate required parameters
			ArgumentValidator.ValidateNonEmptyString(strDataFolderPath, "strDataFolderPath", "PervasiveFileOpener.PervasiveFileOpener");

			_bReserveFiles = bReserveFilesToEnsureLaterAccess;
			_fileOpener = new FileOpenerUtility(strDataFolderPath);
			_fileNameCollection = new StringCollection();
			_fileInformation = new Hashtable();
		}
		#endregion Constructors

		#region Public Properties
		public string GetError { get {return _pvFileOpenerErrorMsg;}}
		public string GetErrorTitle { get {return _pvFileOpenerErrorTitle;}}
		public PervasiveFileOpenerStatus GetStatus { get {return _pvFileOpenerStatus;}}

		public string GetFullFileName { get {return _pvFullFileNameAndPath;}}
		public  short GetFileNumber   { get { return _lastFileNum; } }
		public  bool  GetSharedFileMode { get { return _pvSharedFileMode ; } }

		public bool GetFileCreated { get { return _pvFileCreated; } }

		#endregion Public Properties

		#region Public Methods

		/// <summary>
		/// Passes the call straight to the utility and neither reads nor changes any state here.
		/// </summary>
		public bool IsNamedDataFile(string strFileAbbr)
		{
			return _fileOpener.IsNamedDataFile(strFileAbbr);
		}

		/// <summary>
		/// Only queues the name; nothing is opened until an Ensure method runs, and a name added
		/// twice is checked twice.
		/// </summary>
		public void AddDataFileToFileList(string strFileName)
		{
			// Validate required parameters
			ArgumentValidator.ValidateNonEmptyString(strFileName, "strFileName", "PervasiveFileOpener.AddDataFileToFileList");

			_fileNameCollection.Add(strFileName);
		}

		/// <summary>
		/// The match is case-sensitive and removes one occurrence, so a name that was added twice
		/// stays listed once.
		/// </summary>
		public void RemoveDataFileFromFileList(string strFileName)
		{
			// Validate required parameters
			ArgumentValidator.ValidateNonEmptyString(strFileName, "strFileName", "PervasiveFileOpener.RemoveDataFileFromFileList");

			// Do this only if the file is already in the list - protects against erroring out when this
			// function is passed a filename that is not in the list.
			if (_fileNameCollection.Contains(strFileName))
			{
				_fileNameCollection.Remove(strFileName);
			}

		}

		/// <summary>
		/// Opens each queued name as required and stops at the first status that is not valid,
		/// leaving the status and error properties describing that file. Files checked before it
		/// stay reserved when reservation is on. An empty list returns true.
		/// </summary>
		public bool EnsureFileListAccessibility()
		{
			foreach (string strFileName in _fileNameCollection)
			{
				if (OpenDataFile(strFileName, false /* bOptional */) != PervasiveFileOpenerStatus.pvfoIO_VALID)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Walks the list like the method above but opens each name as optional, so a missing file
		/// counts as success while any other error stops the loop with false.
		/// </summary>
		public bool EnsureOptionalFileListAccessibility()
		{
			foreach (string strFileName in _fileNameCollection)
			{
				PervasiveFileOpenerStatus pvFileOpenerStatus = OpenDataFile(strFileName, true /* bOptional */);

				if (pvFileOpenerStatus != PervasiveFileOpenerStatus.pvfoIO_VALID && 
					pvFileOpenerStatus != PervasiveFileOpenerStatus.pvfoOPTIONAL_FILE_NOT_FOUND)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Treats the file as required, the same as the overload below with bOptional false.
		/// </summary>
		public bool EnsureSingleFileAccessibility(string strFileName)
		{
			if (OpenDataFile(strFileName, false /* bOptional */) != PervasiveFileOpenerStatus.pvfoIO_VALID)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Even with bOptional true a missing file returns false here, because only pvfoIO_VALID
		/// counts; the flag changes only the status and message left for the caller.
		/// </summary>
		public bool EnsureSingleFileAccessibility(string strFileName, bool bOptional)
		{
			if (OpenDataFile(strFileName, bOptional) != PervasiveFileOpenerStatus.pvfoIO_VALID)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Closes every recorded number other than 0 and empties the table; the queued name list
		/// stays intact, so the Ensure methods can be run again.
		/// </summary>
		public void ReleaseFiles()
		{
			IDictionaryEnumerator enumerator = _fileInformation.GetEnumerator();
			while (enumerator.MoveNext())
			{
				short nFileNum = (short) enumerator.Value;
				if (nFileNum != 0)
				{
					_fileOpener.CloseDataFile(nFileNum);
				}
			}

			_fileInformation.Clear();
		}

		/// <summary>
		/// A file counts as open only when a nonzero number is recorded under its name, so with
		/// reservation off this is always false.
		/// </summary>
		public bool IsFileOpen(string strFileName)
		{
			return GetFileNumberForFileName(strFileName) != 0;
		}

		/// <summary>
		/// Scans the table comparing names without regard to case, while the table itself keys
		/// names exactly. For example, after opening "Cust.dat", a lookup of "CUST.DAT" finds it,
		/// but opening "CUST.DAT" adds a second entry. Returns 0 when no name matches.
		/// </summary>
		public int GetFileNumberForFileName(string strFileName)
		{
			IDictionaryEnumerator enumerator = _fileInformation.GetEnumerator();
			while (enumerator.MoveNext())
			{
				string strKeyName = (string)enumerator.Key;
				if (string.Equals(strKeyName, strFileName, StringComparison.OrdinalIgnoreCase))
				{
					return Convert.ToInt32(enumerator.Value);
				}
			}

			return 0;
		}

		/// <summary>
		/// Resets the last-result fields and asks the utility to open the file. On success it
		/// records or closes the handle; on failure it maps the utility's status into the status
		/// and message fields. The returned value equals GetStatus.
		/// </summary>
		public PervasiveFileOpenerStatus OpenDataFile(string strFileName, bool bOptional)
		{
			ArgumentValidator.ValidateNonEmptyString(strFileName, "strFileName", "PervasiveFileOpener.OpenDataFile");

			// Do the common init
			_pvFileOpenerStatus     = PervasiveFileOpenerStatus.pvfoIO_VALID ;
			_pvFileOpenerErrorMsg  = string.Empty ;
			_pvFileOpenerErrorTitle = string.Empty;
			_pvFullFileNameAndPath = string.Empty;
			_lastFileNum   = 0;
			
			// Splits the name at its last dot: "LEDGER.DAT" gives abbreviation "DAT" and name
			// "LEDGER", "a.b.c" gives "c" and "a.b", and a name without a dot gives an empty
			// abbreviation.
			string abbr = Path.GetExtension(strFileName).TrimStart('.');
			string name = Path.GetFileNameWithoutExtension(strFileName);
			
			_lastFileNum = _fileOpener.OpenDataFile(name, abbr);
			
			// Read before the status check so that InterpretError can put the full path into its
			// message.
			_pvFullFileNameAndPath = _fileOpener.DataFileNameAndPath();
			
			if (_fileOpener.XioStatus() == (short)tsErrorCodes.tse_NoErrors)
			{
				if (_bReserveFiles)
				{
					// Add the filename-filenum pair to the Hashtable unless it is already there;
					// then this open is closed and the reserved file number reported
					if (!_fileInformation.ContainsKey(strFileName))
					{
						_fileInformation.Add(strFileName, _lastFileNum);
					}
					else
					{
						// Closing the extra handle keeps one open handle per name, so ReleaseFiles
						// closes each reserved file exactly once.
						_fileOpener.CloseDataFile(_lastFileNum);
						_lastFileNum = (short)_fileInformation[strFileName];
					}
				}
				else
				{
					// Without reservation the open only proves that the file is accessible at this
					// moment; the number is dropped so callers are never handed a closed handle.
					_fileOpener.CloseDataFile(_lastFileNum);
					_lastFileNum = 0;
				}
			}
			else
			{
				// The status is read from the utility again rather than cached; the optional flag
				// matters only for a not-found result.
				InterpretError(strFileName, 
					_fileOpener.XioStatus(), 
					bOptional);
			}

			return _pvFileOpenerStatus;
		}

		/// <summary>
		/// Follows the same flow as OpenDataFile, except that the utility may create the file using
		/// fileCode, and whether it did is captured before the status check.
		/// </summary>
		public PervasiveFileOpenerStatus OpenOrCreateDataFile(string strFileName, bool bOptional, short fileCode)
		{
			ArgumentValidator.ValidateNonEmptyString(strFileName, "strFileName", "PervasiveFileOpener.OpenOrCreateDataFile");

			// Do the common init
			_pvFileOpenerStatus     = PervasiveFileOpenerStatus.pvfoIO_VALID ;
			_pvFileOpenerErrorMsg  = string.Empty ;
			_pvFileOpenerErrorTitle = string.Empty ;
			_pvFullFileNameAndPath = string.Empty ;
			_lastFileNum   = 0;
			
			string abbr = Path.GetExtension(strFileName).TrimStart('.');
			string name = Path.GetFileNameWithoutExtension(strFileName);
			
			_lastFileNum = _fileOpener.OpenOrCreateDataFile(name, abbr, fileCode);

			// Set whether or not the call succeeds, so the flag always reflects this latest call.
			_pvFileCreated = _fileOpener.FileCreated();
			
			_pvFullFileNameAndPath = _fileOpener.DataFileNameAndPath();
			
			if (_fileOpener.XioStatus() == (short)tsErrorCodes.tse_NoErrors)
			{ 
				if (_bReserveFiles)
				{
					// Add the filename-filenum pair to the Hashtable unless it is already there;
					// then this open is closed and the reserved file number reported
					if (!_fileInformation.ContainsKey(strFileName))
					{
						_fileInformation.Add(strFileName, _lastFileNum);
					}
					else
					{
						_fileOpener.CloseDataFile(_lastFileNum);
						_lastFileNum = (short)_fileInformation[strFileName];
					}
				}
				else 
				{
					_fileOpener.CloseDataFile(_lastFileNum);
					_lastFileNum = 0;
				}
			}
            else
            {
                InterpretError(strFileName, 
								_fileOpener.XioStatus(), 
								bOptional);
            }

            return _pvFileOpenerStatus;
        }

		/// <summary>
		/// The file must already be recorded under this name: a missing entry gives 0, which the
		/// minimum-of-1 check rejects, and a fileCode below 1 is rejected too. The utility's
		/// returned text becomes the error message, and any non-empty text marks the codes as
		/// mismatched. The path and file number fields keep their values from the last open.
		/// </summary>
		public PervasiveFileOpenerStatus ValidateFileType(string strFileName, short fileCode)
		{
			int fileNum = GetFileNumberForFileName(strFileName);

			// validate required parameters
			ArgumentValidator.ValidateMinIntegerValue(fileNum, "fileNum", "PervasiveFileOpener.ValidateFileCode", 1);

			// validate required parameters
			ArgumentValidator.ValidateMinIntegerValue(fileCode, "fileCode", "PervasiveFileOpener.ValidateFileCode", 1);

			// Do the common init
			_pvFileOpenerStatus     = PervasiveFileOpenerStatus.pvfoIO_VALID ;
			_pvFileOpenerErrorMsg  = string.Empty ;
			_pvFileOpenerErrorTitle = string.Empty ;

			_pvFileOpenerErrorMsg = _fileOpener.ValidateFileType((short) fileNum, fileCode);
			if (_pvFileOpenerErrorMsg != string.Empty) 
				_pvFileOpenerStatus = PervasiveFileOpenerStatus.pvfoMISMATCHED_FILE_CODES;

			return _pvFileOpenerStatus;
		}

		/// <summary>
		/// Two-code form of ValidateFileType; the same rules apply, namely a recorded file and a
		/// minimum value of 1 for each code.
		/// </summary>
		public PervasiveFileOpenerStatus ValidateFileTypes(string strFileName, short fileCode1, short fileCode2)
		{
			int fileNum = GetFileNumberForFileName(strFileName);

			// validate required parameters
			ArgumentValidator.ValidateMinIntegerValue(fileNum, "fileNum", "PervasiveFileOpener.ValidateFileTypes", 1);

			// validate required parameters
			ArgumentValidator.ValidateMinIntegerValue(fileCode1, "fileCode1", "PervasiveFileOpener.ValidateFileTypes", 1);

			// validate required parameters
			ArgumentValidator.ValidateMinIntegerValue(fileCode2, "fileCode2", "PervasiveFileOpener.ValidateFileTypes", 1);

			// Do the common init
			_pvFileOpenerStatus     = PervasiveFileOpenerStatus.pvfoIO_VALID ;
			_pvFileOpenerErrorMsg  = string.Empty ;
			_pvFileOpenerErrorTitle = string.Empty ;

			_pvFileOpenerErrorMsg = _fileOpener.ValidateFileTypes((short) fileNum, fileCode1, fileCode2);
			if (_pvFileOpenerErrorMsg != string.Empty) 
				_pvFileOpenerStatus = PervasiveFileOpenerStatus.pvfoMISMATCHED_FILE_CODES;

			return _pvFileOpenerStatus;
		}


		/// <summary>
		/// True asks the utility for exclusive access and records the mode as not shared, and false
		/// returns to shared mode.
		/// </summary>
		public  void  SetExclusiveSharedFileMode(bool bDenyAccess) 
		{
			_fileOpener.SetShareMode(bDenyAccess) ;
			_pvSharedFileMode = !bDenyAccess;
		}
		#endregion Public Methods

		#region Private Methods
		/// <summary>
		/// Starts from a valid, empty result. For any nonzero status it then sets a cannot-access
		/// message built from the full path and appends the text for the specific case. For
		/// example, tse_FileNotFound with bOptional true appends both not-found texts and ends as
		/// pvfoOPTIONAL_FILE_NOT_FOUND. Unknown codes append the unhandled text, keep the generic
		/// title and give pvfoERROR_NOT_HANDLED.
		/// </summary>
		private void InterpretError(string strFileName, short ioStatus, bool bOptional)
		{
			_pvFileOpenerStatus = PervasiveFileOpenerStatus.pvfoIO_VALID;
			_pvFileOpenerErrorMsg = string.Empty;
			_pvFileOpenerErrorTitle = string.Empty;

			// Do the common part for all errors encountered:
			if (ioStatus != (short)tsErrorCodes.tse_NoErrors)
			{
				_pvFileOpenerErrorMsg	= string.Format(Constants.PervasiveFileOpener_CANNOT_ACCESS_FILE, _pvFullFileNameAndPath);
				_pvFileOpenerErrorTitle = Constants.PervasiveFileOpener_CANNOT_ACCESS_FILE_title;
			}
			switch ((tsErrorCodes)ioStatus)
			{
				case tsErrorCodes.tse_FileNotFound :
					_pvFileOpenerErrorMsg	+= Constants.PervasiveFileOpener_FILE_NOT_FOUND;
					_pvFileOpenerErrorTitle = Constants.PervasiveFileOpener_FILE_NOT_FOUND_title;
					_pvFileOpenerStatus     = PervasiveFileOpenerStatus.pvfoFILE_NOT_FOUND;
					if (bOptional)
					{
						_pvFileOpenerErrorMsg	+= Constants.PervasiveFileOpener_OPTIONAL_FILE_NOT_FOUND;
						_pvFileOpenerErrorTitle	= Constants.PervasiveFileOpener_FILE_NOT_FOUND_title;
						_pvFileOpenerStatus		= PervasiveFileOpenerStatus.pvfoOPTIONAL_FILE_NOT_FOUND;
					}
					break;

				case tsErrorCodes.tse_CantReadFile :
					_pvFileOpenerErrorMsg	+= Constants.PervasiveFileOpener_IN_USE;
					_pvFileOpenerErrorTitle = Constants.PervasiveFileOpener_IN_USE_title;
					_pvFileOpenerStatus     = PervasiveFileOpenerStatus.pvfoIN_USE;
					break;

				case tsErrorCodes.tse_DataCorrupted :
					_pvFileOpenerErrorMsg	+= Constants.PervasiveFileOpener_CORRUPT_DATA;
					_pvFileOpenerErrorTitle = Constants.PervasiveFileOpener_CORRUPT_DATA_title;
					_pvFileOpenerStatus     = PervasiveFileOpenerStatus.pvfoCORRUPT_DATA;
					break;

				case tsErrorCodes.tse_InvalidDataVersion :
					_pvFileOpenerErrorMsg	+= Constants.PervasiveFileOpener_INCOMPATIBLE_FILE;
					_pvFileOpenerErrorTitle = Constants.PervasiveFileOpener_INCOMPATIBLE_FILE_title;
					_pvFileOpenerStatus     = PervasiveFileOpenerStatus.pvfoINCOMPATIBLE_FILE;
					break;

				case tsErrorCodes.tse_DataFileIsProtected :
					_pvFileOpenerErrorMsg	+= Constants.PervasiveFileOpener_SECURITY_VIOLATION;
					_pvFileOpenerErrorTitle = Constants.PervasiveFileOpener_SECURITY_VIOLATION_title;
					_pvFileOpenerStatus     = PervasiveFileOpenerStatus.pvfoSECURITY_VIOLATION;
					break;

				default : 
					if (ioStatus != (short)tsErrorCodes.tse_NoErrors)
					{
						_pvFileOpenerErrorMsg	+= Constants.PervasiveFileOpener_UNHANDLED_ERROR;
						_pvFileOpenerStatus     = PervasiveFileOpenerStatus.pvfoERROR_NOT_HANDLED;
					}
					break;
			}
		}
		#endregion
	}
}
