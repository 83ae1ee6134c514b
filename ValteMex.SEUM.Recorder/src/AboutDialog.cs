using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace ValteMex.SEUM.Recorder
{
    internal partial class AboutDialog : Form
    {
        /// <summary>
        /// The labels are filled after InitializeComponent because the designer sets placeholder
        /// text.
        /// </summary>
        public AboutDialog()
        {
            InitializeComponent();
            this.name.Text = AssemblyTitle;
            this.versionNumber.Text = AssemblyVersion;

            
        }

            #region Assembly Attribute Accessors

            /// <summary>
            /// Falls back to the file name from CodeBase when the title attribute is absent or an
            /// empty string.
            /// </summary>
            public string AssemblyTitle
            {
                get
                {
                    // Get all Title attributes on this assembly
                    object[] attributes =
                        Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyTitleAttribute), false);
                    // If there is at least one Title attribute
                    if (attributes.Length > 0)
                    {
                        // Select the first one
                        AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute) attributes[0];
                        // If it is not an empty string, return it
                        if (titleAttribute.Title != "")
                        {
                            return titleAttribute.Title;
                        }
                    }
                    // If there was no Title attribute, or if the Title attribute was the empty string, return the .exe name
                    return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
                }
            }

            /// <summary>
            /// This is the assembly version, which can differ from the file version that
            /// CompatibilityManager compares against the server.
            /// </summary>
            public string AssemblyVersion =>
                Assembly.GetExecutingAssembly().GetName().Version.ToString();

            public string AssemblyDescription
            {
                get
                {
                    // Get all Description attributes on this assembly
                    object[] attributes =
                        Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyDescriptionAttribute), false);
                    // If there aren't any Description attributes, return an empty string
                    if (attributes.Length == 0)
                    {
                        return "";
                    }
                    // If there is a Description attribute, return its value
                    return ((AssemblyDescriptionAttribute) attributes[0]).Description;
                }
            }

            public string AssemblyProduct
            {
                get
                {
                    // Get all Product attributes on this assembly
                    object[] attributes =
                        Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyProductAttribute), false);
                    // If there aren't any Product attributes, return an empty string
                    if (attributes.Length == 0)
                    {
                        return "";
                    }
                    // If there is a Product attribute, return its value
                    return ((AssemblyProductAttribute) attributes[0]).Product;
                }
            }

            public string AssemblyCopyright
            {
                get
                {
                    // Get all Copyright attributes on this assembly
                    object[] attributes =
                        Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyCopyrightAttribute), false);
                    // If there aren't any Copyright attributes, return an empty string
                    if (attributes.Length == 0)
                    {
                        return "";
                    }
                    // If there is a Copyright attribute, return its value
                    return ((AssemblyCopyrightAttribute) attributes[0]).Copyright;
                }
            }

            public string AssemblyCompany
            {
                get
                {
                    // Get all Company attributes on this assembly
                    object[] attributes =
                        Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyCompanyAttribute), false);
                    // If there aren't any Company attributes, return an empty string
                    if (attributes.Length == 0)
                    {
                        return "";
                    }
                    // If there is a Company attribute, return its value
                    return ((AssemblyCompanyAttribute) attributes[0]).Company;
                }
            }

            #endregion

        /// <summary>
        /// Clicking the image panel opens the product page through HtmlHelper.
        /// </summary>
        private void panel1_MouseClick(object sender, MouseEventArgs e)
        {
            HtmlHelper.PerformLaunch("http://www.recorder-vendor.example/products/");
        }

        /// <summary>
        /// The form is sized to the background image after the base load, overriding the designer
        /// ClientSize so the image is not stretched.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
 	         base.OnLoad(e);
            // With no border style, this size is the whole visible window.
            this.Size = global::ValteMex.SEUM.Recorder.Properties.Resources.about.Size;
        }

        //on any click close form
        private void AboutDialog_Click(object sender, EventArgs e)
        {
            // The form has no border or close box, so a click on its surface is the only close
            // path shown here.
            this.Close();
        }
    }
}
