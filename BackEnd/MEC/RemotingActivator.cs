using System;
using System.Configuration;

namespace MEC
{
    /// <summary>
    /// Reaches the product's remote services: the URL of each type is the program's appSetting
    /// named after the type's full name, for example
    /// MEC.ConfigurationServices.IRuleDb = tcp://localhost:8013/ConfigurationServices.
    /// </summary>
    public class RemotingActivator
    {
        public object GetObject(Type type)
        {
            string url = ConfigurationSettings.AppSettings[type.FullName];
            if (url == null)
            {
                throw new ConfigurationException("No URL configured for " + type.FullName);
            }
            return Activator.GetObject(type, url);
        }
    }
}
