/*
 * Stand-in for Microsoft.Web.Administration, which configures IIS on Windows. CommitChanges
 * records each added site, with its certificate hash in hex, as a line in applicationHost.config
 * in the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Web.Administration
{
    public sealed class Site
    {
        public string Name { get; set; }

        public string BindingInformation { get; set; }

        public string PhysicalPath { get; set; }

        public bool ServerAutoStart { get; set; }

        internal byte[] CertificateHash { get; set; }
    }

    public sealed class SiteCollection : List<Site>
    {
        public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash)
        {
            var site = new Site { Name = name, BindingInformation = bindingInformation, PhysicalPath = physicalPath, CertificateHash = certificateHash };
            Add(site);
            return site;
        }
    }

    public sealed class ServerManager : IDisposable
    {
        public static readonly string ConfigurationPath = Path.Combine(Path.GetTempPath(), "applicationHost.config");

        public SiteCollection Sites { get; } = new SiteCollection();

        public void CommitChanges()
        {
            // Every call appends all sites again, unlike IIS's CommitChanges, which saves the
            // configuration instead of adding to it.
            foreach (var site in Sites)
            {
                File.AppendAllText(ConfigurationPath, $"site name=\"{site.Name}\" binding=\"{site.BindingInformation}\" physicalPath=\"{site.PhysicalPath}\" serverAutoStart=\"{site.ServerAutoStart}\" certificateHash=\"{BitConverter.ToString(site.CertificateHash).Replace("-", string.Empty).ToLowerInvariant()}\"{Environment.NewLine}");
            }
        }

        public void Dispose()
        {
        }
    }
}
