using System.Reflection;

namespace Sage.Business.CRE
{
	/// <summary>
    /// This factory class loads all of the available DataFolderConfiguration Agents
	/// </summary>
    public class DataFolderConfigurationAgentFactory : Sage.AOF.ResourceAgentFactory
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public DataFolderConfigurationAgentFactory() : base("Sage.Business.CRE.DataFolderConfigurationService", Assembly.GetExecutingAssembly())
        {
        }
	}
}
