/*
 * Settings (by section) and application parameters (by application and domain) of the data file.
 */
using System;
using System.Globalization;
using System.Linq;

using TWS_ApplicationsController;

namespace TWS_Context
{
    public class CParametersController
    {
        #region Methods

        /// <summary>
        /// The application is given by short name or guid. A parameter of the domain wins over one
        /// without a domain; with neither, the default is returned.
        /// </summary>
        public T GetValue<T>(string name, T defaultValue, string domainGuid, string application)
        {
            CParameter parameter = CContext.Data.Parameters
                .Where(p => p.Name == name && IsApplication(p.Application, application)
                    && (string.IsNullOrEmpty(p.DomainGuid) || Same(p.DomainGuid, domainGuid)))
                .OrderBy(p => string.IsNullOrEmpty(p.DomainGuid))
                .FirstOrDefault();
            return parameter == null ? defaultValue : To<T>(parameter.Value);
        }

        public string GetParameterValueByDomain(string domainGuid, string applicationGuid, string name, string defaultValue)
        {
            return GetValue(name, defaultValue, domainGuid, applicationGuid);
        }

        public T GetSettingValue<T>(string section, string name, T defaultValue)
        {
            CSetting setting = CContext.Data.Settings.FirstOrDefault(s => s.Section == section && s.Name == name);
            return setting == null ? defaultValue : To<T>(setting.Value);
        }

        private static bool IsApplication(string recordApplication, string application)
        {
            CApplication app = CApplicationInfo.GetApplicationByShortName(recordApplication);
            return Same(recordApplication, application) || (app != null && Same(app.Guid, application));
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static T To<T>(string value)
        {
            return (T)Convert.ChangeType(value ?? string.Empty, typeof(T), CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
