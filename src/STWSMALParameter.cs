/*
 * Names of the mail application's parameters.
 */
namespace TWS_ApplicationsController
{
    public struct STWSMALParameter
    {
        /// <summary>
        /// The code dialled before an internal number so that the call does not follow the
        /// extension's forwarding.
        /// </summary>
        public const string BYPASSFORWARDCODE = "BYPASSFORWARDCODE";
    }
}
