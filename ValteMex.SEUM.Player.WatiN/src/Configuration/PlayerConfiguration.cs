/*
 * Reads the player's settings from the "playerConfiguration" section of the application
 * configuration and exposes them as typed, read-only properties. Each property falls back to its
 * attribute default when the attribute is absent. The section is looked up through the static
 * Instance accessor and cached. Its "jseditors" child is a collection keyed by Name that starts
 * filled with built-in editor definitions. Configured entries then go through the overridden
 * BaseAdd, so an entry with a built-in's Name replaces it and any other entry is appended.
 * JSEditorHandler reads these definitions to recognise rich-text editors.
 */
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using ValteMex.SEUM.Common.Native;

namespace ValteMex.SEUM.Player.WatiN.Configuration
{
    public class PlayerConfiguration : ConfigurationSection
    {
        /// <summary>
        /// Cached section that stays null until a lookup returns a PlayerConfiguration, so every
        /// Instance call repeats GetSection while the section is missing.
        /// </summary>
        static PlayerConfiguration instance;

        public static PlayerConfiguration Instance
        {
            get
            {
                // GetSection returns null when no section of this name is declared, and the as
                // cast gives null when the section is declared with another type, so callers can
                // receive a null Instance.
                if (instance == null)
                    instance = ConfigurationManager.GetSection("playerConfiguration") as PlayerConfiguration;
                return instance;
            }
        }

        // make impossible to instatiate from outside without reflection
        private PlayerConfiguration() { }

        #region Elements

        /// <summary>
        /// Each property reads the base indexer by its attribute name and gets the configured value
        /// or, when it is omitted, DefaultValue: 1000 here and 30000 for the five wait settings
        /// that follow.
        /// </summary>
        [ConfigurationPropertyAttribute("browserWaitSleepTimeMs", DefaultValue = 1000, IsRequired = false)]
        public int BrowserWaitSleepTimeMs
        {
            get { return (int) this["browserWaitSleepTimeMs"]; }
        }

        [ConfigurationPropertyAttribute("accessDeniedRetryTimeMs", DefaultValue = 30000, IsRequired = false)]
        public int AccessDeniedRetryTimeMs
        {
            get { return (int)this["accessDeniedRetryTimeMs"]; }
        }

        [ConfigurationPropertyAttribute("elementWaitTimeMs", DefaultValue = 30000, IsRequired = false)]
        public int ElementWaitTimeMs
        {
            get { return (int) this["elementWaitTimeMs"]; }
        }

        [ConfigurationPropertyAttribute("fileDownloadWaitTimeMs", DefaultValue = 30000, IsRequired = false)]
        public int FileDownloadWaitTimeMs
        {
            get { return (int)this["fileDownloadWaitTimeMs"]; }
        }

        [ConfigurationPropertyAttribute("browserCompleteWaitTimeMs", DefaultValue = 30000, IsRequired = false)]
        public int BrowserCompleteWaitTimeMs
        {
            get { return (int) this["browserCompleteWaitTimeMs"]; }
        }

        [ConfigurationPropertyAttribute("pendingRequestsWaitTimeMs", DefaultValue = 30000, IsRequired = false)]
        public int PendingRequestsWaitTimeMs
        {
            get { return (int) this["pendingRequestsWaitTimeMs"]; }
        }

        /// <summary>
        /// This is not the default collection, so entries are read from a nested jseditors element.
        /// Even when that element is absent, the collection holds the built-in definitions, because
        /// its constructor adds them.
        /// </summary>
        [ConfigurationPropertyAttribute("jseditors", IsDefaultCollection = false)]
        public JSEditorsConfigurationElementCollection JSEditors
        {
            get { return (JSEditorsConfigurationElementCollection)this["jseditors"]; }
        }

        [ConfigurationPropertyAttribute("allowMixedContent", DefaultValue = true, IsRequired = false)]
        public bool AllowMixedContent
        {
            get { return (bool) this["allowMixedContent"]; }
        }

        /// <summary>
        /// The default is PRIVACY_TEMPLATE_MEDIUM cast to int. The property returns a plain int, so
        /// whatever integer is configured passes through without a range check.
        /// </summary>
        [ConfigurationPropertyAttribute("cookiesSettings", DefaultValue = (int)PrivacyTemplate.PRIVACY_TEMPLATE_MEDIUM, IsRequired = false)]
        public int CookiesSettings
        {
            get { return (int) this["cookiesSettings"]; }
        }

