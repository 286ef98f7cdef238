// Stand-in for IIS: a small replacement for Microsoft.Web.Administration, with only the members
// that SslCertServiceIISCom calls. It reads and writes IIS's own applicationHost.config layout in
// the current directory instead of talking to a running IIS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4,
    }

    public class ServerManager : IDisposable
    {
        private string configPath;
        private XDocument config;
        private List<Site> sites;

        /// <summary>
        /// applicationHost.config is read from the current directory on first use.
        /// </summary>
        public List<Site> Sites
        {
            get
            {
                if (sites == null)
                {
                    configPath = Path.Combine(Environment.CurrentDirectory, "applicationHost.config");
                    config = XDocument.Load(configPath);
                    sites = config.Root.Element("system.applicationHost").Element("sites").Elements("site")
                        .Select(element => new Site(element)).ToList();
                }
                return sites;
            }
        }

        /// <summary>
        /// Writes every site's bindings back to the file that was read.
        /// </summary>
        public void CommitChanges()
        {
            foreach (Site site in Sites)
            {
                site.SaveBindings();
            }
            config.Save(configPath);
        }

        /// <summary>
        /// Drops what was read; nothing else is held between calls.
        /// </summary>
        public void Dispose()
        {
            sites = null;
            config = null;
        }
    }

    public class Site
    {
        private readonly XElement element;

        internal Site(XElement element)
        {
            this.element = element;
            Name = (string)element.Attribute("name");
            // In this stub the state comes from the serverAutoStart attribute: only "false" means
            // stopped, and a missing attribute means started. Real IIS reports the site's actual
            // running state instead.
            State = (string)element.Attribute("serverAutoStart") == "false" ? ObjectState.Stopped : ObjectState.Started;
            Applications = element.Elements("application").Select(app => new Application(app)).ToList();
            Bindings = new BindingCollection();
            XElement bindings = element.Element("bindings");
            if (bindings != null)
            {
                foreach (XElement binding in bindings.Elements("binding"))
                {
                    Binding item = Bindings.CreateElement();
                    item.Protocol = (string)binding.Attribute("protocol");
                    item.BindingInformation = (string)binding.Attribute("bindingInformation");
                    string hash = (string)binding.Attribute("certificateHash");
                    if (!string.IsNullOrEmpty(hash))
                    {
                        item.CertificateHash = Enumerable.Range(0, hash.Length / 2)
                            .Select(i => Convert.ToByte(hash.Substring(i * 2, 2), 16)).ToArray();
                    }
                    Bindings.Add(item);
                }
            }
        }

        public string Name { get; private set; }

        public ObjectState State { get; private set; }

        public BindingCollection Bindings { get; private set; }

        public List<Application> Applications { get; private set; }

        /// <summary>
        /// In this stub, Start and Stop only change State, and CommitChanges writes nothing of it
        /// to the file. In IIS they start and stop the running site.
        /// </summary>
        public ObjectState Start()
        {
            State = ObjectState.Started;
            return State;
        }

        public ObjectState Stop()
        {
            State = ObjectState.Stopped;
            return State;
        }

        internal void SaveBindings()
        {
            XElement bindings = element.Element("bindings");
            if (bindings == null)
            {
                bindings = new XElement("bindings");
                element.Add(bindings);
            }
            bindings.ReplaceNodes(Bindings.Select(binding => new XElement("binding",
                new XAttribute("protocol", binding.Protocol),
                new XAttribute("bindingInformation", binding.BindingInformation),
                binding.CertificateHash == null ? null
                    : new XAttribute("certificateHash", BitConverter.ToString(binding.CertificateHash).Replace("-", "")))));
        }
    }

    public class Application
    {
        internal Application(XElement element)
        {
            VirtualDirectories = element.Elements("virtualDirectory")
                .Select(dir => new VirtualDirectory { PhysicalPath = (string)dir.Attribute("physicalPath") }).ToList();
        }

        public List<VirtualDirectory> VirtualDirectories { get; private set; }
    }

    public class VirtualDirectory
    {
        public string PhysicalPath { get; set; }
    }
}
