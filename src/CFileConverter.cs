/*
 * Audio conversion (mp3/spx <-> wav) by ffmpeg; the formats follow the file extensions.
 */
using System;
using System.Diagnostics;
using System.IO;

using TWS_Logger;

namespace Telvirex.TWS.Tools
{
    public class CFileConverter
    {
        #region Methods

        /// <summary>
        /// Returns ffmpeg's exit code (0 when the target is written), -1 when ffmpeg cannot run.
        /// </summary>
        public int convertFile(string source, string target)
        {
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg",
                string.Format("-nostdin -loglevel error -y -i \"{0}\" \"{1}\"", ToLocalPath(source), ToLocalPath(target)))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            try
            {
                using (Process process = Process.Start(info))
                {
                    string errors = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        ClTrace.WriteLine("convertFile({0}, {1}) = {2}: {3}", source, target, process.ExitCode, errors);
                    }
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("convertFile({0}, {1}): {2}", source, target, ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// The service writes paths with backslashes; ffmpeg takes this system's separator.
        /// </summary>
        private static string ToLocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        #endregion
    }
}
