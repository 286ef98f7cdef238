// Stand-in for IIS: the site bindings of the Microsoft.Web.Administration replacement, with only
// the members that SslCertServiceIISCom calls.
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Web.Administration
{
    public class BindingCollection : IEnumerable<Binding>
    {
        private readonly List<Binding> bindings = new List<Binding>();

        public int Count
        {
            get { return bindings.Count; }
        }

        public Binding CreateElement()
        {
            return new Binding();
        }

        public Binding Add(Binding binding)
        {
            bindings.Add(binding);
            return binding;
        }

        public void Remove(Binding binding)
        {
            bindings.Remove(binding);
        }

        public IEnumerator<Binding> GetEnumerator()
        {
            return bindings.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Binding
    {
        public string Protocol { get; set; }

        /// <summary>
        /// "ip:port:host", where the ip is * for any address and an IPv6 one may stand in brackets.
        /// </summary>
        public string BindingInformation { get; set; }

        public byte[] CertificateHash { get; set; }

        public string Host
        {
            get { return BindingInformation.Substring(BindingInformation.LastIndexOf(':') + 1); }
        }

        public IPEndPoint EndPoint
        {
            get
            {
                string address = BindingInformation.Substring(0, BindingInformation.LastIndexOf(':'));
                int portStart = address.LastIndexOf(':');
                int port = int.Parse(address.Substring(portStart + 1));
                address = address.Substring(0, portStart).Trim('[', ']');
                return new IPEndPoint(address == "*" ? IPAddress.Any : IPAddress.Parse(address), port);
            }
        }
    }
}
