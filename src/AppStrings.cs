namespace CommunicationsClients
{
    internal class AppStrings
    {
        /// <summary>
        /// The registry key AutoUpdate keeps its settings under. Context and Installer use the same
        /// path as a literal.
        /// </summary>
        internal const string AU_REG_PATH = "SOFTWARE\\Unify\\AutoUpdate";
    }
}
