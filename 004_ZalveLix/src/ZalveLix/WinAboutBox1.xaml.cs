using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Navigation;
using System.Xml;
using System.IO;

namespace ZalveLix
{
    public partial class WPFAboutBox1 : Window
    {
        private XmlDocument xmlDoc;

        private const string propertyNameTitle = "Title";
        private const string propertyNameDescription = "Description";
        private const string propertyNameProduct = "Product";
        private const string propertyNameCopyright = "Copyright";
        private const string propertyNameCompany = "Company";
        private const string xPathRoot = "ApplicationInfo/";
        private const string xPathTitle = "ApplicationInfo/Title";
        private const string xPathVersion = "ApplicationInfo/Version";
        private const string xPathDescription = "ApplicationInfo/Description";
        private const string xPathProduct = "ApplicationInfo/Product";
        private const string xPathCopyright = "ApplicationInfo/Copyright";
        private const string xPathCompany = "ApplicationInfo/Company";
        private const string xPathLink = "ApplicationInfo/Link";
        private const string xPathLinkUri = "ApplicationInfo/Link/@Uri";

        /// <summary>
        /// This constructor is protected, so outside code creates the box through the overload
        /// taking an owner, which CenterOwner placement needs.
        /// </summary>
        protected WPFAboutBox1()
        {
            InitializeComponent();
        }

        public WPFAboutBox1(Window parent)
            : this()
        {
            Owner = parent;
        }

        private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Only a non-empty URI is opened with its default handler. Otherwise the event stays
            // unhandled.
            if ((e.Uri != null) && (!string.IsNullOrEmpty(e.Uri.OriginalString)))
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
            }
        }

        // Properties

        /// <summary>
        /// Gets the value of the title property from the assembly attribute,
        /// if present. Otherwise the logical resource is used, and if that is
        /// empty too the assembly's file name is used.
        /// </summary>
        public string ProductTitle
        {
            get
            {
                // Falls back in this order: assembly attribute, then ApplicationInfo/Title in the
                // aboutProvider resource, then the executable name. CodeBase is a URI string, and
                // only its last segment without the extension is kept.
                string title = CalculatePropertyValue<AssemblyTitleAttribute>(propertyNameTitle, xPathTitle);
                if (string.IsNullOrEmpty(title))
                {
                    title = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
                }

                return title;
            }
        }

        /// <summary>
        /// Gets the version the application using reflection. Uses the Major.Minor.Build.Revision
        /// </summary>
        public string Version
        {
            get
            {
                string version = string.Empty;

                //Try to get the version from the assembly first
                Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

                // The assembly version prints as Major.Minor.Build.Revision, for example 1.2.0.0.
                // The resource file is read only when the version is null.
                if (assemblyVersion != null)
                {
                    version = assemblyVersion.ToString();
                }
                else if (string.IsNullOrEmpty(version)) //If the version was not populated go for the resource file
                {
                    version = GetLogicalResourceString(xPathVersion);
                }

                return version;
            }
        }

        /// <summary>
        /// Gets the value of the description property from the assembly attribute,
        /// if present. Otherwise the logical resource is returned.
        /// </summary>
        public string Description
        {
            get
            {
                return CalculatePropertyValue<AssemblyDescriptionAttribute>(propertyNameDescription, xPathDescription);
            }
        }

        /// <summary>
        /// Gets the value of the product property from the assembly attribute,
        /// if present. Otherwise the logical resource is returned.
        /// </summary>
        public string Product
        {
            get
            {
                return CalculatePropertyValue<AssemblyProductAttribute>(propertyNameProduct, xPathProduct);
            }
        }

        /// <summary>
        /// Gets the value of the copyright property from the assembly attribute,
        /// if present. Otherwise the logical resource is returned.
        /// </summary>
        public string Copyright
        {
            get
            {
                return CalculatePropertyValue<AssemblyCopyrightAttribute>(propertyNameCopyright, xPathCopyright);
            }
        }

        /// <summary>
        /// Gets the value of the company property from the assembly attribute,
        /// if present. Otherwise the logical resource is returned.
        /// </summary>
        public string Company
        {
            get
            {
                return CalculatePropertyValue<AssemblyCompanyAttribute>(propertyNameCompany, xPathCompany);
            }
        }

        /// <summary>
        /// Gets the value of the linkText element
        /// </summary>
        public string LinkText
        {
            get
            {
                return GetLogicalResourceString(xPathLink);
            }
        }

        /// <summary>
        /// Gets the value of the linkUri attribute
        /// </summary>
        public string LinkUri
        {
            get
            {
                return GetLogicalResourceString(xPathLinkUri);
            }
        }

        /// <summary>
        /// T must be an attribute type with a public string property named propertyName, and only
        /// the first attribute found is read. The resource document is used only when the result is
        /// exactly empty. A null, for example from a property that is not a string, is returned as
        /// is.
        /// </summary>
        private string CalculatePropertyValue<T>(string propertyName, string xpathQuery)
        {
            string propertyValue = string.Empty;

            //Try to get the property from the assembly first
            object[] assemblyAttr = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);

            if (assemblyAttr.Length > 0)
            {
                T titleAttr = (T)assemblyAttr[0];
                PropertyInfo assemblyProperty = titleAttr.GetType().GetProperty(propertyName,
                    BindingFlags.Public | BindingFlags.Instance);

                if (assemblyProperty != null)
                {
                    propertyValue = assemblyProperty.GetValue(assemblyAttr[0], null) as string;
                }
            }

            //If the assembly was not populated go for the resource file
            if (propertyValue == string.Empty)
            {
                propertyValue = GetLogicalResourceString(xpathQuery);
            }

            return propertyValue;
        }

        /// <summary>
        /// Gets the xml resource document (if present)
        /// </summary>
        protected virtual XmlDocument ResourceXmlDocument
        {
            get
            {
                // Cached after the first lookup that yields a document. While aboutProvider is
                // missing or has no document, every call searches the resources again and returns
                // null.
                if (xmlDoc == null)
                {
                    XmlDataProvider dodProvider = TryFindResource("aboutProvider") as XmlDataProvider;
                    if (dodProvider != null)
                    {
                        xmlDoc = dodProvider.Document;
                    }
                }

                return xmlDoc;
            }
        }

        /// <summary>
        /// Gets the value of an element from the logical resource
        /// </summary>
        /// <param name="xpathQuery">The query to run against the logical resource document</param>
        /// <returns>The logical resource value (if found). Otherwise an empty string.</returns>
        protected virtual string GetLogicalResourceString(string xpathQuery)
        {
            string logicalResourceText = string.Empty;
            XmlDocument document = ResourceXmlDocument;

            if (document != null)
            {
                // Queries are absolute from the document root, for example ApplicationInfo/Title.
                // A missing document or node gives an empty string, never null.
                XmlNode node = document.SelectSingleNode(xpathQuery);

                if (node != null)
                {
                    // An attribute query such as Link/@Uri returns the attribute value. An element
                    // returns its text with all child text joined.
                    if (node is XmlAttribute)
                    {
                        logicalResourceText = node.Value;
                    }
                    else
                    {
                        logicalResourceText = node.InnerText;
                    }
                }
            }

            return logicalResourceText;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
