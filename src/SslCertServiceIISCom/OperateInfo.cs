using System;
using System.Net;

namespace SslCertServiceIISCom
{
    /// <summary>
    /// Holds the details of one operation on a site: type, site name, protocol, address, IP
    /// address, port and certificate hash. The constructor sets all of them at once. IpAddress and
    /// CertHash are public fields rather than properties, and Port is kept as a string.
    /// </summary>
    class OperateInfo
    {
        public string Type { get; set; }                     
        public string SiteName { get; set; }                 
        public string Protocol { get; set; }                 
        public string SiteAddr { get; set; }                
        public IPAddress IpAddress;
        public string Port { get; set; }                
        public string CertHash;

        /// <summary>
        /// Each argument is stored unchanged, with no checks.
        /// </summary>
        public OperateInfo(string type, string siteName, string protocol, string siteAddr, IPAddress ipAddress,
                           string port, string certHash)
        {
            this.Type = type;
            this.Protocol = protocol;
            this.SiteName = siteName;
            this.SiteAddr = siteAddr;
            this.Port = port;
            this.IpAddress = ipAddress;
            this.CertHash = certHash;
        }
    }
}
