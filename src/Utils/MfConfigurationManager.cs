using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.IO;

namespace Intel.DAL.MasterFrame.Utils
{
    /// <summary>
    /// Provides utility methods for interacting with MasterFrame configuration files.
    /// </summary>
    public static class MfConfigurationManager
    {
        /// <summary>
        /// Any failure while loading is kept in _initException and AppSettings is left empty. The
        /// type initializer therefore never throws, and MasterFrameRegisteredLocation reports the
        /// failure later.
        /// </summary>
        static MfConfigurationManager()
        {
            // Force load of ConfigurationElement subclass.  This forces the static ctor to run which is
            // needed by ConfigurationManager.OpenMappedExeConfiguration.
            _dummyMemberToForceLoadLibrary = new Intel.Composite.Modularity.ModulesConfigurationSection();

            try
            {
                // Load the .config files related to MasterFrame.HostApplication.exe.
                // Once loaded, copy everything into _appSettings so we don't have to go back to the actual files anymore.
                _appSettings = new NameValueCollection();

                // This reads MasterFrameRegisteredLocation while the static constructor is still
                // running. _initException is still null here, so the check inside it passes.
                string fullPath = Path.Combine(MasterFrameRegisteredLocation, MasterFrameConfigFileName); // This is the value in our locally-managed .config file
                ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = fullPath };
                _config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

                // The settings are copied into a plain collection, so later reads never go back to
                // the file.
                _appSettings = new NameValueCollection(_config.AppSettings.Settings.AllKeys.Length);
                foreach (string key in _config.AppSettings.Settings.AllKeys)
                {
                    _appSettings[key] = _config.AppSettings.Settings[key].Value;
                }
            }
            catch (Exception ex)
            {
                _initException = ex;
                _appSettings = new NameValueCollection();
            }
        }

        /// <summary>
        /// Throws with the saved load error as the inner exception, so every caller sees why
        /// loading failed.
        /// </summary>
        static void VerifyInitSucceeded()
        {
            if (null != _initException)
            {
                throw new ApplicationException("MfConfigurationManager failed to load.", _initException);
            }
        }

        static Configuration _config = null; //!< We use this to load from and save from the .config file because that API accepts paths to specify the location of the file.
        static NameValueCollection _appSettings = null;
        static Intel.Composite.Modularity.ModulesConfigurationSection _dummyMemberToForceLoadLibrary = null; //!< Force the compiler to load the library that contains ModulesConfigurationSection.
        static Exception _initException = null;

        /// <summary>
        /// Returns the directory where MasterFrame.HostApplication.exe and its .config files are currently registered.
        /// Note that MasterFrame.HostApplication.exe may or may not currently be running.
        /// </summary>
        public static string MasterFrameRegisteredLocation
        {
            get
            {
                VerifyInitSucceeded();
                // Pull this information dynamically from shared memory. Note that it's important to close the shared memory afterwards so you don't lock out other users of it.
                string masterframeRegisteredLocation = null;
                using (SharedInfo sharedInfo = new SharedInfo(false))
                {
                    masterframeRegisteredLocation = sharedInfo.MasterFrameExecutable;
                }

                // Postcondition: masterframeRegisteredLocation is NULL or a file name including full path.
                if (string.IsNullOrEmpty(masterframeRegisteredLocation))
                {
                    // An empty result means no executable is registered. Path.Combine then gives
                    // just the config file name, which is resolved against the current directory.
                    masterframeRegisteredLocation = string.Empty;
                }
                else
                {
                    masterframeRegisteredLocation = Path.GetDirectoryName(masterframeRegisteredLocation);
                }

                return masterframeRegisteredLocation;
            }
        }

        /// <summary>
        /// Gets the filename (without any path components) of our .config file.
        /// </summary>
        public static string MasterFrameConfigFileName
        {
            get
            {
                return "MasterFrame.HostApplication.exe.config";
            }
        }

        /// <summary>
        /// Provides access to the configuration file's AppSettings section.
        /// </summary>
        public static NameValueCollection AppSettings
        {
            get
            {
                // This is empty, never null, when loading failed, so lookups return null instead
                // of throwing.
                return _appSettings;
            }
        }

        /// <summary>
        /// Given a .NET config file section name, this returns a ConfigurationElement-derived object corresponding to that section name.
        /// </summary>
        /// <param name="sectionName">This specifies what section we're interested in.</param>
        /// <returns>Returns an XML-based value which will need to be cast to the expected type.</returns>
        public static object GetSection(string sectionName)
        {
            object resultValue = null;
            try
            {
                // Every exception is swallowed, including a null _config after a failed load, so
                // callers only ever see null.
                resultValue = _config.GetSection(sectionName);
            }
            catch (Exception)
            {
            }
            return resultValue;
        }
    }
}
