// Stand-in for the system requirements module that a repository serves as
// /modules/system.requirements. It checks one real requirement of this machine.
using System;
using System.Collections.Generic;

namespace SystemRequirements
{
    public static class Module
    {
        /// <summary>
        /// True when the operating system is 64-bit.
        /// </summary>
        public static bool Install(Dictionary<string, object> args)
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
