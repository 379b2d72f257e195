namespace CommunicationsClients
{
    internal class AppStrings
    {
        /// <summary>
        /// The registry key AutoUpdate keeps its settings under.
        /// </summary>
        internal const string AU_REG_PATH = "SOFTWARE\\Unify\\AutoUpdate";
    }
}
