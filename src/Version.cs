using System;
using System.IO;
using System.Reflection;

namespace SiemCorrelationEngine
{
    /// <summary>
    /// Reads the version and attribute text from the executing assembly's metadata.
    /// </summary>
    public static class Version
    {
        enum VersionPart
        {
            Major = 0,
            Minor = 1,
            Build = 2,
            Revision = 3
        }

        /// <summary>
        /// The string has the form Major.Minor.Build.Revision, for example 1.2.3.4.
        /// </summary>
        private static readonly string m_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static int MajorVersion
        {
            get { return GetVersion(VersionPart.Major); }
        }

        public static int MinorVersion
        {
            get { return GetVersion(VersionPart.Minor); }
        }

        public static int BuildNumber
        {
            get { return GetVersion(VersionPart.Build); }
        }

        public static int RevisionNumber
        {
            get { return GetVersion(VersionPart.Revision); }
        }

        public static string FullVersion
        {
            get { return m_version; }
        }

        public static string AssemblyTitle
        {
            get
            {
                // Get all Title attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                // If there is at least one Title attribute
                if (attributes.Length > 0)
                {
                    // Select the first one
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    // If it is not an empty string, return it
                    if (titleAttribute.Title != "")
                        return titleAttribute.Title;
                }
                // If there was no Title attribute, or if the Title attribute was the empty string, return the .exe name
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public static string AssemblyDescription
        {
            get
            {
                // Get all Description attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                // If there aren't any Description attributes, return an empty string
                if (attributes.Length == 0)
                    return "";
                // If there is a Description attribute, return its value
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        public static string AssemblyProduct
        {
            get
            {
                // Get all Product attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                // If there aren't any Product attributes, return an empty string
                if (attributes.Length == 0)
                    return "";
                // If there is a Product attribute, return its value
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public static string AssemblyCopyright
        {
            get
            {
                // Get all Copyright attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                // If there aren't any Copyright attributes, return an empty string
                if (attributes.Length == 0)
                    return "";
                // If there is a Copyright attribute, return its value
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public static string AssemblyCompany
        {
            get
            {
                // Get all Company attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                // If there aren't any Company attributes, return an empty string
                if (attributes.Length == 0)
                    return "";
                // If there is a Company attribute, return its value
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }

        /// <summary>
        /// The enum value is used as the index into the dotted version string. Missing or
        /// non-numeric parts yield 0 instead of throwing.
        /// </summary>
        static int GetVersion(VersionPart part)
        {
            try { return Convert.ToInt32(m_version.Split('.')[(int)part]); }
            catch { return 0; }
        }
    }
}
