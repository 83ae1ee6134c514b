/*
 * Describes one configured JavaScript editor as an XML configuration element: a required name, a
 * required editor element tag, an optional in-frame flag, optional lists of fragments to match in
 * script text, script paths and stylesheet paths, and element attributes. Each property reads and
 * writes the base class indexer under the same attribute name as its ConfigurationProperty, so
 * renaming one string means changing the other too. The list properties are stored as single
 * attribute strings and turned into sequences by the converters named on them.
 */
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Player.WatiN.Configuration
{
    public class JSEditorConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// IsKey marks this value as the one that identifies the element within a configuration
        /// collection.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("editorElementTag", IsRequired = true)]
        public string EditorElementTag
        {
            get { return (string)this["editorElementTag"]; }
            set { this["editorElementTag"] = value; }
        }

        [ConfigurationProperty("isInFrame", IsRequired = false)]
        public bool IsInFrame
        {
            get { return (bool)this["isInFrame"]; }
            set { this["isInFrame"] = value; }
        }

        /// <summary>
        /// StringCollectionConverter splits on commas without trimming, so an attribute of "a, b"
        /// yields "a" and " b".
        /// </summary>
        [ConfigurationProperty("scriptContains", IsRequired = false)]
        [TypeConverter(typeof(StringCollectionConverter))]
        public IEnumerable<string> ScriptContains
        {
            get { return (IEnumerable<string>)this["scriptContains"]; }
            set { this["scriptContains"] = value; }
        }

        [ConfigurationProperty("scriptPathContains", IsRequired = false)]
        [TypeConverter(typeof(StringCollectionConverter))]
        public IEnumerable<string> ScriptPathContains
        {
            get { return (IEnumerable<string>)this["scriptPathContains"]; }
            set { this["scriptPathContains"] = value; }
        }

        [ConfigurationProperty("stylesheetPathContains", IsRequired = false)]
        [TypeConverter(typeof(StringCollectionConverter))]
        public IEnumerable<string> StylesheetPathContains
        {
            get { return (IEnumerable<string>)this["stylesheetPathContains"]; }
            set { this["stylesheetPathContains"] = value; }
        }

        [ConfigurationProperty("elementAttributes", IsRequired = false)]
        [TypeConverter(typeof(StringToElementAttributesConverter))]
        public IEnumerable<ElementAttribute> ElementAttributes
        {
            get { return (IEnumerable<ElementAttribute>)this["elementAttributes"]; }
            set { this["elementAttributes"] = value; }
        }
    }
}
