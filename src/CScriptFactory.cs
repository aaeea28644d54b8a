/*
 * Loads a script assembly from the script directory and creates its entry class as an ICScript.
 */
using System;
using System.IO;
using System.Reflection;

using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.Script
{
    public class CScriptFactory
    {
        #region Members
        private string _scriptDirectory;
        #endregion

        public CScriptFactory(string scriptDirectory)
        {
            _scriptDirectory = scriptDirectory;
        }

        #region Methods
        /// <summary>
        /// The entry class name is the full type name; a missing type or one that is not an
        /// ICScript throws.
        /// </summary>
        public ICScript Create(string dllPath, string entryClassName)
        {
            string path = Path.Combine(_scriptDirectory, Path.GetFileName(dllPath));
            ClTrace.WriteLine("({0}, {1})", path, entryClassName);
            Assembly assembly = Assembly.LoadFrom(path);
            return (ICScript)Activator.CreateInstance(assembly.GetType(entryClassName, true));
        }
        #endregion
    }
}
