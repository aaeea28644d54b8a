/*
 * The media files of the data file, by name.
 */
using System.IO;
using System.Linq;

namespace TWS_Context
{
    public class CMediaFilesController
    {
        #region Methods

        /// <summary>
        /// A relative path is placed under the TwsDataDirectory setting, e.g. "Media\Bip.wav" with
        /// TwsDataDirectory "TWS_Data" gives "TWS_Data\Media\Bip.wav".
        /// </summary>
        public CResult<CMediaFile> GetTelvirexMediaByName(string name)
        {
            CResult<CMediaFile> result = new CResult<CMediaFile>();
            CMediaFile media = CContext.Data.MediaFiles.FirstOrDefault(m => m.Name == name);
            if (media == null)
            {
                result.ErrorMessage = "media file " + name + " not found";
                return result;
            }
            string dataDirectory = CContext.Controllers.Parameters.GetSettingValue<string>("TWS_GLOBAL", "TwsDataDirectory", string.Empty);
            result.Result = new CMediaFile
            {
                Name = media.Name,
                Path = Path.IsPathRooted(media.Path) || dataDirectory == string.Empty ? media.Path : dataDirectory + @"\" + media.Path
            };
            return result;
        }

        #endregion
    }
}
