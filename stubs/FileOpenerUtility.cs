// Stand-in for the outside data-file library (Sage.Data.CRE.FileOpenerUtility). A data file is
// folder/name.abbr whose first line is this stand-in's own header: "TSDF|version|file code|password".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Sage.Data.CRE
{
	public enum tsErrorCodes : short
	{
		tse_NoErrors = 0,
		tse_FileNotFound = 1,
		tse_CantReadFile = 2,
		tse_DataCorrupted = 3,
		tse_InvalidDataVersion = 4,
		tse_DataFileIsProtected = 5
	}

	public class FileOpenerUtility
	{
		private const string Mark = "TSDF";
		private const short Version = 1;

		private class OpenFile
		{
			public FileStream Stream;
			public short FileCode;
		}

		private readonly string _folder;
		private readonly string _password;
		private readonly Dictionary<short, OpenFile> _openFiles = new Dictionary<short, OpenFile>();
		private short _nextFileNumber = 1;
		private short _status;
		private string _lastPath = "";
		private bool _created;
		private bool _denyAccess;

		public FileOpenerUtility() : this(Directory.GetCurrentDirectory())
		{
		}

		public FileOpenerUtility(string folder) : this(folder, "", "")
		{
		}

		public FileOpenerUtility(string folder, string user, string password)
		{
			_folder = folder;
			_password = password;
		}

		public short XioStatus() { return _status; }
		public string DataFileNameAndPath() { return _lastPath; }
		public bool FileCreated() { return _created; }

		public void SetShareMode(bool denyAccess)
		{
			_denyAccess = denyAccess;
		}

		public bool IsNamedDataFile(string abbr)
		{
			return Directory.Exists(_folder) && Directory.GetFiles(_folder, "*." + abbr).Length > 0;
		}

		/// <summary>
		/// Returns the new file's number, or 0 with XioStatus telling why it failed.
		/// </summary>
		public short OpenDataFile(string name, string abbr)
		{
			_created = false;
			_lastPath = Path.GetFullPath(Path.Combine(_folder, name + "." + abbr));
			if (!File.Exists(_lastPath))
				return Fail(tsErrorCodes.tse_FileNotFound);
			FileStream stream;
			try
			{
				stream = new FileStream(_lastPath, FileMode.Open, FileAccess.ReadWrite, _denyAccess ? FileShare.None : FileShare.ReadWrite);
			}
			catch (IOException)
			{
				return Fail(tsErrorCodes.tse_CantReadFile);
			}
			string[] header = ReadHeader(stream).Split('|');
			short version, fileCode;
			tsErrorCodes error = tsErrorCodes.tse_NoErrors;
			if (header.Length != 4 || header[0] != Mark || !short.TryParse(header[1], out version) || !short.TryParse(header[2], out fileCode))
				error = tsErrorCodes.tse_DataCorrupted;
			else if (version != Version)
				error = tsErrorCodes.tse_InvalidDataVersion;
			else if (header[3].Length > 0 && header[3] != _password)
				error = tsErrorCodes.tse_DataFileIsProtected;
			else
			{
				_openFiles[_nextFileNumber] = new OpenFile { Stream = stream, FileCode = fileCode };
				_status = (short)tsErrorCodes.tse_NoErrors;
				return _nextFileNumber++;
			}
			stream.Dispose();
			return Fail(error);
		}

		/// <summary>
		/// Creates a missing file with that file code first, then opens it.
		/// </summary>
		public short OpenOrCreateDataFile(string name, string abbr, short fileCode)
		{
			string path = Path.Combine(_folder, name + "." + abbr);
			bool create = !File.Exists(path);
			if (create)
				File.WriteAllText(path, string.Join("|", Mark, Version, fileCode, "") + "\n");
			short fileNumber = OpenDataFile(name, abbr);
			_created = create;
			return fileNumber;
		}

		public void CloseDataFile(short fileNumber)
		{
			OpenFile file;
			if (_openFiles.TryGetValue(fileNumber, out file))
			{
				file.Stream.Dispose();
				_openFiles.Remove(fileNumber);
			}
		}

		/// <summary>
		/// "" when the open file's code matches, else a message.
		/// </summary>
		public string ValidateFileType(short fileNumber, short fileCode)
		{
			return ValidateFileTypes(fileNumber, fileCode, fileCode);
		}

		public string ValidateFileTypes(short fileNumber, short fileCode1, short fileCode2)
		{
			OpenFile file;
			if (!_openFiles.TryGetValue(fileNumber, out file))
				return string.Format("File number {0} is not open.", fileNumber);
			if (file.FileCode == fileCode1 || file.FileCode == fileCode2)
				return "";
			return string.Format("The file {0} has file code {1}, not the expected file code.", file.Stream.Name, file.FileCode);
		}

		private short Fail(tsErrorCodes error)
		{
			_status = (short)error;
			return 0;
		}

		private static string ReadHeader(FileStream stream)
		{
			byte[] buffer = new byte[256];
			int length = stream.Read(buffer, 0, buffer.Length);
			string text = Encoding.UTF8.GetString(buffer, 0, length);
			int end = text.IndexOf('\n');
			return end < 0 ? text : text.Substring(0, end);
		}
	}
}
