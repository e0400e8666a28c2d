/*
 * Checks that the FileExists service of DataFolderConfigurationService and the FileExistsAgent
 * report which name and extension pairs exist. Each test first refills DataFolderFile with a
 * GL.DAT row and an AP.DAT row.
 */
using System.Collections;
using Sage.AOF;
using Sage.Business.AOF;
using Xunit;

namespace Sage.Business.CRE.Tests
{
	public class DataFolderTests
	{
		public DataFolderTests()
		{
			Db.Run("DELETE FROM DataFolderFile; INSERT INTO DataFolderFile VALUES ('GL', 'DAT', 0), ('AP', 'DAT', 1);");
			// The factory instance is discarded, so only its construction takes place before each
			// test calls the service.
			new DataFolderConfigurationAgentFactory();
		}

		/// <summary>
		/// Calls the service on a fresh default connection and returns its FileExists output as an
		/// object, so the tests compare it with a boxed bool.
		/// </summary>
		private static object FileExists(string name, string extension)
		{
			Hashtable inputs = new Hashtable();
			inputs["@filename"] = name;
			inputs["@extension"] = extension;
			EntityService service = new EntityService(EntityService.GetDefaultConnection(new WorkingSet()));
			return service.ExecuteAndReturn("DataFolderConfigurationService:FileExists", inputs, new[] { "FileExists" })["FileExists"];
		}

		[Fact]
		public void ServiceFindsASoundFile()
		{
			Assert.Equal(true, FileExists("GL", "DAT"));
		}

		[Fact]
		public void CorruptCopiesCountAndAbsentFilesDoNot()
		{
			// AP's row has 1 in its third column and still counts as existing. An unlisted name, a
			// wrong extension and an empty name all give false.
			Assert.Equal(true, FileExists("AP", "DAT"));
			Assert.Equal(false, FileExists("XX", "DAT"));
			Assert.Equal(false, FileExists("GL", "BAK"));
			Assert.Equal(false, FileExists("", "DAT"));

			// The agent gives the same answer by writing FileExists into the working set it is
			// activated with.
			FileExistsAgent agent = new FileExistsAgent();
			agent.FileName = "GL";
			agent.FileExtension = "DAT";
			WorkingSet workingSet = new WorkingSet();
			agent.Activate(workingSet);
			Assert.Equal(true, workingSet.GetValue("FileExists"));

		}
	}
}
