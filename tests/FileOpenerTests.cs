/*
 * Drives PervasiveFileOpener against a temporary folder holding four data files whose first lines
 * use the header read by FileOpenerUtility. GL.DAT is sound with file code 3, BAD.DAT has no
 * header, OLD.DAT has version 0 and PAY.DAT has a password. Each test checks the
 * PervasiveFileOpenerStatus results and the error text and title the opener keeps afterwards, then
 * releases what it opened. xUnit creates and disposes an instance per test, so each test gets its
 * own folder, which Dispose deletes.
 */
using System;
using System.IO;
using Sage.Business.CRE.Properties;
using Xunit;

namespace Sage.Business.CRE.Tests
{
	public class FileOpenerTests : IDisposable
	{
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "cre-files-" + Guid.NewGuid().ToString("N"));

		public FileOpenerTests()
		{
			Directory.CreateDirectory(_folder);
			Write("GL.DAT", "TSDF|1|3|");
			Write("BAD.DAT", "not a data file");
			Write("OLD.DAT", "TSDF|0|3|");
			Write("PAY.DAT", "TSDF|1|3|secret");
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private void Write(string name, string header)
		{
			// The header is followed by a newline and a second line, so the header ends where the
			// newline is.
			File.WriteAllText(Path.Combine(_folder, name), header + "\nrecords");
		}

		[Fact]
		public void OpensReservesAndReleasesFiles()
		{
			PervasiveFileOpener opener = new PervasiveFileOpener(_folder, true);
			Assert.Equal(PervasiveFileOpenerStatus.pvfoIO_VALID, opener.OpenDataFile("GL.DAT", false));
			Assert.NotEqual(0, opener.GetFileNumber);
			// IsFileOpen matches names regardless of case.
			Assert.True(opener.IsFileOpen("gl.dat"));
			// GetFullFileName is the folder joined with the name as it was given.
			Assert.Equal(Path.Combine(_folder, "GL.DAT"), opener.GetFullFileName);
			// Once ReleaseFiles closes the file, it no longer counts as open.
			opener.ReleaseFiles();
			Assert.False(opener.IsFileOpen("GL.DAT"));

			// On this opener, built with false, EnsureSingleFileAccessibility reports true for
			// GL.DAT and leaves GetFileNumber at 0.
			PervasiveFileOpener checker = new PervasiveFileOpener(_folder, false);
			Assert.True(checker.EnsureSingleFileAccessibility("GL.DAT"));
			Assert.Equal(0, checker.GetFileNumber);
		}

		[Fact]
		public void FailuresTellTheirStatusMessageAndTitle()
		{
			// The password 'other' does not match PAY.DAT's. The same opener is reused, so each
			// failure overwrites the status, error and title of the previous one.
			PervasiveFileOpener opener = new PervasiveFileOpener(_folder, "user", "other", true);
			Assert.Equal(PervasiveFileOpenerStatus.pvfoFILE_NOT_FOUND, opener.OpenDataFile("NONE.DAT", false));
			// The error text begins with the cannot-access message formatted with the full path.
			Assert.StartsWith(string.Format(Constants.PervasiveFileOpener_CANNOT_ACCESS_FILE, Path.Combine(_folder, "NONE.DAT")), opener.GetError);
			Assert.Equal(Constants.PervasiveFileOpener_FILE_NOT_FOUND_title, opener.GetErrorTitle);
			// Passing true as the second argument turns a missing file into the optional-file
			// status.
			Assert.Equal(PervasiveFileOpenerStatus.pvfoOPTIONAL_FILE_NOT_FOUND, opener.OpenDataFile("NONE.DAT", true));
			// An unparseable header, a version other than 1 and a wrong password give the corrupt,
			// incompatible and security statuses, in that order.
			Assert.Equal(PervasiveFileOpenerStatus.pvfoCORRUPT_DATA, opener.OpenDataFile("BAD.DAT", false));
			Assert.Equal(PervasiveFileOpenerStatus.pvfoINCOMPATIBLE_FILE, opener.OpenDataFile("OLD.DAT", false));
			Assert.Equal(PervasiveFileOpenerStatus.pvfoSECURITY_VIOLATION, opener.OpenDataFile("PAY.DAT", false));
			Assert.Equal(PervasiveFileOpenerStatus.pvfoIO_VALID, new PervasiveFileOpener(_folder, "user", "secret", false).OpenDataFile("PAY.DAT", false));

			PervasiveFileOpener holder = new PervasiveFileOpener(_folder, true);
			// The holder opens GL.DAT exclusively, so a second open through the other opener
			// reports the file as in use.
			holder.SetExclusiveSharedFileMode(true);
			holder.OpenDataFile("GL.DAT", false);
			Assert.Equal(PervasiveFileOpenerStatus.pvfoIN_USE, opener.OpenDataFile("GL.DAT", false));
			Assert.Equal(Constants.PervasiveFileOpener_IN_USE_title, opener.GetErrorTitle);
			holder.ReleaseFiles();

			// With one missing file in the list, EnsureFileListAccessibility fails and leaves
			// GL.DAT unopened. The optional variant tolerates the missing file and opens GL.DAT.
			opener.AddDataFileToFileList("NONE.DAT");
			opener.AddDataFileToFileList("GL.DAT");
			Assert.False(opener.EnsureFileListAccessibility());
			Assert.False(opener.IsFileOpen("GL.DAT"));
			Assert.True(opener.EnsureOptionalFileListAccessibility());
			Assert.True(opener.IsFileOpen("GL.DAT"));
			opener.ReleaseFiles();
		}

		[Fact]
		public void CreatesAFileAndValidatesItsType()
		{
			PervasiveFileOpener opener = new PervasiveFileOpener(_folder, true);
			// NEW.DAT does not exist yet, so it is created with file code 7 and GetFileCreated is
			// true.
			Assert.Equal(PervasiveFileOpenerStatus.pvfoIO_VALID, opener.OpenOrCreateDataFile("NEW.DAT", false, 7));
			Assert.True(opener.GetFileCreated);
			Assert.True(opener.IsNamedDataFile("DAT"));
			Assert.Equal(PervasiveFileOpenerStatus.pvfoIO_VALID, opener.ValidateFileType("NEW.DAT", 7));
			// Code 8 mismatches and sets an error. ValidateFileTypes accepts the file when either
			// of its two codes matches.
			Assert.Equal(PervasiveFileOpenerStatus.pvfoMISMATCHED_FILE_CODES, opener.ValidateFileType("NEW.DAT", 8));
			Assert.NotEqual("", opener.GetError);
			Assert.Equal(PervasiveFileOpenerStatus.pvfoIO_VALID, opener.ValidateFileTypes("NEW.DAT", 8, 7));
			// The second call finds the file already there and reports that it was not created.
			Assert.Equal(PervasiveFileOpenerStatus.pvfoIO_VALID, opener.OpenOrCreateDataFile("NEW.DAT", false, 7));
			Assert.False(opener.GetFileCreated);
			// GL.DAT is not open on this opener, and validating it throws rather than returning a
			// status.
			Assert.Throws<ArgumentOutOfRangeException>(() => opener.ValidateFileType("GL.DAT", 3));
			opener.ReleaseFiles();
			// Opening it twice left no handle behind
			File.Open(Path.Combine(_folder, "NEW.DAT"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
		}
	}
}
