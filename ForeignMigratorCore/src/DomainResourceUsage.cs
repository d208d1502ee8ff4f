using System;
using System.Collections.Generic;
using System.Xml;

namespace ForeignMigratorCore
{
    /// <summary>
    /// Resource usage of domain.
    /// </summary>
    public sealed class DomainResourceUsage
    {
        /// <summary>
        /// Gets or sets hosting disk usage of domain in bytes.
        /// </summary>
        public UInt64 HostingDiskUsage { get; set; }

        /// <summary>
        /// Gets or sets mail disk usage of domain in bytes.
        /// </summary>
        public UInt64 MailDiskUsage { get; set; }

        /// <summary>
        /// Gets or sets database disk usage of domain in bytes.
        /// </summary>
        public UInt64 DbDiskUsage { get; set; }

        /// <summary>
        /// Count of domain aliases.
        /// </summary>
        public int DomainAliases { private get; set; }

        /// <summary>
        /// Count of mail accounts.
        /// </summary>
        public int MailAccounts { private get; set; }

        /// <summary>
        /// Count of mail lists.
        /// </summary>
        public int Maillists { private get; set; }

        /// <summary>
        /// Count of web users.
        /// </summary>
        public int WebUsers { private get; set; }

        // Components list
        private List<Component> m_components = new List<Component>();

        // Internal component definition
        private sealed class Component
        {
            public Component(string name, string version, string mode)
            {
                Name = name;
                Version = version;
                Mode = mode;
            }

            public string Name { get; private set; }
            public string Version { get; private set; }
            public string Mode { get; private set; }
        }

        /// <summary>
        /// Adds component to domain.
        /// </summary>
        /// <param name="name">The component name.</param>
        public void AddComponent(string name)
        {
            AddComponent(name, null, null);
        }

        /// <summary>
        /// Adds component to domain.
        /// </summary>
        /// <param name="name">The component name.</param>
        /// <param name="version">The component version.</param>
        public void AddComponent(string name, string version)
        {
            AddComponent(name, version, null);
        }

        /// <summary>
        /// Adds component to domain.
        /// </summary>
        /// <param name="name">The component name.</param>
        /// <param name="version">The component version.</param>
        /// <param name="mode">The component mode.</param>
        public void AddComponent(string name, string version, string mode)
        {
            // Duplicates are kept; adding the same name twice writes two component elements.
            m_components.Add( new Component(name, version, mode) );
        }

        /// <summary>
        /// Writes domain resource usage into XML format.
        /// </summary>
        /// <param name="xmlWriter">The XML writer.</param>
        public void WriteToXml(XmlWriter xmlWriter)
        {
            // Components are written before the usage figures, so a reader of this element sees
            // every component first and the counters after.
            xmlWriter.WriteStartElement("resource-usage");
            
            // Write components
            foreach (Component component in m_components)
            {
                xmlWriter.WriteStartElement("component");
                xmlWriter.WriteElementString("name", component.Name);
                // Null or empty version and mode are left out rather than written as empty
                // elements; only the name element is always present.
                if (! string.IsNullOrEmpty(component.Version))
                {
                    xmlWriter.WriteElementString("version", component.Version);
                }
                if (! string.IsNullOrEmpty(component.Mode))
                {
                    xmlWriter.WriteElementString("mode", component.Mode);
                }
                xmlWriter.WriteEndElement();   // End of component
            }

            // Disk figures are bytes written as plain decimal text, e.g. 1073741824 for one
            // gibibyte.
            xmlWriter.WriteElementString("hosting-disk-usage", this.HostingDiskUsage.ToString());
            xmlWriter.WriteElementString("mail-disk-usage", this.MailDiskUsage.ToString());
            xmlWriter.WriteElementString("db-disk-usage", this.DbDiskUsage.ToString());

            // Counters keep their default of zero when never set, so zero is written, not an
            // absent element.
            xmlWriter.WriteElementString("domain-aliases", this.DomainAliases.ToString());
            xmlWriter.WriteElementString("mail-accounts", this.MailAccounts.ToString());
            xmlWriter.WriteElementString("web-users", this.WebUsers.ToString());
            xmlWriter.WriteElementString("maillists", this.Maillists.ToString());

            xmlWriter.WriteEndElement();   // End of resource-usage
        }
    }
}
