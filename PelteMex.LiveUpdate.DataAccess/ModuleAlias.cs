/*
 * Records that a module known under an old application and module name is now found under new
 * ones, and writes or reads that pair as an alias XML element. All four names are kept as given;
 * lowercased and normalized forms are computed on each read and throw if a name is null. The
 * two-argument constructor maps a module to itself.
 */
using System;
using System.Xml;
using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
    public class ModuleAlias
    {
        static readonly ILog logger = LogManager.GetLogger(typeof(ModuleAlias));

        private string oldApplicationName;
        private string oldModuleName;
        private string newApplicationName;
        private string newModuleName;

        public string OldApplicationName
        {
            get { return oldApplicationName; }
        }
        public string OldModuleName
        {
            get { return oldModuleName; }
        }
        public string LoweredOldApplicationName
        {
            get { return oldApplicationName.ToLower(); }
        }
        public string LoweredOldModuleName
        {
            get { return oldModuleName.ToLower(); }
        }
        public string KeyOldApplicationName
        {
            get { return Module.NormalizeName(oldApplicationName); }
        }
        public string KeyOldModuleName
        {
            get { return Module.NormalizeName(oldModuleName); }
        }
        public string NewApplicationName
        {
            get { return newApplicationName; }
        }
        public string NewModuleName
        {
            get { return newModuleName; }
        }
        public string LoweredNewApplicationName
        {
            get { return newApplicationName.ToLower(); }
        }
        public string LoweredNewModuleName
        {
            get { return newModuleName.ToLower(); }
        }
        public string KeyNewApplicationName
        {
            get { return Module.NormalizeName(newApplicationName); }
        }
        public string KeyNewModuleName
        {
            get { return Module.NormalizeName(newModuleName); }
        }
        public ModuleAlias()
            : this(String.Empty, String.Empty, String.Empty, String.Empty)
        {
        }
        public ModuleAlias(string applicationName, string moduleName)
            : this(applicationName, moduleName, applicationName, moduleName)
        {
        }
        public ModuleAlias(string oldApplicationName, string oldModuleName, string newApplicationName, string newModuleName)
        {
            this.oldApplicationName = oldApplicationName;
            this.oldModuleName = oldModuleName;
            this.newApplicationName = newApplicationName;
            this.newModuleName = newModuleName;
        }
        /// <summary>
        /// Builds an alias element with an oldModule and a newModule child. Each child has an
        /// applicationName attribute holding the application name and the module name as its text.
        /// The element is created by doc but not appended, so the caller must insert it.
        /// </summary>
        public XmlElement ToXml(XmlDocument doc)
        {
            XmlElement alias = doc.CreateElement("alias");

            XmlElement oldModule = doc.CreateElement("oldModule");
            XmlAttribute oldModuleAppName = doc.CreateAttribute("applicationName");
            oldModuleAppName.Value = oldApplicationName;
            oldModule.Attributes.Append(oldModuleAppName);
            oldModule.InnerText = oldModuleName;

            XmlElement newModule = doc.CreateElement("newModule");
            XmlAttribute newModuleAppName = doc.CreateAttribute("applicationName");
            newModuleAppName.Value = newApplicationName;
            newModule.Attributes.Append(newModuleAppName);
            newModule.InnerText = newModuleName;

            alias.AppendChild(oldModule);
            alias.AppendChild(newModule);

            return alias;
        }
        /// <summary>
        /// Reads the layout ToXml writes, using XPath relative to root, so root must be the alias
        /// element itself. All four fields are overwritten, and missing nodes give empty strings
        /// rather than errors.
        /// </summary>
        public void FromXml(XmlNode root)
        {
            oldApplicationName = XmlUtility.GetInnerText(root, "oldModule/@applicationName");
            oldModuleName = XmlUtility.GetInnerText(root, "oldModule");

            newApplicationName = XmlUtility.GetInnerText(root, "newModule/@applicationName");
            newModuleName = XmlUtility.GetInnerText(root, "newModule");
        }
        /// <summary>
        /// Old names appear in normalized form and new names only as their string hash codes, so
        /// aliases from one old module to different targets get different keys. String hash codes
        /// are not guaranteed equal across processes, so keys built in different runs may differ.
        /// </summary>
        public string GetKey()
        {
            int newApplicationNameHash = KeyNewApplicationName.GetHashCode();
            int newModuleNameHash = KeyNewModuleName.GetHashCode();

            return String.Format(
                "{0}_{1}_{2}_{3}",
                KeyOldApplicationName,
                KeyOldModuleName,
                newApplicationNameHash,
                newModuleNameHash);
        }
        public override string ToString()
        {
            return String.Format(
                "{0} {1} ---> {2} {3}",
                OldApplicationName,
                OldModuleName,
                NewApplicationName,
                NewModuleName);
        }
    }
}
