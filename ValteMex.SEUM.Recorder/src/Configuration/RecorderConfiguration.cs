/*
 * Typed view of the recorderConfiguration section of the application configuration. It exposes two
 * element-pattern lists, a delay in milliseconds, a default port and a security-settings string,
 * each with a default used when the attribute is absent. It also exposes log and trace folders
 * that are computed rather than read from the file. The two element lists are turned from
 * comma-separated strings into ElementIdentification lists by XPathToElementsConverter.
 */
using System.Configuration;
using System.ComponentModel;
using System;
using System.IO;
using System.Collections.Generic;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.IESecurity;

namespace ValteMex.SEUM.Recorder.Configuration
{
    /// <summary>
    /// Provides strongly typed access to the Recorder configuration section.
    /// </summary>
    public class RecorderConfiguration : ConfigurationSection
    {
        private static RecorderConfiguration instance;

        /// <summary>
        /// The configuration is here in the form of singleton
        /// </summary>
        public static RecorderConfiguration Instance
        {
            get
            {
                // The as-cast yields null when the section is missing or of another type; null is
                // then returned, and the lookup is retried on the next access.
                if (instance == null) 
                    instance = ConfigurationManager.GetSection("recorderConfiguration") as RecorderConfiguration;

                return instance;
            }
        }

        private RecorderConfiguration(){}

        /// <summary>
        /// With the default, the converter yields a, area, input with type=submit and type=image,
        /// and * with jsaction=*, where the unquoted value is kept as a literal star.
        /// </summary>
        [ConfigurationProperty("clickAwareElements",
            DefaultValue = "a,area,input[@type='submit' or @type='image'],*[@jsaction=*]",
            IsRequired = false)]
        [TypeConverter(typeof(XPathToElementsConverter))]
        public IEnumerable<ElementIdentification> ClickAwareElements 
        {
            get { return (IEnumerable<ElementIdentification>) this["clickAwareElements"]; }
        }

        [ConfigurationProperty("possibleClickAwareElements",
            DefaultValue = "img,div,span",
            IsRequired = false)]
        [TypeConverter(typeof(XPathToElementsConverter))]
        public IEnumerable<ElementIdentification> PossibleClickAwareElements
        {
            get { return (IEnumerable<ElementIdentification>) this["possibleClickAwareElements"]; }
        }

        [ConfigurationProperty("maxUserActionToNavigateActionDelayMs",
            DefaultValue = 200,
            IsRequired = false)]
        public Int32 MaxUserActionToNavigateActionDelayMs
        {
            get { return (Int32) this["maxUserActionToNavigateActionDelayMs"]; }
        }

        /// <summary>
        /// The default string is passed as is to SecurityZoneConfigurationConverter, which builds
        /// the SecurityZone sequence.
        /// </summary>
        [TypeConverter(typeof(SecurityZoneConfigurationConverter))]
        [ConfigurationProperty("userIESecuritySettings",
            DefaultValue = "3" + //version
                "(" + 
                  "1A10:1,1200:0,1400:0,1001:1,1402:0,1405:0," +
                "1407:1,1409:0,1601:0,1604:0,1605:0,1606:0,1608:0,1609:1,1800:1," +

                "1802:0,1803:0,1804:1,1809:0,1A00:131072,1A02:0,1A03:0,1A05:1,1A06:0," +
                "1C00:65536,2000:0,2100:0,2101:0,2106:0,2300:1,2301:0,"+

                "2400:0,2401:0,2402:0,2600:0,2700:0,2007:65536" +
                ")",
            IsRequired = false)]
        public IEnumerable<SecurityZone> UserIESecuritySettings
        {
            get { return (IEnumerable<SecurityZone>) this["userIESecuritySettings"]; }
        }

        [ConfigurationProperty("defaultFiddlerPort",
            DefaultValue = 13877,
            IsRequired = false)]
        public Int32 DefaultFiddlerPort
        {
            get { return (Int32) this["defaultFiddlerPort"]; }
        }

        /// <summary>
        /// Computed on each read from the machine-wide common application data folder, so the
        /// configuration file has no effect on it.
        /// </summary>
        public String LogDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        @"Valtemex\WTW");
            }
        }

        public string TraceDirectory
        {
            get { return Path.Combine(LogDirectory, "HttpTrace"); }
        }
    }
}