        /// <summary>
        /// The attribute is one string that StringCollectionConverter splits at commas. With
        /// nothing configured, the single entry is jQuery.
        /// </summary>
        [ConfigurationPropertyAttribute("elementAttributesToIgnore", DefaultValue = "jQuery", IsRequired = false)]
        [TypeConverter(typeof(StringCollectionConverter))]
        public IEnumerable<string> ElementAttributesToIgnore
        {
            get { return (IEnumerable<string>)this["elementAttributesToIgnore"]; }
        }
        #endregion
    }

    /// <summary>
    /// Elements are keyed by Name (see GetElementKey). The constructor adds the built-in
    /// definitions before the configuration system adds configured entries.
    /// </summary>
    public sealed class JSEditorsConfigurationElementCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// Built on the first construction and reused afterwards, so each later collection adds the
        /// elements from this same list instead of building new ones.
        /// </summary>
        static List<JSEditorConfigurationElement> defaultEditors;

        public JSEditorsConfigurationElementCollection()
        {
            // A definition combines a tag name, an in-frame flag, substrings for script src and
            // stylesheet href, keywords for script text, and attribute patterns. JSEditorHandler
            // treats attribute values as case-insensitive regular expressions found anywhere in
            // the attribute, so several patterns use .*. A list left unset stays null, and that
            // detection stage skips the entry.
            if (defaultEditors == null)
            {
                defaultEditors = new List<JSEditorConfigurationElement>();
                // CreateNewElement is called directly, so the built-ins are created the same way
                // as configured entries.
                JSEditorConfigurationElement editor = (JSEditorConfigurationElement) this.CreateNewElement();
                editor.Name = "tinymce";
                editor.EditorElementTag = "body";
                editor.IsInFrame = true;
                editor.ScriptPathContains = new string[] { "tinymce", "tiny_mce" };
                editor.StylesheetPathContains = new string[] { "tinymce", "tiny_mce" };
                // Either attribute pattern matching is enough, because the handler stops at the
                // first one that matches.
                editor.ElementAttributes = new ValteMex.SEUM.Common.Element.ElementAttribute[] { 
                    new ValteMex.SEUM.Common.Element.ElementAttribute("id", "tinymce"),
                    new ValteMex.SEUM.Common.Element.ElementAttribute("class", "mceContentBody")
                };
                defaultEditors.Add(editor);

                editor = (JSEditorConfigurationElement)this.CreateNewElement();
                editor.Name = "Sharepoint Editor";
                editor.EditorElementTag = "body";
                editor.IsInFrame = true;
                editor.ScriptPathContains = new string[] { "form.js?rev=" };
                editor.ScriptContains = new string[] { "http://schemas.microsoft.com/sharepoint" };
                editor.ElementAttributes = new ValteMex.SEUM.Common.Element.ElementAttribute[] { new ValteMex.SEUM.Common.Element.ElementAttribute("class", "ms-formbody") };
                defaultEditors.Add(editor);

                editor = (JSEditorConfigurationElement)this.CreateNewElement();
                editor.Name = "Sharepoint 2010 Editor";
                // This definition and the later div-based one are the only two with IsInFrame
                // false; all the others target a body inside a frame.
                editor.EditorElementTag = "div";
                editor.IsInFrame = false;
                editor.ScriptPathContains = new string[] { "sp.core.js", "sp.ribbon.js" };
                editor.ElementAttributes = new ValteMex.SEUM.Common.Element.ElementAttribute[] { 
                    new ValteMex.SEUM.Common.Element.ElementAttribute("class", ".*ms-rte-.*"),
                    new ValteMex.SEUM.Common.Element.ElementAttribute("class", ".*editable.*")
                };
                defaultEditors.Add(editor);

                editor = (JSEditorConfigurationElement)this.CreateNewElement();
                // There are no script or stylesheet hints, so this entry can be recognised only
                // through its attribute pattern.
                editor.Name = "gmail";
                editor.EditorElementTag = "body";
                editor.IsInFrame = true;
                editor.ElementAttributes = new ValteMex.SEUM.Common.Element.ElementAttribute[] { new ValteMex.SEUM.Common.Element.ElementAttribute("g_editable", "true") };
                defaultEditors.Add(editor);

                editor = (JSEditorConfigurationElement)this.CreateNewElement();
                editor.Name = "FCKEditor";
                editor.EditorElementTag = "body";
                editor.IsInFrame = true;
                editor.ScriptPathContains = new string[] { "fckeditor" };
                editor.StylesheetPathContains = new string[] { "fck_" };
                editor.ScriptContains = new string[] { "FCKeditor", "www.fckeditor.net", "Jonas Miller Vance" };
                defaultEditors.Add(editor);

                editor = (JSEditorConfigurationElement)this.CreateNewElement();
                editor.Name = "CKEditor";
                editor.EditorElementTag = "body";
                editor.IsInFrame = true;
                editor.ScriptPathContains = new string[] { "ckeditor" };
                editor.StylesheetPathContains = new string[] { "ckeditor" };
                editor.ScriptContains = new string[] { "CKSource ", "ckeditor.com", "Jonas Vance" };
                editor.ElementAttributes = new ValteMex.SEUM.Common.Element.ElementAttribute[] { new ValteMex.SEUM.Common.Element.ElementAttribute("class", "cke_.*") };
                defaultEditors.Add(editor);

                editor = (JSEditorConfigurationElement)this.CreateNewElement();
                editor.Name = "TinyEditor";
                editor.EditorElementTag = "body";
                editor.IsInFrame = true;
                editor.ScriptPathContains = new string[] { "tinyeditor" };
                editor.ScriptContains = new string[] { "TINY.editor" };
                editor.ElementAttributes = new ValteMex.SEUM.Common.Element.ElementAttribute[] { new ValteMex.SEUM.Common.Element.ElementAttribute("id", "editor") };
                defaultEditors.Add(editor);

                editor = (JSEditorConfigurationElement)this.CreateNewElement();
                editor.Name = "NicEdit";
                editor.EditorElementTag = "div";
                editor.IsInFrame = false;
                editor.StylesheetPathContains = new string[] { "nicedit" };
                editor.ScriptPathContains = new string[] { "nicEdit" };
                editor.ScriptContains = new string[] { "NicEdit" };
                editor.ElementAttributes = new ValteMex.SEUM.Common.Element.ElementAttribute[] { new ValteMex.SEUM.Common.Element.ElementAttribute("class", "nicEdit.*") };
                defaultEditors.Add(editor);

                editor = (JSEditorConfigurationElement)this.CreateNewElement();
                editor.Name = "OpenWysiwyg";
                editor.EditorElementTag = "body";
                editor.IsInFrame = true;
                editor.StylesheetPathContains = new string[] { "wysiwyg.css" };
                editor.ScriptPathContains = new string[] { "wysiwyg.js" };
                editor.ScriptContains = new string[] { "openWYSIWYG" };
                defaultEditors.Add(editor);

                editor = (JSEditorConfigurationElement)this.CreateNewElement();
                // Only a script keyword is set, so this entry is found only by the final
                // download-and-scan stage, once tag and frame location match.
                editor.Name = "TTW HTML Editor";
                editor.EditorElementTag = "body";
                editor.IsInFrame = true;
                editor.ScriptContains = new string[] { "KOIVI TTW" };
                defaultEditors.Add(editor);

                editor = (JSEditorConfigurationElement)this.CreateNewElement();
                editor.Name = "BlueShoes Wysiwyg Editor";
                editor.EditorElementTag = "body";
                editor.IsInFrame = true;
                editor.ScriptPathContains = new string[] { "Bs_Html", "Bs_Misc", "Bs_Editor" };
                editor.ScriptContains = new string[] { "bsWysiwyg" };
                defaultEditors.Add(editor);
            }

            // Runs on every construction through the overridden BaseAdd, so each new collection
            // starts with all built-ins.
            foreach (var defaultEditor in defaultEditors)
            {
                BaseAdd(defaultEditor);
            }
        }

