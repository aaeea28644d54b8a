/*
 * The applications' guids as constants, and their one written form.
 */
namespace TWS_ApplicationsController
{
    public static class CTwsApplicationsGuids
    {
        public const string MSR = "{5B1E7F2A-3C4D-4E5F-8A9B-0C1D2E3F4A01}";

        /// <summary>
        /// A guid in any form, written lower case without braces.
        /// </summary>
        public static string Parse(string guid)
        {
            return new System.Guid(guid).ToString();
        }
    }
}
