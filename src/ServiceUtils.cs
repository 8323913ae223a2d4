/*
 * Reads an appSettings value and converts it to T with Convert.ChangeType. A missing or empty
 * value returns defaultValue. Any failure is rethrown as an ApplicationException that names the
 * key and the target type.
 */
using System;
using System.Configuration;

namespace SOLTENOR.ZENRIFEN.Console
{
    public class ServiceUtils
    {
        public static T Config<T>(string key, T defaultValue = default(T))
        {
            try
            {
                string rawConfigValue = ConfigurationManager.AppSettings[key];

                if (string.IsNullOrEmpty(rawConfigValue))
                    return (defaultValue != null && !(defaultValue.Equals(default(T))) ? defaultValue : default(T));

                return (T)Convert.ChangeType(rawConfigValue, typeof(T));
            }
            catch (Exception ex)
            {
                throw new ApplicationException(
                    string.Format("Unable to cast '{0}' to <{1}>.", key, typeof(T).Name), ex);
            }
        }
    }
}