        /// <summary>
        /// Removing by Name first turns a duplicate key into a replacement. A configured entry
        /// named like a built-in overrides it, and a new name simply removes nothing and is
        /// appended. Passing false stops the base class from throwing on an existing key.
        /// </summary>
        protected override void BaseAdd(System.Configuration.ConfigurationElement element)
        {
            BaseRemove(((JSEditorConfigurationElement)element).Name);
            BaseAdd(element, false);
        }

        public JSEditorConfigurationElement this[int index]
        {
            get { return (JSEditorConfigurationElement) BaseGet(index); }
            // Replaces the element at index by removing the current one and inserting value at the
            // same position.
            set
            {
                if (BaseGet(index) != null)
                    BaseRemoveAt(index);
                BaseAdd(index, value);
            }
        }

        /// <summary>
        /// Looks the element up by its key, which is Name (see GetElementKey).
        /// </summary>
        public JSEditorConfigurationElement this[string Name]
        {
            get { return (JSEditorConfigurationElement) BaseGet(Name); }
        }

        /// <summary>
        /// Supplies the element type for both the built-ins in the constructor and each entry the
        /// configuration system reads.
        /// </summary>
        protected override ConfigurationElement CreateNewElement()
        {
            return new JSEditorConfigurationElement();
        }


        /// <summary>
        /// Name is the key used by BaseRemove, the string indexer and duplicate handling, so two
        /// entries with the same Name cannot coexist whatever their other settings.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((JSEditorConfigurationElement)element).Name;
        }

    }

}
