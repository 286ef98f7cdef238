/*
 * Exposes to COM a service that gets an SSL certificate for the sites of the local IIS server and
 * binds it to them. Initialize opens a ServerManager and a native object through SslCertSrvCpp.
 * The list overload of GetSitesInfo scans the started sites and fills the shared site lists, the
 * default-site fields and the backup records. BindCertToSite uses what the last scan left to pick
 * sites and aliases, has the native object produce a PFX, installs it, rewrites the https
 * bindings, commits, restarts the sites and writes the backup XML. RestoreWeb later replaces the
 * https bindings with the ones in that XML. Errors reach the caller as a COMException, and the
 * message stays readable through GetStateMsg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.Administration;


namespace SslCertServiceIISCom
{
    /// <summary>
    /// With ClassInterfaceType.None, COM generates no class interface, so clients reach these
    /// members only through ISslCertServiceIIS.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class SslCertServiceIIS : ISslCertServiceIIS
    {
        #region constructor

        /// <summary>
        /// Fields get their values from their initializers. Initialize must run before any method
        /// that touches IISMgr or CppOid.
        /// </summary>
        public SslCertServiceIIS()
        {
        }

        /// <summary>
        /// The native object and the ServerManager are released only by UnInitialize, not here.
        /// </summary>
        ~SslCertServiceIIS()
        {

        }
        #endregion

        #region COM Public Method

        public uint GetStateCode()
        {
            return StateCodeCom;
        }

        /// <summary>
        /// Holds the message of the last exception passed through HandleComException. It is empty
        /// until then.
        /// </summary>
        public string GetStateMsg()
        {
            return StateMsg;
        }

        /// <summary>
        /// The ports are stored before the try block, so they hold the new values even if creating
        /// the manager or the native object fails.
        /// </summary>
        public void Initialize(string serverAddr, uint siteHttpPort = 80, uint siteHttpsPort = 443)
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            ServerAddr = serverAddr;
            SiteHttpPort = siteHttpPort;
            SiteHttpsPort = siteHttpsPort;
            try
            {
                // A repeat call first releases the manager and native object of the last one.
                UnInitialize();
                //Initialize IIS Service
                IISMgr = new ServerManager();

                // CreateObject writes the native handle into CppOid by reference. Zero means no
                // object, which is checked after GetWebServiceInfo has set the root path.
                SslCertSrvCpp.CreateObject(ref CppOid);
                GetWebServiceInfo();
                if (CppOid == 0)
                {
                    throw new Exception("SslCertSrvCpp.CreateObject failed");
                }
                // The native side returns its status as a pointer and a byte length. The bytes are
                // copied into managed memory and decoded with Encoding.Default.
                IntPtr msg = new IntPtr();
                int msgLen = 0;
                /////////////initialize/////////////////
                SslCertSrvCpp.Initialize(CppOid, serverAddr, siteHttpPort, siteHttpsPort, ref msg, ref msgLen);
                byte[] msgBytes = IntPtrToByteArray(msg, msgLen);
                string strResult = Encoding.Default.GetString(msgBytes);
                // Any text other than StateCode.Succeed is treated as the error and becomes the
                // exception message.
                if (strResult != StateCode.Succeed)
                {
                    throw new Exception(strResult);
                }
            }
            catch (Exception ex)
            {
                // The ServerManager created above stays open even when the native part fails,
                // until UnInitialize runs.
                HandleComException(ex);
            }
        }
        /// <summary>
        /// Clearing the handle and the manager makes a second call do nothing, and GetTaskStep
        /// falls back to the managed step.
        /// </summary>
        public void UnInitialize()
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            if (CppOid != 0)
            {
                SslCertSrvCpp.DestroyObject(CppOid);
                CppOid = 0;
            }
            if (IISMgr != null)
            {
                IISMgr.Dispose();
                IISMgr = null;
            }
        }

        /// <summary>
        /// This COM-facing overload runs the full scan, trims spaces from each host name, prints
        /// each one to the console and returns the list as JSON from DataConvert. An empty host,
        /// from a catch-all binding, stays in the list as an empty string.
        /// </summary>
        public void GetSitesInfo(out string sitesAddr)
        {
            sitesAddr = string.Empty;
            try
            {
                List<string> tmpSitesAddr = null;
                GetSitesInfo(out tmpSitesAddr);
                for (int i = 0; i < tmpSitesAddr.Count; i++)
                {
                    // Only the returned copy is trimmed. AllSitesInfo keeps the hosts exactly as
                    // IIS reports them.
                    tmpSitesAddr[i] = tmpSitesAddr[i].Trim(' ');
                    System.Console.WriteLine("siteAddr: {0}", tmpSitesAddr[i]);
                }
                sitesAddr = DataConvert.SitesAddrToJson(tmpSitesAddr);
            }
            catch (Exception ex)
            {
                HandleComException(ex);
            }
        }

        /// <summary>
        /// Needs a prior GetSitesInfo scan, since site selection, default addresses and the backup
        /// records all come from the lists it fills. CurTaskStep moves forward so GetTaskStep can
        /// report progress. If a step throws, the later steps are skipped and the step value stays
        /// at the last one reached. The certificate is fetched before ConfigCert because ConfigCert
        /// binds the CertHash that InstallCert sets.
        /// </summary>
        public void BindCertToSite(string siteList, uint certType)
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                // The out argument replaces SelSitesAddr with the parsed list.
                DataConvert.JsonToSitesAddr(siteList, out SelSitesAddr);
                // The file name is chosen from the list as parsed, before ConstructSelSiteInfo may
                // append aliases. CreateCertFilename reads the first entry, so an empty list
                // throws here.
                CreateCertFilename(SelSitesAddr);
                CertType = certType;

                // Can throw StateCode.InputSiteAddrConfilict or StateCode.TooManyDomain before any
                // certificate is requested.
                ConstructSelSiteInfo();

                CurTaskStep = TaskStep.ApplyCertIng;
                GetCertificate();
                CurTaskStep = TaskStep.ApplyCertCompleted;
                NSRunLog.RunLog.Info("complete: get certificate");
                NSRunLog.RunLog.Info("web service root: {0}", WebServiceRootDir);

                CurTaskStep = TaskStep.ConfigCertIng;    
                ConfigCert();
                CurTaskStep = TaskStep.ConfigCertCompleted;
                NSRunLog.RunLog.Info("complete: config certificate");

                // Restarts the started sites in Sites, so the committed bindings take effect.
                ApplyConfig();
                NSRunLog.RunLog.Info("complete: apply config");
                // Runs only after the bindings are committed and the sites restarted. The records
                // it writes come from the scan, so they describe the https bindings as they were
                // before this call.
                BackupWeb();
                NSRunLog.RunLog.Info("complete: backup config");
            }
            catch (Exception ex)
            {
                NSRunLog.RunLog.Error("{0}.{1} exception: {2}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                HandleComException(ex);
            }
        }


        /// <summary>
        /// The backup file lies under the process directory and must already exist with a config
        /// root element, or Load throws or root is null. XmlResolver is null so no external
        /// resources are fetched while loading. RemoveAll drops the previous records, so the file
        /// holds only the last scan.
        /// </summary>
        private void BackupWeb()
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            string webBackupXml = NSPathTool.PathTool.GetCurProcessDir() + "Config\\Backup\\Backup.xml";

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null;
            doc.Load(webBackupXml);
            System.Xml.XmlNode root = doc.SelectSingleNode("/config");

            root.RemoveAll();
            foreach (OperateInfo oi in OperatesInfo)
            {
                // Each record becomes one operate element. RestoreWeb reads back site, siteAddr,
                // ipAddr and certHash. Type, protocol and port are written only for reference.
                System.Xml.XmlElement opElement = doc.CreateElement("operate");
                opElement.SetAttribute("type", oi.Type);
                opElement.SetAttribute("site", oi.SiteName);
                opElement.SetAttribute("protocol", oi.Protocol);
                opElement.SetAttribute("siteAddr", oi.SiteAddr);
                opElement.SetAttribute("ipAddr", oi.IpAddress.ToString());
                opElement.SetAttribute("port", oi.Port);
                opElement.SetAttribute("certHash", oi.CertHash);
                root.AppendChild(opElement);
            }
            doc.Save(webBackupXml);
        }

        public string GetWebServiceRootPath()
        {
            return WebServiceRootDir;
        }
        /// <summary>
        /// The date comes from the certificate's NotAfter, set in InstallCert. Before any install,
        /// CertExpireTime is default(DateTime), which reports year 1, month 1, day 1.
        /// </summary>
        public void GetCertExpireTime(out int year, out int month, out int day)
        {
            year = this.CertExpireTime.Year;
            month = this.CertExpireTime.Month;
            day = this.CertExpireTime.Day;
        }
        /// <summary>
        /// Without a native object only the managed step is reported. Otherwise the native step is
        /// read, and the larger of it and (uint)CurTaskStep wins, so a native value below the
        /// managed step never makes progress appear to go backwards.
        /// </summary>
        public void GetTaskStep(out uint taskStep)
        {
            taskStep = 0;
            if (CppOid == 0)
            {
                taskStep = (uint)CurTaskStep;
                return;
            }
            SslCertSrvCpp.GetTaskStep(CppOid, ref taskStep);
            if (taskStep < (uint)CurTaskStep)
            {
                taskStep = (uint)CurTaskStep;
            }
        }
        /// <summary>
        /// Works in two phases. The first removes every https binding on SiteHttpsPort from the
        /// started sites. The second re-adds the bindings recorded in the backup XML, then commits
        /// and restarts. It relies on IISMgr from Initialize, and on Sites from a scan for the
        /// restart.
        /// </summary>
        public void RestoreWeb()
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                foreach (Site site in IISMgr.Sites)
                {
                    if (site.State != ObjectState.Started)
                    {
                        continue;
                    }
                    // Hosts are collected first and removed afterwards, so site.Bindings is not
                    // changed while this loop enumerates it. RemoveHttpsBinding removes one
                    // binding per call, so each collected host gets its own call.
                    List<string> removeAddress = new List<string>();
                    foreach (Binding binding in site.Bindings)
                    {
                        // Https bindings on other ports, and all http bindings, are left in place.
                        if ("https" == binding.Protocol && SiteHttpsPort == binding.EndPoint.Port) 
                        {
                            removeAddress.Add(binding.Host);
                            NSRunLog.RunLog.Trace("Remove {0}, ip:{1}", binding.Host, binding.EndPoint.Address.ToString());
                        }
                    }
                    foreach (string addr in removeAddress)
                    {
                        this.RemoveHttpsBinding(site.Bindings, addr);
                    }
                }
                NSRunLog.RunLog.Trace("Remove all https sites success!");
                {
                    string curProcessPath = NSPathTool.PathTool.GetCurProcessDir();
                    {
                        string webBackupXml = curProcessPath + "Config\\Backup\\Backup.xml";
                        {
                            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                            doc.XmlResolver = null;
                            doc.Load(webBackupXml);
                            {
                                System.Xml.XmlNode root = doc.SelectSingleNode("/config");
                                {
                                    System.Xml.XmlNodeList opNodeList = root.ChildNodes;
                                    {
                                        // Each record is re-added to the first started site with
                                        // the same name. A record whose site no longer exists or
                                        // is stopped is skipped without an error.
                                        foreach (System.Xml.XmlNode opNode in opNodeList)
                                        {
                                            string site = ((System.Xml.XmlElement)opNode).GetAttribute("site");
                                            string siteAddr = ((System.Xml.XmlElement)opNode).GetAttribute("siteAddr");
                                            string ipAddr = ((System.Xml.XmlElement)opNode).GetAttribute("ipAddr");
                                            string certHash = ((System.Xml.XmlElement)opNode).GetAttribute("certHash");
                                            byte[] certHashBytes = null;

                                            // The hash was saved by GetSitesInfo as
                                            // comma-separated decimal bytes, which byte.Parse
                                            // reads back. An empty attribute comes from a
                                            // catch-all https binding with no certificate. It is
                                            // restored with a null hash.
                                            if (certHash != string.Empty)
                                            {
                                                string[] strArray = certHash.Split(',');
                                                // For example, the attribute "10,255" becomes the
                                                // bytes {10, 255}. A value that is not a list of
                                                // numbers from 0 to 255 makes byte.Parse throw, and
                                                // the restore fails before anything is committed.
                                                certHashBytes = Array.ConvertAll(strArray, s => byte.Parse(s));
                                            }

                                            foreach (Site iisSite in IISMgr.Sites)
                                            {
                                                if (iisSite.State != ObjectState.Started)
                                                {
                                                    continue;
                                                }
                                                if (iisSite.Name != site)
                                                {
                                                    continue;
                                                }
                                                AddHttpsBind(iisSite.Bindings, siteAddr, ipAddr, certHashBytes);
                                                NSRunLog.RunLog.Trace("Restore {0}, ip:{1}", siteAddr, ipAddr);
                                                break;
                                            }
                                        }

                                        // A failed commit saves none of the removals and
                                        // re-additions, so it fails the restore before the sites
                                        // are restarted.
                                        IISMgr.CommitChanges();

                                        // Restarts only the started sites that the last scan put
                                        // in Sites.
                                        ApplyConfig();
                                        NSRunLog.RunLog.Trace("Restore success");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NSRunLog.RunLog.Error("{0}.{1} exception: {2}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                HandleComException(ex);
            }
        }
        #endregion

        #region private method
        
        /// <summary>
        /// Never returns: it records the message in StateMsg and throws a COMException that carries
        /// only that message, so the original exception type does not reach COM callers.
        /// </summary>
        private void HandleComException(Exception ex) 
        {
            StateMsg = ex.Message;
            throw new COMException(ex.Message); 
        }

        /// <summary>
        /// Resets the scan results, apart from Sites, and walks the started sites. Only http and
        /// https bindings on SiteHttpPort or SiteHttpsPort are kept. Https bindings on the https
        /// port become backup records. Each new host becomes a SiteInfo. Catch-all bindings, those
        /// with an empty host, become the default candidates that later decide where an address
        /// without its own binding goes.
        /// </summary>
        public void GetSitesInfo(out List<string> siteAddrs)
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            siteAddrs = new List<string>();
            try
            {
                AllSitesInfo.Clear();
                DefaultSite = null;
                OperatesInfo.Clear();
                DefaultSiteIP.Clear();
                DefaultSiteInfo.Clear();
                foreach (Site site in IISMgr.Sites)
                {
                    if (site.State != ObjectState.Started)
                    {
                        continue;
                    }
                    foreach (Binding binding in site.Bindings)
                    {
                        if (binding.Protocol != "http" && binding.Protocol != "https")
                        {
                            continue;
                        }
                        /*
                         * 多个端口 选择80还是443
                        */
                        if (binding.EndPoint.Port != SiteHttpPort && binding.EndPoint.Port != SiteHttpsPort)
                        {
                            // For example, with the default ports an http binding on 8080 is
                            // ignored.
                            continue;
                        }
                        if (binding.Protocol == "https" && binding.EndPoint.Port == SiteHttpsPort)
                        {
                            NSRunLog.RunLog.Trace("Ready get certHash of site address {0}", binding.Host);
                            string certHash = string.Empty;
                            if (binding.CertificateHash != null)
                            {
                                // The hash bytes are stored as comma-separated decimals, for
                                // example {0x0A, 0xFF} becomes "10,255", the form RestoreWeb
                                // parses back.
                                certHash = string.Join(",", Array.ConvertAll<byte, string>(binding.CertificateHash, Convert.ToString));
                                

                                NSRunLog.RunLog.Trace("Get certHash finish.{0}", certHash);
                            }
                            else if (binding.Host == string.Empty)
                            {
                                NSRunLog.RunLog.Trace("CertHash is null!");
                            }
                            else
                            {
                                // A named https binding without a certificate hash aborts the
                                // whole scan, leaving the lists partly filled.
                                throw new Exception(StateCode.GetCertHashError);
                            }
                            // The record keeps the binding's own address and port, so RestoreWeb
                            // can rebuild the binding as it was.
                            OperatesInfo.Add(new OperateInfo("addSite", site.Name, "https", binding.Host, binding.EndPoint.Address, binding.EndPoint.Port.ToString(), certHash));
                        }

                        /*
                         * 增加 /
                        */
                        string siteDir = site.Applications[0].VirtualDirectories[0].PhysicalPath + "\\";
                        // Environment variables in the physical path are expanded, so
                        // %SystemDrive%\inetpub\wwwroot\ becomes C:\inetpub\wwwroot\ on a C:
                        // system drive. Applications[0] and VirtualDirectories[0] throw on a site
                        // without them.
                        siteDir = Environment.ExpandEnvironmentVariables(siteDir);
                        //获取site的绑定信息，前几个先放到集合里，
                        if (siteAddrs.IndexOf(binding.Host) == -1)
                        {
                            // The returned list holds each host once, in scan order. A site is
                            // added to Sites when it brings a host not yet seen in this scan.
                            siteAddrs.Add(binding.Host);
                            Sites.Add(site);
                        }
                        
                        // The first binding seen for a host decides its port and isHttps. For
                        // example, with http:80:a.com listed before https:443:a.com, the entry
                        // gets port 80 and isHttps false. Empty hosts skip this check, so every
                        // catch-all binding gets its own entry.
                        if (!IsExistSiteInfo(binding.Host) || binding.Host == string.Empty)
                        {
                            SiteInfo siteInfo = new SiteInfo();

                            siteInfo.siteAddr = binding.Host;
                            siteInfo.siteDir = siteDir;
                            siteInfo.port = (uint)binding.EndPoint.Port;
                            siteInfo.isHttps = binding.Protocol == "https";
                            NSRunLog.RunLog.Trace("ip address is {0}",binding.EndPoint.Address.ToString());
                            siteInfo.siteIP = binding.EndPoint.Address;
                            AllSitesInfo.Add(siteInfo);
                            if (binding.Host == string.Empty)
                            {
                                // A catch-all https binding without a certificate is recorded in
                                // AllSitesInfo but is never a default candidate.
                                if (binding.Protocol == "https" && binding.CertificateHash == null)
                                { }
                                else
                                {
                                    // Each qualifying catch-all binding overwrites DefaultSite, so
                                    // the last one in scan order wins. Its address and SiteInfo
                                    // are added to the parallel default lists.
                                    DefaultSite = site;
                                    DefaultSiteIP.Add(siteInfo.siteIP);
                                    DefaultSiteInfo.Add(siteInfo);
                                }
                            }

                            

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Compares hosts exactly and case-sensitively. An empty string matches the entry of any
        /// catch-all binding.
        /// </summary>
        private bool IsExistSiteInfo(string siteAddr)
        {
            foreach (SiteInfo siteInfo in AllSitesInfo)
            {
                if (siteInfo.siteAddr == siteAddr)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// For each selected address, picks the owning site and the address to listen on. It then
        /// swaps the old https binding of that host for one carrying the new CertHash. All edits
        /// stay inside the ServerManager until the single CommitChanges at the end, so an exception
        /// earlier in the loop saves none of them.
        /// </summary>
        private void ConfigCert()
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                foreach (string siteAddr in SelSitesAddr)
                {
                    // When neither a binding nor a default site matches, curSite is null and the
                    // binding loop below throws NullReferenceException.
                    Site curSite = GetMatchSite(siteAddr);
                    // Hostname2ip returns an empty string when the name does not resolve. Such a
                    // name starts from the wildcard address, which a binding of the host below
                    // may still override.
                    IPAddress curSiteAddr;
                    if (!IPAddress.TryParse(Hostname2ip(siteAddr), out curSiteAddr))
                    {
                        curSiteAddr = IPAddress.Parse(SiteIPDefaultValue);
                    }

                    bool IsEqualDefaultIP = false;
                    foreach (IPAddress Ip in DefaultSiteIP)
                    {
                        if (Ip.Equals(curSiteAddr))
                        {
                            IsEqualDefaultIP = false;
                            break;
                        }
                        else if (Ip.Equals(IPAddress.Parse(SiteIPDefaultValue)))
                        {
                            IsEqualDefaultIP = true;
                        }
                    }
                    if (IsEqualDefaultIP)
                    {
                        curSiteAddr = IPAddress.Parse(SiteIPDefaultValue);
                    }
                    foreach (Binding binding in curSite.Bindings)
                    {
                        NSRunLog.RunLog.Trace("{0}", siteAddr);
                        string siteAddrAlias = CreateSiteAddrAlias(siteAddr);
                        if ((binding.Host == siteAddr || siteAddrAlias == binding.Host)
                            && binding.Protocol == "http" && binding.EndPoint.Port == SiteHttpPort)
                        {
                            curSiteAddr = binding.EndPoint.Address;
                            continue;
                        }
                        if ((binding.Host == siteAddr || siteAddrAlias == binding.Host)
                            && binding.Protocol == "https" && binding.EndPoint.Port == SiteHttpsPort)
                            {
                                NSRunLog.RunLog.Trace("Have https");
                                curSiteAddr = binding.EndPoint.Address;
                                break;
                            }
                    }
                    {
                        // Only a host found in the scan can have an https binding to replace.
                        // RemoveHttpsBinding matches the exact host, not the alias.
                        if (IsExistSiteInfo(siteAddr))
                            RemoveHttpsBinding(curSite.Bindings, siteAddr);
                        AddHttpsBind(curSite.Bindings, siteAddr, curSiteAddr.ToString(), CertHash);
                    }
                }
                LogCurBindings();
                IISMgr.CommitChanges();
            }
            catch (Exception ex)
            {
                NSRunLog.RunLog.Error("{0}.{1}, exception:  {2}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw;
            }
        }

        private Site GetMatchSite(string siteAddr)
        {
            Site matchSite = null;
            string siteIP = Hostname2ip(siteAddr);
            bool isFind = false;
            foreach (Site site in IISMgr.Sites)
            {
                if (site.State != ObjectState.Started)
                {
                    continue;
                }
                if (site.Bindings.Count == 0)
                {
                    continue;
                }
                foreach (Binding binding in site.Bindings)
                {
                    if (binding.Protocol != "http" && binding.Protocol != "https")
                    {
                        continue;
                    }
                    if (binding.EndPoint.Port != SiteHttpPort && binding.EndPoint.Port != SiteHttpsPort)
                    {
                        continue;
                    }
                    if (binding.Host == siteAddr || CreateSiteAddrAlias(siteAddr) == binding.Host)
                    {
                        isFind = true;
                        matchSite = site;
                        break;
                    }
                    if (binding.EndPoint.Address.ToString() == SiteIPDefaultValue || binding.EndPoint.Address.ToString() == siteIP)
                    {
                        if (binding.Host == string.Empty)
                        {
                            matchSite = site;
                        }
                    }
                }
                if (isFind)
                {
                    break;
                }
            }
            if (matchSite == null)
            {
                matchSite = DefaultSite;
            }
            return matchSite;
        }

        /// <summary>
        /// Each binding is logged in IIS's address:port:host form, for example *:443:a.com.
        /// </summary>
        private void LogCurBindings()
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            foreach (Site site in IISMgr.Sites)
            {
                if (site.State != ObjectState.Started)
                {
                    continue;
                }
                if (site.Bindings.Count == 0)
                {
                    continue;
                }
                foreach (Binding binding in site.Bindings)
                {
                    NSRunLog.RunLog.Info(binding.BindingInformation);
                }
            }
        }

        private string CreateSiteAddrAlias(string siteAddr)
        {
            string siteAlias;
            if (siteAddr.IndexOf("www.") == 0 || siteAddr.IndexOf("WWW.") == 0)
                siteAlias = siteAddr.Substring(4, siteAddr.Length - 4);
            else
                siteAlias = "www." + siteAddr;
            return siteAlias;
        }

        /// <summary>
        /// True when the scan holds either the address or its www alias.
        /// </summary>
        private bool IsExistSiteAddrOrAliasInSitesInfo(string siteAddr)
        {
            string siteAlias = CreateSiteAddrAlias(siteAddr);
            foreach (SiteInfo siteInfo in AllSitesInfo)
            {
                if (siteInfo.siteAddr == siteAddr || siteInfo.siteAddr == siteAlias)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Re-runs the full scan to rebuild the shared lists and discards the returned host list.
        /// </summary>
        private void RefreshHttpSitesInfo()
        {
            List<string> tmpSitesAddr;
            GetSitesInfo(out tmpSitesAddr);
        }


        /// <summary>
        /// Loads the PFX that GetCertificate wrote into the machine key set, exportable and
        /// persisted, so IIS can use the private key after this process ends. CertHash receives the
        /// SHA-1 hash from GetCertHash that ConfigCert binds. The rest of the PFX is filed as chain
        /// certificates.
        /// </summary>
        private void InstallCert()
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                //pfx格式 两种状态,加载密钥和不加载密钥
                /*
                 * 通过不加载密钥可将pfx中的根证书、中间证书放入certutil -store Root  ．certutil -store CA
                 * 加载密钥可将P7B文件中私钥和证书放入certutil -store My  ．
                 * 
                */
                X509Certificate2 cert = new X509Certificate2(PfxPath, SslCertPswd, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable |X509KeyStorageFlags.PersistKeySet);
                CertHash = cert.GetCertHash();

                CertExpireTime = cert.NotAfter;
                NSRunLog.RunLog.Info("cert expire time: year: {0}, month: {1}, day: {2}", CertExpireTime.Year, CertExpireTime.Month, CertExpireTime.Day);

                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // Removing before adding ensures the copy in LocalMachine\My is the one just
                // loaded, with its persisted key.
                store.Remove(cert);
                store.Add(cert);
                store.Close();

                X509Certificate2Collection certChain = new X509Certificate2Collection();
                certChain.Import(PfxPath, SslCertPswd, X509KeyStorageFlags.PersistKeySet);
                foreach (X509Certificate2 chainCert in certChain)
                {
                    // The leaf is recognised by serial number and skipped, since it is already in
                    // My.
                    if (chainCert.SerialNumber == cert.SerialNumber)
                    {
                        continue;
                    }
                    // Self-issued certificates, where Issuer equals Subject, go to the trusted
                    // Root store. All others go to the intermediate CA store.
                    if (chainCert.Issuer == chainCert.Subject)
                    {
                        store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(chainCert);
                        store.Close();
                    }
                    else
                    {
                        store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(chainCert);
                        store.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Stops and starts each started site in Sites so it reloads its bindings. Sites that are
        /// not running are left stopped.
        /// </summary>
        private void ApplyConfig()
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                foreach (Site site in Sites)
                {
                    if (site.State == ObjectState.Started)
                    {
                        site.Stop();
                        site.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Stops every site in Sites regardless of its current state.
        /// </summary>
        private void StopSite()
        {
            try
            {
                foreach (Site site in Sites)
                {
                    site.Stop();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Starts every site in Sites regardless of its current state.
        /// </summary>
        private void StartSite()
        {
            try
            {
                foreach (Site site in Sites)
                {
                    site.Start();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The root path is fixed to the IIS inetsrv directory. GetWebServiceRootPath returns it
        /// and BindCertToSite logs it.
        /// </summary>
        private void GetWebServiceInfo()
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                WebServiceRootDir = "C:\\Windows\\System32\\inetsrv\\";

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// An IP literal is returned in its normalised text. A name is resolved through DNS and the
        /// first address returned, which may be IPv6. Any failure, such as an unknown name, gives
        /// an empty string, which callers treat as matching no address.
        /// </summary>
        private string Hostname2ip(string hostname)
        {
            try
            {
                IPAddress ip;
                if (IPAddress.TryParse(hostname, out ip))
                {
                    return ip.ToString();
                }
                return Dns.GetHostEntry(hostname).AddressList[0].ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds SelSitesInfo from SelSitesAddr in four passes. First, addresses without their own
        /// binding must be placeable on a default site. Second, www aliases that resolve like their
        /// address are collected. Third, counts are checked and the aliases appended. Fourth, each
        /// address gets a SiteInfo. It depends on the lists from the last scan and calls the native
        /// object, so CppOid must be live.
        /// </summary>
        private void ConstructSelSiteInfo()
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            SelSitesInfo.Clear();
            if (IsContainInputSiteAddr(SelSitesAddr))
            {
                // An address without its own binding is allowed only if IsSupportInputSiteAddr
                // holds and the address resolves to an IP in DefaultSiteIP, or DefaultSiteIP holds
                // 0.0.0.0.
                if (!IsSupportInputSiteAddr())
                {
                    throw new Exception(StateCode.InputSiteAddrConfilict);
                }
                foreach (string addr in SelSitesAddr)
                {
                    if (!IsExistSiteInfo(addr))
                    {
                        string addrip = Hostname2ip(addr);
                        bool IpFindResult = false;
                        foreach (IPAddress Ip in DefaultSiteIP)
                        {
                            NSRunLog.RunLog.Trace("default ip :{0}.  siteAddr {1} ip :{2}", Ip.ToString(), addr, addrip);
                            if (Ip.Equals(IPAddress.Parse(SiteIPDefaultValue)) || addrip.Equals(Ip.ToString()))
                            {
                                IpFindResult = true;
                                break;
                            }
                        }
                        if (!IpFindResult)
                        {
                            throw new Exception(StateCode.InputSiteAddrConfilict);
                        }
                    }
                }
            }
            // Works on a snapshot of the selected addresses, so aliases found here are never
            // expanded in turn.
            List<string> FindDomainName= new List<string>(SelSitesAddr);

            #region WithAlias
            string SiteAddrAlias;
            bool IsIpFind;
            List<string> AliasSitesAddr = new List<string>();
            // 寻址
            foreach (string SiteAddr in FindDomainName)
            {   
                // An empty address, the catch-all host, gets no alias.
                if (SiteAddr == string.Empty)
                {
                    continue;
                }
                SiteAddrAlias = CreateSiteAddrAlias(SiteAddr);
                // An alias is taken only when the scan does not already hold it, the native object
                // reports both names on the same IP, input addresses are supported, the alias's IP
                // fits a default address or the wildcard, and the user did not select it already.
                if (!IsExistSiteInfo(SiteAddrAlias) && SslCertSrvCpp.IsSiteAddrHaveSameIP(SiteAddr, SiteAddrAlias) && IsSupportInputSiteAddr())
                {
                    //通过求,domain ip
                    NSRunLog.RunLog.Trace("alias ip :{0}", SiteAddrAlias);
                    string AliasSiteAddrIp = Hostname2ip(SiteAddrAlias);
                    IsIpFind = false;
                    foreach (IPAddress Ip in DefaultSiteIP)
                    {
                        NSRunLog.RunLog.Trace("default ip :{0}.  alias ip :{1}", Ip.ToString(), AliasSiteAddrIp);
                        if (Ip.Equals(IPAddress.Parse(SiteIPDefaultValue)) || AliasSiteAddrIp.Equals(Ip.ToString()))
                        {
                            IsIpFind = true;
                            break;
                        }
                    }
                    if (IsIpFind && SelSitesAddr.IndexOf(SiteAddrAlias) == -1)
                    {
                        AliasSitesAddr.Add(SiteAddrAlias);
                    }
                }
            }
            // The limit applies first to the user's own addresses, so more than MaxSitesCount of
            // them fails before aliases are counted.
            if (SelSitesAddr.Count > MaxSitesCount)
            {
                throw new Exception(StateCode.TooManyDomain);
            }
            // Aliases are added all or none. For example, with 15 selected addresses and 6 aliases
            // the total of 21 is over 20, so no alias is added.
            if (SelSitesAddr.Count + AliasSitesAddr.Count <= MaxSitesCount)
            {
                foreach (string AliasSiteAddr in AliasSitesAddr)
                {
                    SelSitesAddr.Add(AliasSiteAddr);
                }
            }
            #endregion
            {
                SiteInfo curSiteInfo;
                foreach (string addr in SelSitesAddr)
                {
                    if (!IsExistSiteInfo(addr))//找不到 want
                    {
                        curSiteInfo = new SiteInfo();
                        bool IpFindResult = false;
                        string addrip = Hostname2ip(addr);
                        if (!IpFindResult)
                        {
                            foreach (SiteInfo si in DefaultSiteInfo)
                            {
                                if (si.siteIP.Equals(IPAddress.Parse(SiteIPDefaultValue)) || addrip.Equals(si.siteIP.ToString()))
                                {
                                    curSiteInfo = si;
                                    curSiteInfo.siteAddr = addr;
                                    string addrAlias = CreateSiteAddrAlias(curSiteInfo.siteAddr);
                                    string tmpAddrip = Hostname2ip(addrAlias);
                                    // If the www alias is already bound and resolves to the same
                                    // IP, the alias's directory is used instead of the default
                                    // site's.
                                    foreach (SiteInfo tmpSite in AllSitesInfo)
                                    {
                                        if (tmpSite.siteAddr == addrAlias && addrip == tmpAddrip)
                                        {
                                            curSiteInfo.siteDir = tmpSite.siteDir;
                                            break;
                                        }
                                    }

                                    SelSitesInfo.Add(curSiteInfo);
                                    break;
                                }
                            }

                        }

                    }
                    else
                    {
                        // A scanned address reuses its first AllSitesInfo entry as is.
                        foreach (SiteInfo site in AllSitesInfo)
                        {
                            if (site.siteAddr == addr)
                            {
                                SelSitesInfo.Add(site);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands the selected sites, web server kind, wildcard address, password, file name and
        /// certificate type to the native object, then asks it for the certificate. The status is
        /// checked before the PFX bytes are used. The bytes are saved next to the application and
        /// installed, which sets CertHash and CertExpireTime.
        /// </summary>
        private void GetCertificate()
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                IntPtr pfx = new IntPtr();
                int pfxLen = 0;
                IntPtr stateCode = new IntPtr();
                int stateCodeLen = 0;
                string listSiteInfo = DataConvert.SitesInfoToJson(SelSitesInfo);
                // Backslashes in the JSON become forward slashes, so a directory such as
                // C:\inetpub\wwwroot\ is sent as C:/inetpub/wwwroot/.
                listSiteInfo = NSPathTool.PathTool.BackSlash2Slash(listSiteInfo);
                SslCertSrvCpp.PrepareSitesInfo(CppOid, listSiteInfo);
                SslCertSrvCpp.PrepareWebServiceInfo(CppOid, "iis", SiteIPDefaultValue);
                SslCertSrvCpp.PrepareCertInfo(CppOid, SslCertPswd, CertFilename, CertType);
                SslCertSrvCpp.GetCertificate(CppOid, ref pfx, ref pfxLen, ref stateCode, ref stateCodeLen);
                byte[] stateCodeArray = IntPtrToByteArray(stateCode, stateCodeLen);
                string strStateCode = Encoding.Default.GetString(stateCodeArray);
                if (strStateCode != StateCode.Succeed)
                {
                    throw new Exception(strStateCode);
                }

                byte[] pfxBytes = IntPtrToByteArray(pfx, pfxLen);

                // PfxPath must be set here, because InstallCert reads the file from it.
                PfxPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + CertFilename + ".pfx";

                //将流写入到文件中
                System.IO.FileStream stm = new System.IO.FileStream(PfxPath, System.IO.FileMode.Create);
                // FileMode.Create overwrites an earlier PFX of the same name.
                stm.Write(pfxBytes, 0, pfxLen);
                stm.Close();

                string crtPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + CertFilename + ".crt";
                string chainCrtPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + CertFilename + ".chain.crt";
                // Any .crt and .chain.crt files with the same base name are deleted, so only the
                // PFX remains next to the application.
                NSFileManager.FileManager.DeleteFile(crtPath);
                NSFileManager.FileManager.DeleteFile(chainCrtPath);

                InstallCert();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// A single non-empty address names the file after itself, so ["a.com"] gives a.com.pfx.
        /// Several addresses, or only the catch-all host, use the fixed name instead.
        /// </summary>
        private void CreateCertFilename(List<string> siteAddrs)
        {
            string domain = siteAddrs[0];
            if (siteAddrs.Count == 1 && domain != "")
            {
                CertFilename = domain;
            }
            else
            {
                CertFilename = "VelmevelSSLCertificate";
            }
        }

        /// <summary>
        /// Creates an auth folder under the site directory and picks a random numeric .txt name,
        /// stored in VerifyResFileName for CreateVerifyResUrl. For example, C:\site with 12345
        /// gives C:\site\auth\12345.txt. This must run before the URL is built.
        /// </summary>
        private string CreateVerifyResLocalPath(string siteDir)
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            string localPathFileName = siteDir + "\\auth\\";
            System.IO.Directory.CreateDirectory(localPathFileName);
            Random rand = new Random();
            VerifyResFileName = string.Format("{0}", rand.Next());
            VerifyResFileName += ".txt";
            localPathFileName += VerifyResFileName;
            return localPathFileName;
        }

        private string CreateVerifyResUrl(string siteAddr)
        {
            NSRunLog.RunLog.Trace("{0}.{1}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            //根据站点绑定信息,构造验证文件访问url
            string url = string.Empty;
            try
            {
                bool isHttp = false;
                int port = 80;
                foreach (Site s in IISMgr.Sites)
                {
                    if (s.State != ObjectState.Started)
                    {
                        continue;
                    }
                    foreach (Binding bind in s.Bindings)
                    {
                        if (bind.Protocol.Equals("http"))
                        {
                            port = bind.EndPoint.Port;
                            isHttp = true;
                        }
                    }
                }
                if (!isHttp)
                {
                    throw new Exception(StateCode.HttpInvalid);
                }
                if (port != 80)
                {
                    string portStr = string.Format("{0}", port);
                    url = "http://" + siteAddr + ":" + portStr + "/auth/" + VerifyResFileName;
                }
                else
                {
                    url = "http://" + siteAddr + "/auth/" + VerifyResFileName;
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return url;

        }

        /// <summary>
        /// Only siteAddr and siteDir are copied into the result; its other fields keep their
        /// defaults. When nothing matches, the result is a fresh SiteInfo and the method returns
        /// false.
        /// </summary>
        bool FindSiteInfo(string siteAddr, out SiteInfo siteInfo)
        {
            bool isFind = false;
            siteInfo = new SiteInfo();
            foreach (SiteInfo tmpSiteInfo in AllSitesInfo)
            {
                if (tmpSiteInfo.siteAddr == siteAddr)
                {
                    isFind = true;
                    siteInfo.siteAddr = tmpSiteInfo.siteAddr;
                    siteInfo.siteDir = tmpSiteInfo.siteDir;
                    break;
                }
            }
            return isFind;
        }

        /// <summary>
        /// Compares every scanned entry's directory with that of the first entry of the argument,
        /// which callers pass as AllSitesInfo. An empty argument throws, so the caller checks Count
        /// first.
        /// </summary>
        bool IsMultiSiteDir(ref List<SiteInfo> sitesInfo)
        {
            bool isMultiSiteDir = false;
            string curSiteDir = sitesInfo[0].siteDir;
            foreach (SiteInfo tmpSiteInfo in AllSitesInfo)
            {
                if (tmpSiteInfo.siteDir != curSiteDir)
                {
                    isMultiSiteDir = true;
                    break;
                }
            }
            return isMultiSiteDir;
        }

        /// <summary>
        /// Returns true as soon as one scanned entry has a non-empty host.
        /// </summary>
        bool IsExistDefaultHostName(ref List<SiteInfo> sitesInfo)
        {
            bool isExistDefaultHostName = false;
            foreach (SiteInfo tmpSiteInfo in AllSitesInfo)
            {
                if (tmpSiteInfo.siteAddr != "")
                {
                    isExistDefaultHostName = true;
                    break;
                }
            }
            return isExistDefaultHostName;
        }

        /// <summary>
        /// Collects the selected addresses that the scan does not hold, that is, names typed in
        /// without a binding of their own.
        /// </summary>
        void GetInputSitesAddr(out List<string> sitesAddr)
        {
            sitesAddr = new List<string>();
            foreach (string siteAddr in SelSitesAddr)
            {
                if (!IsExistSiteInfo(siteAddr))
                {
                    sitesAddr.Add(siteAddr);
                }
            }
        }

        /// <summary>
        /// True when at least one address lacks its own binding. An empty list gives false.
        /// </summary>
        bool IsContainInputSiteAddr(List<string> sitesAddrs)
        {
            foreach (string siteAddr in sitesAddrs)
            {
                if (!IsExistSiteInfo(siteAddr))
                {
                    return true;
                }
            }
            return false;
        }

        void GetInputSiteAddr(out List<string> inputSitesAddrs)
        {
            inputSitesAddrs = new List<string>();
            foreach (string siteAddr in SelSitesAddr)
            {
                if (!IsExistSiteInfo(siteAddr))
                {
                    inputSitesAddrs.Add(siteAddr);
                }
            }
        }


        /// <summary>
        /// When the scanned sites span more than one directory, each address without a binding must
        /// have its www alias bound in the scan, with the native object reporting both on the same
        /// IP, and must resolve to a default address or the wildcard. In every case a DefaultSite
        /// must exist. For example, with one directory and no catch-all binding the result is
        /// false.
        /// </summary>
        bool IsSupportInputSiteAddr()
        {
            SiteInfo siteInfo;
            if ((AllSitesInfo.Count > 0) && IsMultiSiteDir(ref AllSitesInfo))
            {
                List<string> inputSiteAddrs;
                GetInputSiteAddr(out inputSiteAddrs);
                foreach (string siteAddr in inputSiteAddrs)
                {
                    string siteAddrAlias = CreateSiteAddrAlias(siteAddr);
                    if (!FindSiteInfo(siteAddrAlias, out siteInfo) || !SslCertSrvCpp.IsSiteAddrHaveSameIP(siteAddrAlias, siteAddr))
                    {
                        return false;
                    }
                    else
                    {
                        string selAddrIp = Hostname2ip(siteAddr);
                        bool FindIpResult = false;
                        foreach (IPAddress Ip in DefaultSiteIP)
                        {
                            if (Ip.Equals(IPAddress.Parse(SiteIPDefaultValue)) || selAddrIp.Equals(Ip.ToString()))
                            {
                                FindIpResult = true;
                                break;
                            }
                        }
                        if (!FindIpResult)
                        {
                            return false;
                        }
                    }
                }
            }
            /*
             *  iis本身存在alias为空且无绑定证书站点,无法处理
             */


            if (this.DefaultSite == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies len bytes one at a time from the native buffer. A zero length gives an empty
        /// array without reading the pointer.
        /// </summary>
        private byte[] IntPtrToByteArray(IntPtr ptr, int len)
        {
            byte[] byteArray = new byte[len];
            for (int i = 0; i < len; i++)
            {
                byteArray[i] = Marshal.ReadByte(ptr, i);
            }
            return byteArray;
        }

        //判断当前Site中是否存在siteAddr
        private bool IsSiteAddrExistInSite(Site site, string siteAddr)
        {            
            BindingCollection bindingCollection = site.Bindings;
            foreach (Binding binding in bindingCollection)
            {
                // A host match counts only for an http or https binding on one of the two
                // configured ports.
                if (binding.Host == siteAddr)
                {
                    if (binding.Protocol == "http" || binding.Protocol == "https")
                        if (binding.EndPoint.Port == SiteHttpPort || binding.EndPoint.Port == SiteHttpsPort)
                            return true;
                }
            }
            return false;
        }

        private void RemoveHttpsBinding(BindingCollection bc, string siteAddr)
        {
            foreach (Binding binding in bc)
            {
                //去除原有域名+ 443
                if (binding.Host == null || binding.Host != siteAddr)
                {
                    continue;
                }
                // Only the first matching binding is removed. The break ends the enumeration right
                // after the collection changes.
                if (binding.Protocol == "https" && binding.EndPoint.Port == SiteHttpsPort )
                {
                    NSRunLog.RunLog.Trace("{0}.{1}, {2}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name, siteAddr);
                    bc.Remove(binding);
                    break;
                }
            }
        }

        private void AddHttpsBind(BindingCollection bc, string siteAddr, string ipAddr, byte[] certHash)
        {
            NSRunLog.RunLog.Trace("{0}.{1}, {2}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name, siteAddr);

            Binding newBind = bc.CreateElement();
            newBind.Protocol = "https";
            if (SiteIPDefaultValue == ipAddr)
                ipAddr = "*";
            newBind.BindingInformation = ipAddr + ":" + string.Format("{0}", SiteHttpsPort) + ":" + siteAddr;
            NSRunLog.RunLog.Info("BindingInformation: {0}", newBind.BindingInformation);
            newBind.CertificateHash = certHash;
            // A null hash means a binding without a certificate. If the new element still reports
            // hash bytes, they are zeroed.
            if (null == certHash)
            {
                if (newBind.CertificateHash != null)
                {
                    Array.Clear(newBind.CertificateHash, 0, newBind.CertificateHash.Length);//clear
                }
            }
            NSRunLog.RunLog.Info("newBind.CertificateHash: {0}", NSEncode.Encode.ByteArratToHexStr(newBind.CertificateHash));
            bc.Add(newBind);
        }

        /// <summary>
        /// Always binds on SiteIP, so a.com with the default port gives *:80:a.com.
        /// </summary>
        private void AddHttpBind(BindingCollection bc, string siteAddr)
        {
            NSRunLog.RunLog.Trace("{0}.{1}, {2}", GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name, siteAddr);

            Binding newBind = bc.CreateElement();
            newBind.Protocol = "http";
            newBind.BindingInformation = SiteIP + ":" + string.Format("{0}", SiteHttpPort) + ":" + siteAddr;
            NSRunLog.RunLog.Info("BindingInformation: {0}", newBind.BindingInformation);
            bc.Add(newBind);
        }

        ///<robot>
        private TaskStep CurTaskStep;
        /// <summary>
        /// Set only by HandleComException and returned by GetStateMsg.
        /// </summary>
        private string StateMsg = "";
        private uint StateCodeCom;
        /////////////////
        ///<common>
        ///<server>
        private string ServerAddr = "https://cg.sslcert.example";
        /// <summary>
        /// The site that owns the last qualifying catch-all binding of the scan. It is the fallback
        /// owner for addresses without a binding of their own, and it is required by
        /// IsSupportInputSiteAddr.
        /// </summary>
        private Site DefaultSite = null;
        /////////////////
        ///<site>
        private string SiteIP = "*";
        /// <summary>
        /// The IPv4 wildcard in text form. It marks a catch-all address in comparisons and becomes
        /// * when written into a binding.
        /// </summary>
        private string SiteIPDefaultValue = "0.0.0.0";
        /// <summary>
        /// Sites that contributed a new host during a scan. ApplyConfig, StopSite and StartSite act
        /// on these.
        /// </summary>
        private List<Site> Sites = new List<Site>();
        private UInt32 SiteHttpPort = 80;
        private UInt32 SiteHttpsPort = 443;
        /// <summary>
        /// Upper limit on the selected addresses, and on those plus their aliases, in
        /// ConstructSelSiteInfo.
        /// </summary>
        private UInt32 MaxSitesCount = 20;
        //////////////////
        ///<list>
        private List<string> SelSitesAddr; 
        /// <summary>
        /// Kept in step with DefaultSiteIP: each qualifying catch-all binding adds one entry to
        /// both lists.
        /// </summary>
        private List<SiteInfo> DefaultSiteInfo = new List<SiteInfo>();
        private List<IPAddress> DefaultSiteIP = new List<IPAddress>();
        /// <summary>
        /// One entry per distinct host, plus one per catch-all binding, from the last scan.
        /// </summary>
        private List<SiteInfo> AllSitesInfo = new List<SiteInfo>();
        /// <summary>
        /// The sites sent to the native object in GetCertificate, rebuilt by ConstructSelSiteInfo.
        /// </summary>
        private List<SiteInfo> SelSitesInfo = new List<SiteInfo>();
        /////////////////
        ///<resource>
        private string WebServiceRootDir = string.Empty;
        private string VerifyResFileName;
        private string PfxPath;
        private string CertFilename;
        /// <summary>
        /// Passed to the native object when the certificate is requested, and used again to open
        /// the returned PFX.
        /// </summary>
        private string SslCertPswd = "PFX_PASSWORD_PLACEHOLDER";
        /// <summary>
        /// Hash of the installed certificate, set by InstallCert and bound by ConfigCert.
        /// </summary>
        private byte[] CertHash;
        private UInt32 CertType;
        private DateTime CertExpireTime;
        /////////////////
        ///<utility>
        private ServerManager IISMgr;
        /// <summary>
        /// Backup records of the https bindings from the last scan, written out by BackupWeb.
        /// </summary>
        private List<OperateInfo> OperatesInfo = new List<OperateInfo>();
        /// <summary>
        /// Handle of the native object. Zero means none exists, and GetTaskStep then reports only
        /// the managed step.
        /// </summary>
        private UInt32 CppOid;
        #endregion


    }
}
