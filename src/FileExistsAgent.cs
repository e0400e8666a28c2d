using System;
using System.Collections;
using Sage.AOF;
using Sage.Business.AOF;
using Sage.Diagnostics;
using Sage.Messaging;

namespace Sage.Business.CRE
{
	/// <summary>
	/// Summary description for FileExistsAgent.
	/// </summary>
	public class FileExistsAgent : Sage.AOF.Agent
	{
		#region private fields
		private string strFileName = "";
		private string strFileExtension = "";

		#endregion

		#region public properties
		public string FileName
		{
			get{return strFileName;}
			set{strFileName = value;}
		}
		public string FileExtension
		{
			get{return strFileExtension;}
			set{strFileExtension = value;}
		}
		#endregion
		#region constructors
		public FileExistsAgent()
		{
		}
		#endregion

		#region protected methods
		protected override void OnActivate()
		{
			// Any result other than zero from either query counts as the file existing.
			bool blFileExists = false;
			bool blFileExistsAndIsCorrupted = false;

			// Without "@filename" in the working set, the FileName property value is sent to the
			// query, which starts empty.
			if(workingSet.Contains("@filename"))
			{
				//
				// We've been passed the name of an open file. We'll need to query the database to
				// determine whether the file exists. If it does exist, we're trying to do a "Save As"
				// (i.e.: this server request can come from any command handler in any open workspace)
				//
				FileName = (string) workingSet.GetValue("@filename");
				if(workingSet.Contains("@extension"))
				{
					FileExtension = (string) workingSet.GetValue("@extension");
				}
			}

			EntityService es = new EntityService(EntityService.GetDefaultConnection(workingSet));
			Hashtable inputParams = new Hashtable();
			//
			// Initialize our input parameters from our properties
			//
			inputParams.Add("@filename",FileName);
			inputParams.Add("@extension",FileExtension);
            Hashtable returnValues = es.ExecuteAndReturn("DataFolderConfigurationService:FileExistsNonCorruptOnly", inputParams, new string[]{"FileExists"});
            // The service reports a count, and only a value equal to boxed 0 means absent, so a
            // null result throws here.
            blFileExists = !(returnValues["FileExists"].Equals(0));

			// The corrupt-file query runs only when no sound copy was found, and a corrupt copy
			// still makes FileExists true.
			if(!blFileExists)
			{
				returnValues.Clear();
                returnValues = es.ExecuteAndReturn("DataFolderConfigurationService:FileExistsCorruptOnly", inputParams, new string[] { "FileExists" });
                blFileExistsAndIsCorrupted = !(returnValues["FileExists"].Equals(0));
			}

			//
			// Notify the caller whether the file exists
			//
			this.workingSet.SetValue("FileExists",blFileExists || blFileExistsAndIsCorrupted);
		}
		#endregion
	}
}
