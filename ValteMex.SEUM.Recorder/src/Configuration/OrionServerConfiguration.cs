using System.Configuration;

namespace ValteMex.SEUM.Recorder.Configuration
{
    /// <summary>
    /// Represents a configuration section that stores information about the server to which the transaction should be published.
    /// </summary>
    public class OrionServerConfiguration : ConfigurationSection
    {
        /// <summary>
        /// Name to be used as configuration section name.
        /// </summary>
        public const string ConfigurationSectionName = "userSettings/orionServerConfiguration";

        /// <summary>
        /// Private, so code cannot create a section directly and must obtain it from the
        /// configuration.
        /// </summary>
        private OrionServerConfiguration()
        { }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the <see cref="T:System.Configuration.ConfigurationElement"/> object is read-only.
        /// </summary>
        /// <returns>true if the <see cref="T:System.Configuration.ConfigurationElement"/> object is read-only; otherwise, false.</returns>
        public override bool IsReadOnly()
        {
            // Sections read through the configuration system are read-only by default, and the
            // setters below would throw; returning false lets them be changed and saved.
            return false;
        }

        /// <summary>
        /// Name of server where transaction should be published
        /// </summary>
        [ConfigurationProperty("serverName", DefaultValue = "", IsRequired = false)]
        public string ServerName
        {
            // Unset values read back as the empty-string default rather than null.
            get { return (string)this["serverName"]; }
            set { this["serverName"] = value; }
        }

        /// <summary>
        /// Username
        /// </summary>
        [ConfigurationProperty("username", DefaultValue = "", IsRequired = false)]
        public string Username
        {
            get { return (string)this["username"]; }
            set { this["username"] = value; }
        }

        /// <summary>
        /// Password
        /// </summary>
        [ConfigurationProperty("password", DefaultValue = "", IsRequired = false)]
        public string Password
        {
            get { return (string)this["password"]; }
            set { this["password"] = value; }
        }

        /// <summary>
        /// Flag indicating whether the credentials should be stored across subsequent runs. Set to false if the username and password should not be saved.
        /// </summary>
        [ConfigurationProperty("rememberCredentials", DefaultValue = true, IsRequired = false)]
        public bool RememberCredentials
        {
            // Absent from the file, this reads as true, so credentials are kept unless it is
            // cleared.
            get { return (bool)this["rememberCredentials"]; }
            set { this["rememberCredentials"] = value; }
        }
    }
}
