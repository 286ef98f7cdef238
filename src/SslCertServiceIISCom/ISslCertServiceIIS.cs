/*
 * Defines the COM contract for a certificate service on IIS, together with the status texts it
 * reports and a record for one site binding. StateCode holds the messages as shared strings. The
 * interface fixes dispatch identifiers so that late-bound COM clients can initialize, list sites,
 * bind certificates, read expiry and progress, and restore the web setup. SiteInfo gives its two
 * string fields fixed widths for marshaling.
 */
namespace SslCertServiceIISCom
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Net;
    using System.Net.NetworkInformation;
    using Microsoft.Web.Administration;  // from assembly "Microsoft.Web.administration" in gac folder
    using Newtonsoft.Json;

    // ComVisible 是设定 COM 接口可见。
    public class StateCode
    {
        /// <summary>
        /// These are mutable static fields, not constants, so any code can reassign a message at
        /// run time.
        /// </summary>
        public static string Undefined = "undefined";
        public static string Succeed = "succeed";
        public static string Failed = "failed";

        public static string CommunicateFailed = "communication failed";

        public static string InvalidParam = "invalid param";

        public static string PortNotUsing = "port is not listening.";
        public static string ProcessStopped = "process stopped.";
        public static string HttpInvalid = "invalid http site.";
        public static string WebServiceNotRunning = "web service is not running.";
        public static string InputSiteAddrConfilict = "input site addr confilict.";
        public static string MoreSiteConfuse = "more than one site directory configed, not support user assigned domain name.";

        public static string PortConflict = "port conflict.";

        public static string NoValidDomain = "no valid domain or no valid input domain.";

        public static string InvalidDomain = "invalid domain.";
        public static string TooManyDomain = "Too many domain names";
        public static string GetCertHashError = "Get CertHash error";
    }

    /// <summary>
    /// The Guid and the DispId values form the COM identity, so changing any of them breaks clients
    /// already built or scripted against them.
    /// </summary>
    [ComVisible(true)]
    [Guid("270F8A25-5348-4E09-AE96-167FA61D396C")]
    public interface ISslCertServiceIIS
    {
        [DispId(1)]
        uint GetStateCode();

        [DispId(2)]
        string GetStateMsg();

        /// <summary>
        /// Callers that omit the ports get 80 for HTTP and 443 for HTTPS.
        /// </summary>
        [DispId(3)]
        void Initialize(
            string serverAddr,
            uint siteHttpPort = 80,
            uint siteHttpsPort = 443);

        [DispId(4)]
        void UnInitialize();

        [DispId(5)]
        void GetSitesInfo(
            out string siteAddrs);

        [DispId(6)]
        void BindCertToSite(
            string siteList,
            uint certType);

        // windows may have more than one IIS version installed. we need specify which one we use. 
        [DispId(7)]
        string GetWebServiceRootPath();

        /// <summary>
        /// The expiry date comes back as three separate integers rather than as one date value.
        /// </summary>
        [DispId(8)]
        void GetCertExpireTime(
            out int year,
            out int month,
            out int day);

        [DispId(9)]
        void GetTaskStep(
            out uint taskStep);

        [DispId(10)]
        void RestoreWeb();
    }

    public struct SiteInfo
    {
        /// <summary>
        /// ByValTStr reserves a fixed buffer that includes the terminating null, so marshaling
        /// keeps at most 14 characters of siteAddr and 259 of siteDir.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string siteAddr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string siteDir;

        public uint port;

        public bool isHttps;

        public IPAddress siteIP;
    };
}
