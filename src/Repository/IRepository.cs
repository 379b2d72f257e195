/*
 * Contract for a package source that reports whether it is online and installs modules or
 * applications by name, each returning a success flag.
 */
using System.Collections.Generic;

namespace CommunicationsClients.Repository
{
    internal interface IRepository
    {
        bool IsOnline { get; }

        bool InstallModule(string moduleName);

        bool InstallApplication(string applicationName, Dictionary<string, object> args);
    }
}
