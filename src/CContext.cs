/*
 * The service's context: the data file (devices, dialing plans, contacts, media files, settings,
 * parameters and database records) loaded once, and the controllers that answer from it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using TWS_Logger;

namespace TWS_Context
{
    public static class CContext
    {
        #region Members

        public const string DataFileName = "MediaService.data.xml";

        private static readonly object _lock = new object();
        private static readonly CControllers _controllers = new CControllers();
        private static CContextData _data;

        #endregion

        #region Properties

        /// <summary>
        /// The loaded data file; the first use without a Load reads the file beside the executable.
        /// </summary>
        public static CContextData Data
        {
            get
            {
                lock (_lock)
                {
                    if (_data == null)
                    {
                        Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DataFileName));
                    }
                    return _data;
                }
            }
        }

        public static CControllers Controllers
        {
            get { return _controllers; }
        }

        public static CDatabase Database
        {
            get { return Data.Database; }
        }

        #endregion

        #region Methods

        public static void Load(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                _data = (CContextData)new XmlSerializer(typeof(CContextData)).Deserialize(stream);
            }
            // A relative data directory lies beside the data file.
            foreach (CSetting setting in _data.Settings.Where(s => s.Name == "TwsDataDirectory" && !Path.IsPathRooted(s.Value)))
            {
                setting.Value = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), setting.Value);
            }
            ClTrace.WriteLine("CContext.Load({0}): {1} devices, port {2}", path, _data.Devices.Count, _data.Port);
        }

        #endregion
    }
}
