/*
 * Small tools: deep copy of a [Serializable] object, file extension test.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace TWS_Constants
{
    public static class CTools
    {
        #region Methods

        /// <summary>
        /// A deep copy through binary serialization: every class of the graph is [Serializable].
        /// </summary>
        public static TOut CopyObject<TIn, TOut>(TIn source)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (TOut)formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// True when the file name ends with the extension, as written (".mp3" is not ".MP3"), so
        /// that replacing the extension in the name works.
        /// </summary>
        public static bool IsExtInFileName(string fileName, string ext)
        {
            return fileName.EndsWith(ext, StringComparison.Ordinal);
        }

        #endregion
    }
}
