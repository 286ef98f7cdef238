/*
 * Exposes a COM class that gets an SSL certificate for chosen IIS host names through a native
 * helper object and binds it to those sites as HTTPS. Initialize creates the IIS ServerManager and
 * the native handle (CppOid). GetSitesInfo scans the started sites' http and https bindings on the
 * configured ports and fills the shared caches: AllSitesInfo, DefaultSiteInfo, DefaultSiteIP,
 * Sites and OperatesInfo. BindCertToSite relies on those caches, so it must come after
 * GetSitesInfo. It validates the list, requests and installs the PFX, replaces the bindings,
 * restarts the sites and writes the earlier bindings to Backup.xml; RestoreWeb later reads that
 * file back. Failures reach COM callers as COMException, with the message also kept in StateMsg.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SslCertServiceIISCom;
using System.IO;
using NSPathTool;
using NSRunLog;
using NSFileManager;
using System.Net;
using NSEncode;
using System.Net.NetworkInformation;
using NSLogMgr;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Microsoft.Web.Administration;
using System.Security.Cryptography;
using System.Xml;

namespace SslCertServiceIISCom
{    
    [ClassInterface(ClassInterfaceType.None)]  
    public class SslCertServiceIIS : SslCertServiceIISCom.ISslCertServiceIIS
    {
        /// <summary>
        /// Initialize replaces this value with its serverAddr argument.
        /// </summary>
        private string ServerAddr = "https://certgateway.example";
        /// <summary>
        /// Host part that AddHttpBind writes into http bindings; "*" is the IIS form for all
        /// addresses.
        /// </summary>
        private string SiteIP = "*";
        /// <summary>
        /// Any-address form used to recognise wildcard binding endpoints. AddHttpsBind turns it
        /// back into "*" when writing a binding.
        /// </summary>
        private string SiteIPDefaultValue = "0.0.0.0";
        /// <summary>
        /// Only bindings on this port, or on SiteHttpsPort, take part in the site scans.
        /// </summary>
        private uint SiteHttpPort = 80;
        private uint SiteHttpsPort = 443;       
        /// <summary>
        /// Upper limit on selected addresses in ConstructSelSiteInfo. Auto-added www aliases are
        /// kept only if the total stays within it.
        /// </summary>
        private uint MaxSitesCount = 20;
        private string WebServiceRootDir = string.Empty;
        /// <summary>
        /// Sites that ApplyConfig, StopSite and StartSite act on. GetSitesInfo adds a site once for
        /// each host name it is the first to serve.
        /// </summary>
        private List<Site> Sites = new List<Site>();
        /// <summary>
        /// Entries for empty-host (catch-all) bindings. An https binding with no certificate is
        /// left out.
        /// </summary>
        private List<SiteInfo> DefaultSiteInfo = new List<SiteInfo>();
        private List<IPAddress> DefaultSiteIP = new List<IPAddress>();
        /// <summary>
        /// One entry per distinct host name, plus one for every empty-host binding, in scan order.
        /// </summary>
        private List<SiteInfo> AllSitesInfo = new List<SiteInfo>();
        /// <summary>
        /// One entry per selected address; GetCertificate sends these to the native object as JSON.
        /// </summary>
        private List<SiteInfo> SelSitesInfo = new List<SiteInfo>();               
        /// <summary>
        /// Used both by the native object when it builds the PFX and by InstallCert when it opens
        /// it.
        /// </summary>
        private string SslCertPswd = "<PFX_PASSWORD>";
        /// <summary>
        /// The https bindings as found by GetSitesInfo; BackupWeb saves them and RestoreWeb reads
        /// them back.
        /// </summary>
        private List<OperateInfo> OperatesInfo = new List<OperateInfo>();
        /// <summary>
        /// Native object handle. Zero means none exists, which GetTaskStep and UnInitialize test.
        /// </summary>
        private uint CppOid;
        private string StateMsg = "";
        private TaskStep CurTaskStep;
        private uint StateCodeCom;
        private Site DefaultSite;
        /// <summary>
        /// Parsed from the caller's JSON. ConstructSelSiteInfo may append www aliases to it.
        /// </summary>
        private List<string> SelSitesAddr;
        /// <summary>
        /// Set by CreateVerifyResLocalPath and read by CreateVerifyResUrl, so the path must be
        /// created before the URL.
        /// </summary>
        private string VerifyResFileName;
        private string PfxPath;
        private string CertFilename;
        /// <summary>
        /// Certificate thumbprint set by InstallCert; ConfigCert puts it on each new https binding.
        /// </summary>
        private byte[] CertHash;
        private uint CertType;
        private DateTime CertExpireTime;
        private ServerManager IISMgr;

        public SslCertServiceIIS()
        {
            
        }

        ~SslCertServiceIIS()
        {
            
        }

        public uint GetStateCode()
        {
            return StateCodeCom;
        }

        public string GetStateMsg()
        {
            return StateMsg;
        }

        /// <summary>
        /// Stores the ports, recreates the ServerManager and the native object, and sets
        /// WebServiceRootDir. The native Initialize reports its result as a byte buffer. Anything
        /// other than StateCode.Succeed, or a zero handle, is raised through HandleComException.
        /// </summary>
        public void Initialize(
            string serverAddr,    
            UInt32 siteHttpPort = 80,
            UInt32 siteHttpsPort = 443
        )
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);  
            ServerAddr = serverAddr;
            SiteHttpPort = siteHttpPort;
            SiteHttpsPort = siteHttpsPort;

            try
            {
                // A repeat call first releases the manager and native object of the last one.
                this.UnInitialize();
                IISMgr = new ServerManager();

                // The handle is written into CppOid here. It is checked for zero only after
                // GetWebServiceInfo has run.
                SslCertSrvCpp.CreateObject(ref CppOid);               

                GetWebServiceInfo();

                if (CppOid == 0)
                {
                    throw new Exception("SslCertSrvCpp.CreateObject failed");
                }

                IntPtr errMsg = new IntPtr();
                int errMsgLen = 0;
                // The native side hands back a pointer and a length for its message. Those bytes
                // are copied and decoded with the system default code page before being compared
                // to StateCode.Succeed.
                SslCertSrvCpp.Initialize(CppOid, serverAddr, siteHttpPort, siteHttpsPort, ref errMsg, ref errMsgLen);
                byte[] errMsgBytes = IntPtrToByteArray(errMsg, errMsgLen);
                string err = System.Text.Encoding.Default.GetString(errMsgBytes);
                if (err != StateCode.Succeed)
                {
                    throw new Exception(err);
                }
            }
            catch (Exception ex)
            {
                this.HandleComException(ex);
            }
        }

        public void UnInitialize()
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            // The handle is zeroed after it is destroyed and the manager cleared after it is
            // disposed, so repeated calls release neither twice and GetTaskStep falls back to the
            // managed step.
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
            return;
        }

        /// <summary>
        /// COM-facing overload. It runs the list overload, trims spaces from each address and
        /// returns the addresses as JSON built by DataConvert. Any failure becomes a COMException.
        /// </summary>
        public void GetSitesInfo(
            out string sitesAddr)
        {
            sitesAddr = string.Empty;

            try
            {
                List<string> sitesAddrCSharp;
                GetSitesInfo(out sitesAddrCSharp);

                for (int i = 0; i < sitesAddrCSharp.Count; ++i)
                {
                    // Trim(' ') strips only space characters, so " a.com " becomes "a.com". The
                    // cached AllSitesInfo entries keep their original text.
                    sitesAddrCSharp[i] = sitesAddrCSharp[i].Trim(' ');
                    Console.WriteLine("siteAddr: {0}", sitesAddrCSharp[i]);
                }

                sitesAddr = DataConvert.SitesAddrToJson(sitesAddrCSharp);
            }
            catch (Exception ex)
            {
                this.HandleComException(ex);
            }
        }

        /// <summary>
        /// Runs the whole certificate job in a fixed order: parse, name the file, validate, get and
        /// install the certificate, rebind, restart, back up. CurTaskStep is set around the two
        /// long phases so GetTaskStep can report progress.
        /// </summary>
        public void BindCertToSite(
            string siteList,
            uint certType)
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().
                Name);

            try
            {
                // The caller passes a JSON array of host names; an empty string in it stands for
                // the catch-all binding.
                DataConvert.JsonToSitesAddr(siteList, out SelSitesAddr);

                // Reads the first element, so an empty list throws here. That ends as a
                // COMException.
                CreateCertFilename(SelSitesAddr);

                CertType = certType;               

                // Validation and alias expansion happen before any request to the native object,
                // so rejected input never starts a certificate request.
                ConstructSelSiteInfo();

                CurTaskStep = TaskStep.ApplyCertIng;
                GetCertificate();
                CurTaskStep = TaskStep.ApplyCertCompleted;

                RunLog.Info("complete: get certificate");
                RunLog.Info("web service root: {0}", WebServiceRootDir);

                
                CurTaskStep = TaskStep.ConfigCertIng;
                ConfigCert();
                CurTaskStep = TaskStep.ConfigCertCompleted;

                RunLog.Info("complete: config certificate");

                // Restarts the started sites so the bindings committed by ConfigCert take effect.
                ApplyConfig();
                RunLog.Info("complete: apply config");

                // Runs last. It saves OperatesInfo, which holds the https bindings as they stood
                // at the last GetSitesInfo, before this call changed them.
                BackupWeb();
                RunLog.Info("complete: backup config");

                
            }
            catch (Exception ex)
            {
                RunLog.Error("{0}.{1} exception: {2}", this.GetType().Name,
                     System.Reflection.MethodInfo.GetCurrentMethod().Name
                    , ex.Message);
                this.HandleComException(ex);
            }
        }

        /// <summary>
        /// Replaces the contents of Backup.xml with one operate element per OperatesInfo entry. The
        /// file must already exist with a /config root; otherwise Load or SelectSingleNode fails.
        /// </summary>
        private void BackupWeb()
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            // The path is built by plain string concatenation onto the process directory.
            string bakXmlPath = PathTool.GetCurProcessDir() + @"Config\Backup\Backup.xml";

            XmlDocument bakDoc = new XmlDocument();
            bakDoc.Load(bakXmlPath);

            XmlNode rootBak = bakDoc.SelectSingleNode("/config");
            // RemoveAll also drops attributes of the root, so only the current snapshot remains.
            rootBak.RemoveAll();


            foreach (OperateInfo opInfo in OperatesInfo)
            {
                XmlElement node = bakDoc.CreateElement("operate");
                node.SetAttribute("type", opInfo.Type);
                node.SetAttribute("site", opInfo.SiteName);
                node.SetAttribute("protocol", opInfo.Protocol);
                node.SetAttribute("siteAddr", opInfo.SiteAddr);
                node.SetAttribute("ipAddr", opInfo.IpAddress.ToString());
                node.SetAttribute("port", opInfo.Port);
                // The hash is kept in GetSitesInfo's text form, comma-separated decimal bytes such
                // as "10,255". RestoreWeb parses that form back.
                node.SetAttribute("certHash", opInfo.CertHash);
                rootBak.AppendChild(node);            
            }

            bakDoc.Save(bakXmlPath);     
        }

        public string GetWebServiceRootPath()
        {
            return WebServiceRootDir;
        }

        /// <summary>
        /// Splits the NotAfter value that InstallCert recorded.
        /// </summary>
        public void GetCertExpireTime(out int year, out int month, out int day)
        {
            year  = this.CertExpireTime.Year;
            month = this.CertExpireTime.Month;
            day   = this.CertExpireTime.Day;
        }
        
        /// <summary>
        /// Uses the native step while a handle exists, but never reports less than the managed
        /// CurTaskStep. If the native side reports a smaller value than CurTaskStep, CurTaskStep is
        /// returned.
        /// </summary>
        public void GetTaskStep(out uint taskStep)
        {
            taskStep = 0;

            if (CppOid == 0)
            {
                taskStep = (uint)(this.CurTaskStep);
            }
            else
            {
                SslCertSrvCpp.GetTaskStep(this.CppOid, ref taskStep);
                if (taskStep < (uint)(this.CurTaskStep))
                {
                    taskStep = (uint)(this.CurTaskStep);
                }
            }
        }

        /// <summary>
        /// Removes every https binding on SiteHttpsPort from the started sites, re-adds the
        /// bindings listed in Backup.xml, commits, and restarts the sites in Sites.
        /// </summary>
        public void RestoreWeb()
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {                                                
                foreach (Site site in this.IISMgr.Sites)
                {
                    if (site.State == ObjectState.Started)
                    {
                        // Hosts are collected first and removed in a second loop, so the binding
                        // collection is not changed while it is being enumerated.
                        List<string> curSiteAddrs = new List<string>();

                        foreach (Binding siteBind in site.Bindings)
                        {
                            if ("https" == siteBind.Protocol && SiteHttpsPort == siteBind.EndPoint.Port)
                            {
                                curSiteAddrs.Add(siteBind.Host);
                                RunLog.Trace("Remove {0}, ip:{1}", siteBind.Host, siteBind.EndPoint.Address.ToString());
                            }
                        }

                        foreach (string siteAddr in curSiteAddrs)
                        {
                            // RemoveHttpsBinding removes only the first https binding per host, so
                            // this runs once per collected host entry.
                            this.RemoveHttpsBinding(site.Bindings, siteAddr);
                        }
                    }
                }

                RunLog.Trace("Remove all https sites success!");

                string bakXmlPath = PathTool.GetCurProcessDir() + @"Config\Backup\Backup.xml";


                XmlDocument bakDoc = new XmlDocument();
                bakDoc.Load(bakXmlPath);

                XmlNode rootBak = bakDoc.SelectSingleNode("/config");

                XmlNodeList nodeList = rootBak.ChildNodes;
                // Each element is cast to XmlElement, so non-element children such as comments
                // under /config would throw.
                foreach (XmlNode node in nodeList)
                {
                    string type = ((XmlElement)node).GetAttribute("type");
                    string siteName = ((XmlElement)node).GetAttribute("site");
                    string protocol = ((XmlElement)node).GetAttribute("protocol");
                    string siteAddr = ((XmlElement)node).GetAttribute("siteAddr");
                    string ipAddr = ((XmlElement)node).GetAttribute("ipAddr");
                    string port = ((XmlElement)node).GetAttribute("port");
                    string certHash = ((XmlElement)node).GetAttribute("certHash");
                    byte[] certHashArray = null;                    
            

                    // An empty hash means the binding had no certificate, and AddHttpsBind gets
                    // null. Otherwise "10,255" becomes bytes {10, 255}; a value above 255 or
                    // non-numeric text makes byte.Parse throw.
                    if (certHash != string.Empty)
                    {
                        string[] tmp = certHash.Split(',');
                        certHashArray = Array.ConvertAll<string, byte>(tmp, s => byte.Parse(s));                        
                    }
                    
                    // Only a started site with the saved name gets the binding back. Entries for
                    // stopped or renamed sites are skipped without error.
                    foreach (Site site in this.IISMgr.Sites)
                    {
                        if (site.State == ObjectState.Started
                            && site.Name == siteName)
                        {
                            this.AddHttpsBind(site.Bindings, siteAddr, ipAddr, certHashArray);
                            RunLog.Trace("Restore {0}, ip:{1}", siteAddr, ipAddr);
                            break;
                        }
                    }
                }

                // The removals and re-additions are committed together in a single CommitChanges
                // call. A failed commit saves none of them, so it fails the restore before the
                // sites are restarted.
                this.IISMgr.CommitChanges();

                // Only the sites gathered in Sites by GetSitesInfo are restarted.
                this.ApplyConfig();


                RunLog.Trace("Restore success");
            }
            catch (Exception ex)
            {
                RunLog.Error("{0}.{1} exception: {2}", this.GetType().Name,
                     System.Reflection.MethodInfo.GetCurrentMethod().Name
                    , ex.Message);
                this.HandleComException(ex);
            }       
        }

        /// <summary>
        /// Always throws. It keeps the message for GetStateMsg and turns it into a COMException, so
        /// COM callers see a failed HRESULT.
        /// </summary>
        private void HandleComException(Exception ex)
        {
            this.StateMsg = ex.Message;
            throw new COMException(ex.Message);
        }

        /// <summary>
        /// Rebuilds the caches from the started IIS sites and returns each distinct host name once,
        /// in first-seen order. Only http or https bindings on SiteHttpPort or SiteHttpsPort are
        /// considered.
        /// </summary>
        public void GetSitesInfo(
            out List<string> siteAddrs)
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            siteAddrs = new List<string>();

            try
            {
                // These caches are cleared so a repeat scan does not mix in the previous results.
                AllSitesInfo.Clear();
                DefaultSite = null;
                OperatesInfo.Clear();
                DefaultSiteIP.Clear();
                DefaultSiteInfo.Clear();

                foreach (Site site in this.IISMgr.Sites)
                {
                    if (site.State == ObjectState.Started)
                    {
                        foreach (Binding siteBind in site.Bindings)
                        {
                            if (siteBind.Protocol != "http" && siteBind.Protocol != "https")
                            {
                                continue;
                            }

                            if (siteBind.EndPoint.Port == SiteHttpPort || siteBind.EndPoint.Port == SiteHttpsPort)
                            {
                                // Existing https bindings are recorded for BackupWeb. A missing
                                // certificate is accepted only for the empty host; a named https
                                // host without one throws GetCertHashError.
                                if (siteBind.Protocol == "https" && siteBind.EndPoint.Port == SiteHttpsPort)
                                {
                                    RunLog.Trace("Ready get certHash of site address {0}", siteBind.Host);
                                    string strCertHash = string.Empty;
                                    if (siteBind.CertificateHash != null)
                                    {
                                        // Each byte becomes its decimal text, so a hash {0x0A,
                                        // 0xFF} is stored as "10,255".
                                        strCertHash = string.Join(",", Array.ConvertAll<byte, string>(siteBind.CertificateHash, Convert.ToString));
                                        RunLog.Trace("Get certHash finish.{0}", strCertHash);
                                    }
                                    else if (siteBind.Host == string.Empty)
                                    {
                                        RunLog.Trace("CertHash is null!");
                                    }
                                    else
                                    {
                                        throw new Exception(StateCode.GetCertHashError);
                                    }

                                    this.OperatesInfo.Add(new OperateInfo(
                                        "addSite",
                                        site.Name,
                                        "https",
                                        siteBind.Host,
                                        siteBind.EndPoint.Address,
                                        siteBind.EndPoint.Port.ToString(),
                                        strCertHash));
                                }

                                // Reads the first application's first virtual directory. Variables
                                // such as %SystemDrive% are expanded after a trailing backslash is
                                // added. A site with no application or directory throws here.
                                string siteDir = site.Applications[0].VirtualDirectories[0].PhysicalPath + "\\";
                                siteDir = Environment.ExpandEnvironmentVariables(siteDir);

                                if (-1 == siteAddrs.IndexOf(siteBind.Host)) // filter the same domain
                                {                                   
                                    siteAddrs.Add(siteBind.Host);
                                    this.Sites.Add(site); // it is also filter the same domain which is not existed in siteAddrs collection.
                                }

                                // Named hosts keep only their first binding's entry. Each
                                // empty-host binding adds its own entry, so the catch-all site can
                                // be listed once per address and port.
                                if (false == this.IsExistSiteInfo(siteBind.Host)
                                    || siteBind.Host == string.Empty) // default site can be existed more than one time.
                                {
                                    SiteInfo info = new SiteInfo();
                                    info.siteAddr = siteBind.Host;
                                    info.siteDir = siteDir;
                                    info.port = (uint)(siteBind.EndPoint.Port);
                                    info.isHttps = siteBind.Protocol == "https";
                                    RunLog.Trace("ip address is {0}", siteBind.EndPoint.Address.ToString());
                                    info.siteIP = siteBind.EndPoint.Address;
                                    AllSitesInfo.Add(info);

                                    if (siteBind.Host == string.Empty)
                                    {
                                        // A catch-all binding counts as the default site unless it
                                        // is https without a certificate. The last qualifying site
                                        // seen becomes DefaultSite.
                                        if (false == (siteBind.Protocol == "https" && siteBind.CertificateHash == null))
                                        {
                                            this.DefaultSite = site;
                                            this.DefaultSiteIP.Add(info.siteIP);
                                            this.DefaultSiteInfo.Add(info);
                                        }
                                    }
                                }                                
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is passed on; the COM overload or BindCertToSite turns it into a
                // COMException.
                throw ex;
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparison against the cached host names.
        /// </summary>
        private bool IsExistSiteInfo(string siteAddr)
        {
            foreach (SiteInfo info in AllSitesInfo)
            {
                if (info.siteAddr == siteAddr)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For each selected address, finds the owning site, picks the IP to bind, and replaces its
        /// https binding with one carrying CertHash. All changes are saved by one CommitChanges
        /// after the loop.
        /// </summary>
        private void ConfigCert()
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {                
                foreach (string curSiteAddr in SelSitesAddr)
                {
                    Site mSite = this.GetMatchSite(curSiteAddr);
                    // A name that does not resolve starts from the wildcard address, which a
                    // binding of the host below may still override.
                    IPAddress defaultIp;
                    if (!IPAddress.TryParse(this.Hostname2ip(curSiteAddr), out defaultIp))
                    {
                        defaultIp = IPAddress.Parse(SiteIPDefaultValue);
                    }
                    bool isDefaultIdentity = false;
                    foreach (IPAddress curAddr in DefaultSiteIP)
                    {
                        if (curAddr.Equals(defaultIp))
                        {
                            isDefaultIdentity = false;
                            break;
                        }

                        if (curAddr.Equals(IPAddress.Parse(SiteIPDefaultValue)))
                        {
                            isDefaultIdentity = true;
                        }
                    }

                    if (isDefaultIdentity)
                    {
                        defaultIp = IPAddress.Parse(SiteIPDefaultValue);
                    }                   

                    // An http binding for the host or its alias sets the IP and keeps scanning. A
                    // matching https binding sets the IP and stops, so an existing https address
                    // takes priority.
                    foreach (Binding bind in mSite.Bindings)
                    {
                        RunLog.Trace("{0}", curSiteAddr);
                        string curSiteAddrAlias = this.CreateSiteAddrAlias(curSiteAddr);

                        if (bind.Host == curSiteAddr || curSiteAddrAlias == bind.Host)
                        {
                            if (bind.Protocol == "http" && bind.EndPoint.Port == SiteHttpPort)
                            {
                                defaultIp = bind.EndPoint.Address;
                                continue;
                            }
                        }

                        if (bind.Host == curSiteAddr || curSiteAddrAlias == bind.Host)
                        {
                            if (bind.Protocol == "https" && bind.EndPoint.Port == SiteHttpsPort)
                            {
                                RunLog.Trace("Have https");
                                defaultIp = bind.EndPoint.Address;
                                break;
                            }
                        }
                    }

                    // Only hosts already bound in IIS can have an old https binding. Removal
                    // matches the exact host, not the alias.
                    if (IsExistSiteInfo(curSiteAddr))
                    {
                        this.RemoveHttpsBinding(mSite.Bindings, curSiteAddr);
                    }                    
                    // A wildcard IP here is written as "*" by AddHttpsBind.
                    this.AddHttpsBind(mSite.Bindings, curSiteAddr, defaultIp.ToString(), CertHash);  
                }

                LogCurBindings();

                // One commit saves every site's changes together.
                IISMgr.CommitChanges();

            }
            catch (Exception ex)
            {
                RunLog.Error("{0}.{1}, exception:  {2}", this.GetType().Name,
                     System.Reflection.MethodInfo.GetCurrentMethod().Name,
                     ex.Message);

                // A bare throw passes the original exception up to BindCertToSite.
                throw;
            }
        }

        /// <summary>
        /// Returns the first started site with a binding for the host or its www alias. Failing
        /// that, it returns the last site whose empty-host binding is on the wildcard or on the
        /// host's resolved IP. It then falls back to DefaultSite, which may be null.
        /// </summary>
        private Site GetMatchSite(string siteAddr)
        {
            Site bestMatchSite = null;
            string inputAddrIp = this.Hostname2ip(siteAddr);
            bool isSameDomainExist = false; // 映像相同域名或相近域名
            foreach (Site site in this.IISMgr.Sites)
            {
                if (site.State != ObjectState.Started || site.Bindings.Count == 0)
                {
                    continue;
                }

                foreach (Binding siteBind in site.Bindings)
                {
                    if (siteBind.Protocol != "http" && siteBind.Protocol != "https")
                    {
                        continue;
                    }

                    if (siteBind.EndPoint.Port != SiteHttpPort && siteBind.EndPoint.Port != SiteHttpsPort)
                    {
                        continue;
                    }

                    if (siteBind.Host == siteAddr || this.CreateSiteAddrAlias(siteAddr) == siteBind.Host)
                    {
                        isSameDomainExist = true;
                        bestMatchSite = site;
                        break;
                    }
                    else if (siteBind.EndPoint.Address.ToString() == SiteIPDefaultValue
                        || siteBind.EndPoint.Address.ToString() == inputAddrIp)
                    {
                        // This keeps being overwritten, so among several catch-all candidates the
                        // last one enumerated wins. An exact host match found later still replaces
                        // it.
                        if (siteBind.Host == string.Empty)
                        {
                                bestMatchSite = site;
                        }
                    }
                }

                if (isSameDomainExist)
                {
                    break;
                }
            }

            if (null == bestMatchSite)
            {
                bestMatchSite = this.DefaultSite;
            }

            return bestMatchSite;
        }

        private void LogCurBindings()
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            foreach (Site site in this.IISMgr.Sites)
            {
                if (site.State != ObjectState.Started || site.Bindings.Count == 0)
                {
                    continue;
                }

                foreach (Binding siteBind in site.Bindings)
                {
                    RunLog.Info(siteBind.BindingInformation);
                }
            }
        }

        private string CreateSiteAddrAlias(string siteAddr)
        {
            string siteAddrAlias;
            if (siteAddr.IndexOf("www.") == 0 || siteAddr.IndexOf("WWW.") == 0)
            {
                siteAddrAlias = siteAddr.Substring(4, siteAddr.Length - 4);
            }
            else 
            {
                siteAddrAlias = "www." + siteAddr;
            }

            return siteAddrAlias;
        }

        /// <summary>
        /// True when the host or its www alias is already cached.
        /// </summary>
        private bool IsExistSiteAddrOrAliasInSitesInfo(string siteAddr)
        {
            string alias = this.CreateSiteAddrAlias(siteAddr);

            foreach (SiteInfo info in AllSitesInfo)
            {
                if (info.siteAddr == siteAddr || info.siteAddr == alias)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reruns the scan only to rebuild the caches; the returned list is discarded.
        /// </summary>
        private void RefreshHttpSitesInfo()
        {
            List<string> siteAddrs;
            this.GetSitesInfo(out siteAddrs);
        }
                
        /// <summary>
        /// Opens the PFX with the private key persisted in the machine key set and marked
        /// exportable, and records the thumbprint and expiry. The leaf goes into LocalMachine\My.
        /// Other certificates in the file go to Root when self-issued and to intermediate CA
        /// otherwise.
        /// </summary>
        private void InstallCert()
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {
                X509Certificate2 cert = new X509Certificate2(this.PfxPath, this.SslCertPswd,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                this.CertHash = cert.GetCertHash();
                this.CertExpireTime = cert.NotAfter;
                RunLog.Info("cert expire time: year: {0}, month: {1}, day: {2}", 
                    this.CertExpireTime.Year, this.CertExpireTime.Month, this.CertExpireTime.Day);

                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.MaxAllowed);
                // Removing before adding replaces any copy already in the store with this one.
                store.Remove(cert);
                store.Add(cert);

                store.Close();

                X509Certificate2Collection certs = new X509Certificate2Collection();
                // The file is imported again to reach every certificate it holds, not only the
                // leaf loaded above.
                certs.Import(this.PfxPath, this.SslCertPswd, X509KeyStorageFlags.PersistKeySet);

                foreach (X509Certificate2 oneCert in certs)
                {
                    // The leaf is matched by serial number and skipped, because it was already
                    // stored in My.
                    if (oneCert.SerialNumber == cert.SerialNumber)
                    {
                        continue;
                    }

                    // Issuer equal to Subject is taken as a self-signed root.
                    if (oneCert.Issuer == oneCert.Subject)
                    {
                        store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                        store.Open(OpenFlags.MaxAllowed);
                        store.Add(oneCert);
                        store.Close();
                    }
                    else
                    {
                        store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                        store.Open(OpenFlags.MaxAllowed);
                        store.Add(oneCert);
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
        /// Stops and starts every site in Sites that is currently running; sites that are not
        /// running are left alone. A site listed twice is restarted twice.
        /// </summary>
        private void ApplyConfig()
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);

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
        /// Acts on every site in Sites whatever its state; an exception from one site stops the
        /// loop.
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
        /// Sets a fixed inetsrv directory; GetWebServiceRootPath returns it.
        /// </summary>
        private void GetWebServiceInfo()
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {
                this.WebServiceRootDir = @"C:\Windows\System32\inetsrv\";                        
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns a literal IP in IPAddress text form. Otherwise it returns the first address DNS
        /// gives, which may be IPv6. Any failure, including an empty name, gives an empty string
        /// that callers treat as no match.
        /// </summary>
        private string Hostname2ip(string hostname)
        {
            try
            {
                IPAddress address;
                if (IPAddress.TryParse(hostname, out address))
                {
                    return address.ToString();
                }
                IPHostEntry hostEntry = Dns.GetHostEntry(hostname);
                return hostEntry.AddressList[0].ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Checks that the selected addresses can be served, adds www aliases where allowed, and
        /// builds SelSitesInfo for the certificate request. Conflicts throw InputSiteAddrConfilict
        /// and too many names throw TooManyDomain.
        /// </summary>
        private void ConstructSelSiteInfo()
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            this.SelSitesInfo.Clear();

            // Addresses not yet bound in IIS need IsSupportInputSiteAddr to pass. Each must also
            // resolve to a default-site IP, unless a default binding is on the wildcard.
            if (IsContainInputSiteAddr(SelSitesAddr))
            {
                if (!IsSupportInputSiteAddr())
                {
                    throw new Exception(StateCode.InputSiteAddrConfilict);
                }
                else 
                {
                    foreach (string siteAddr in this.SelSitesAddr)
                    {
                        if (!this.IsExistSiteInfo(siteAddr))
                        {
                            string curSiteAddrIp = Hostname2ip(siteAddr);
                            bool foundIp = false;
                            foreach (IPAddress defaultSiteIp in DefaultSiteIP)
                            {
                                RunLog.Trace("default ip :{0}.  siteAddr {1} ip :{2}",
                                    defaultSiteIp.ToString(), siteAddr, curSiteAddrIp);
                                // Text comparison, so the resolved address must match the
                                // IPAddress.ToString form exactly.
                                if (defaultSiteIp.Equals(IPAddress.Parse(SiteIPDefaultValue))
                                    || curSiteAddrIp.Equals(defaultSiteIp.ToString()))
                                {
                                    foundIp = true;
                                    break;
                                }
                            }
                            if (!foundIp)
                            {
                                throw new Exception(StateCode.InputSiteAddrConfilict);
                            }
                        }
                    }
                }
            }   

            List<string> tempSiteAddrs = new List<string>(this.SelSitesAddr); // it may be modify the selSiteAddr, so use a copy    
            // Aliases are collected separately so they can be added only if the limit allows all
            // of them.
            List<string> addAliasSites = new List<string>();

            foreach (string siteAddr in tempSiteAddrs)
            {
                if (siteAddr == "")
                {
                    continue;
                }

                string curSiteAddrAlias = this.CreateSiteAddrAlias(siteAddr);
                // An alias is added only if IIS does not already have it, the native check reports
                // that both names share an IP, and input addresses are supported. It must also
                // match a default IP and not already be in the selection.
                if (false == this.IsExistSiteInfo(curSiteAddrAlias)
                    && SslCertSrvCpp.IsSiteAddrHaveSameIP(siteAddr, curSiteAddrAlias))
                {
                    if (IsSupportInputSiteAddr())
                    {
                        RunLog.Trace("alias ip :{0}", curSiteAddrAlias);         

                        string curSiteAddrIp = Hostname2ip(curSiteAddrAlias);
                        bool foundIp = false;
                        foreach (IPAddress defaultSiteIp in DefaultSiteIP)
                        {
                            RunLog.Trace("default ip :{0}.  alias ip :{1}", 
                                defaultSiteIp.ToString(), curSiteAddrIp);
                            if (defaultSiteIp.Equals(IPAddress.Parse(SiteIPDefaultValue))
                                || curSiteAddrIp.Equals(defaultSiteIp.ToString()))
                            {
                                foundIp = true;
                                break;
                            }
                        }

                        if (foundIp
                            && -1 == this.SelSitesAddr.IndexOf(curSiteAddrAlias))
                        {
                            addAliasSites.Add(curSiteAddrAlias);
                        }
                    }                    
                }
            }


            // With a limit of 20, 21 chosen names throw. Twenty names plus one alias do not throw;
            // the aliases are just left out.
            if (this.SelSitesAddr.Count > this.MaxSitesCount)
            {
                throw new Exception(StateCode.TooManyDomain);
            }

            if (this.SelSitesAddr.Count + addAliasSites.Count <= this.MaxSitesCount)
            {
                foreach (string newSiteAddr in addAliasSites)
                {
                    this.SelSitesAddr.Add(newSiteAddr);
                }
            }

            // A known host takes its cached entry. A new host copies the first default entry whose
            // IP is the wildcard or its own and takes the new name. That copy's directory is
            // replaced by the alias's directory when the alias is known and resolves to the same
            // IP. A new host with no matching default entry gets no SiteInfo.
            foreach (string siteAddr in SelSitesAddr)
            {
                SiteInfo outSiteInfo = new SiteInfo();

                if (!this.IsExistSiteInfo(siteAddr))
                {
                    bool isExistDefaultSite = false;
                    string siteAddrIp = Hostname2ip(siteAddr);

                    if (false == isExistDefaultSite)
                    {
                        foreach (SiteInfo info in DefaultSiteInfo)
                        {
                            if (info.siteIP.Equals(IPAddress.Parse(SiteIPDefaultValue))
                                || siteAddrIp.Equals(info.siteIP.ToString()))
                            {
                                outSiteInfo = info;
                                outSiteInfo.siteAddr = siteAddr;

                                string curSiteAddrAlias = this.CreateSiteAddrAlias(outSiteInfo.siteAddr);
                                string curSiteAddrAliasIp = Hostname2ip(curSiteAddrAlias);
                                foreach (SiteInfo curSiteInfo in AllSitesInfo)
                                {
                                    if (curSiteInfo.siteAddr == curSiteAddrAlias 
                                        && siteAddrIp == curSiteAddrAliasIp)
                                    {
                                        outSiteInfo.siteDir = curSiteInfo.siteDir;
                                        break;
                                    }
                                }
                                
                                SelSitesInfo.Add(outSiteInfo);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    foreach (SiteInfo info in AllSitesInfo)
                    {
                        if (info.siteAddr == siteAddr)
                        {
                            SelSitesInfo.Add(info);
                            break;
                        }
                    }
                }
            }          
        }

        /// <summary>
        /// Sends the site, service and certificate details to the native object and gets PFX bytes
        /// back. It writes them to ApplicationBase plus CertFilename plus ".pfx", deletes any .crt
        /// and .chain.crt files of that name, and installs the certificate.
        /// </summary>
        private void GetCertificate()
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);

            try
            {
                IntPtr cert = new IntPtr();
                int certLen = 0;
                IntPtr errMsg = new IntPtr();
                int errMsgLen = 0;

                string siteInfo = DataConvert.SitesInfoToJson(this.SelSitesInfo);

                // Directory paths in the JSON change from C:\inetpub\wwwroot\ to
                // C:/inetpub/wwwroot/ form.
                siteInfo = PathTool.BackSlash2Slash(siteInfo);

                SslCertSrvCpp.PrepareSitesInfo(this.CppOid, siteInfo);
                SslCertSrvCpp.PrepareWebServiceInfo(this.CppOid, "iis", SiteIPDefaultValue);
                SslCertSrvCpp.PrepareCertInfo(this.CppOid, SslCertPswd, CertFilename, CertType);
                // Fills both pointer and length pairs. The error text is checked before the
                // certificate bytes are read.
                SslCertSrvCpp.GetCertificate(this.CppOid, ref cert, ref certLen, ref errMsg, ref errMsgLen);

                byte[] errMsgBytes = IntPtrToByteArray(errMsg, errMsgLen);
                string err = System.Text.Encoding.Default.GetString(errMsgBytes);
                if (err != StateCode.Succeed)
                {
                    throw new Exception(err);
                }

                byte[] certArray = IntPtrToByteArray(cert, certLen);                

                          

                PfxPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + this.CertFilename + ".pfx";  
                // FileMode.Create overwrites an earlier PFX with the same name.
                FileStream certStream = new FileStream(PfxPath, FileMode.Create);
                certStream.Write(certArray, 0, certLen);
                certStream.Close();

                string tmpCrt = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + this.CertFilename + ".crt";
                string tmpChainCrt = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + this.CertFilename
                    + ".chain.crt";

                FileManager.DeleteFile(tmpCrt);
                FileManager.DeleteFile(tmpChainCrt);

                this.InstallCert();               
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// A single non-empty address names the files after itself, such as a.com.pfx. A list of
        /// several names, or just the catch-all, uses one fixed name.
        /// </summary>
        private void CreateCertFilename(List<string> siteAddrs)
        {
            string firstSiteName = siteAddrs[0];
            if (siteAddrs.Count == 1 && firstSiteName != "")
            {
                this.CertFilename = firstSiteName;
            }
            else 
            {
                this.CertFilename = "VelmevelSSLCertificate";
            }
        }

        /// <summary>
        /// Creates the auth folder under the site directory and picks a random numeric file name
        /// such as "123456.txt". The full local path is returned, and the name is kept for
        /// CreateVerifyResUrl.
        /// </summary>
        private string CreateVerifyResLocalPath(string siteDir)
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            string verifyResLocalPath = siteDir + @"\auth\";

            Directory.CreateDirectory(verifyResLocalPath);

            Random random = new Random();
            VerifyResFileName = string.Format("{0}", random.Next());
            VerifyResFileName += ".txt";

            verifyResLocalPath += VerifyResFileName;

            return verifyResLocalPath;
        }

        private string CreateVerifyResUrl(string siteAddr)
        {
            RunLog.Trace("{0}.{1}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name);
            string verifyResUrl = string.Empty;

            try
            {
                bool isFindHttp = false;
                int httpPort = 80;

                foreach (Site site in this.IISMgr.Sites)
                {
                    if (site.State == ObjectState.Started)
                    {
                        foreach (Binding siteBind in site.Bindings)
                        {
                            if (siteBind.Protocol.Equals("http"))
                            {
                                httpPort = siteBind.EndPoint.Port;
                                isFindHttp = true;                                
                            }
                        }
                    }
                }

                if (false == isFindHttp)
                {
                    throw new Exception(StateCode.HttpInvalid);
                }

                if (httpPort != 80)
                {
                    string port = string.Format("{0}", httpPort);
                    verifyResUrl = "http://" + siteAddr + ":" + port + "/auth/" + VerifyResFileName;
                }
                else
                {
                    verifyResUrl = "http://" + siteAddr + "/auth/" + VerifyResFileName;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return verifyResUrl;
        }

        /// <summary>
        /// Copies only the address and directory of the first cached entry with this exact host
        /// name.
        /// </summary>
        private bool FindSiteInfo(string siteAddr, out SiteInfo siteInfo)
        {
            bool isHaveFind = false;
            siteInfo = new SiteInfo();

            foreach (SiteInfo info in AllSitesInfo)
            {
                if (info.siteAddr == siteAddr)
                {
                    isHaveFind = true;
                    siteInfo.siteAddr = info.siteAddr;
                    siteInfo.siteDir = info.siteDir;
                    break;
                }
            }
            return isHaveFind;
        }

        /// <summary>
        /// Compares every AllSitesInfo directory with the first directory of the argument, so the
        /// argument must not be empty. True once any directory differs.
        /// </summary>
        private bool IsMultiSiteDir(ref List<SiteInfo> sitesInfo)
        {
            bool isMulti = false;
            string siteDir = sitesInfo[0].siteDir;
            foreach (SiteInfo info in AllSitesInfo)
            {
                if (info.siteDir != siteDir)
                {
                    isMulti = true;
                    break;
                }
            }
            return isMulti;
        }

        /// <summary>
        /// True when any cached entry has a non-empty host name.
        /// </summary>
        private bool IsExistDefaultHostName(ref List<SiteInfo> sitesInfo)
        {
            bool isExistDefaultHostName = false;

            foreach (SiteInfo info in AllSitesInfo)
            {
                if (info.siteAddr != "")
                {
                    isExistDefaultHostName = true;
                    break;
                }
            }
            return isExistDefaultHostName;
        }


        /// <summary>
        /// Collects the selected addresses that IIS does not bind yet.
        /// </summary>
        private void GetInputSitesAddr(out List<string> sitesAddr)
        {
            sitesAddr = new List<string>();
            foreach (string siteAddr in this.SelSitesAddr)
            {
                if (false == this.IsExistSiteInfo(siteAddr))
                {
                    sitesAddr.Add(siteAddr);
                }
            }
        }

        /// <summary>
        /// True as soon as one selected address is unknown to IIS; an empty list gives false.
        /// </summary>
        private bool IsContainInputSiteAddr(List<string> sitesAddrs)
        {
            foreach (string siteAddr in sitesAddrs)
            {
                if (false == this.IsExistSiteInfo(siteAddr))
                {
                    return true;
                }
            }

            return false;
        }

        private void GetInputSiteAddr(out List<string> inputSitesAddrs)
        {
            inputSitesAddrs = new List<string>();
            foreach (string siteAddr in this.SelSitesAddr)
            {
                if (!this.IsExistSiteInfo(siteAddr))
                {
                    inputSitesAddrs.Add(siteAddr);
                }
            }
        }

        /// <summary>
        /// When cached sites use more than one directory, each new address needs its www alias
        /// already bound, sharing its IP, and a matching default IP. If all sites share one
        /// directory, only a DefaultSite must exist.
        /// </summary>
        private bool IsSupportInputSiteAddr()
        {
            List<string> curInputSiteAddr;
            SiteInfo existingSiteInfo;

            if (this.AllSitesInfo.Count > 0 && this.IsMultiSiteDir(ref AllSitesInfo))
            {                               
                this.GetInputSiteAddr(out curInputSiteAddr);
               

                foreach (string siteAddr in curInputSiteAddr)
                {
                    string siteAddrAlias = this.CreateSiteAddrAlias(siteAddr);
                    if (!this.FindSiteInfo(siteAddrAlias, out existingSiteInfo)
                        || false == SslCertSrvCpp.IsSiteAddrHaveSameIP(siteAddrAlias, siteAddr))
                    {
                        return false;
                    }

                    string siteAddrIp = Hostname2ip(siteAddr);
                    bool foundIp = false;
                    foreach (IPAddress defaultSiteIp in DefaultSiteIP)
                    {
                        if (defaultSiteIp.Equals(IPAddress.Parse(SiteIPDefaultValue))
                            || siteAddrIp.Equals(defaultSiteIp.ToString()))
                        {
                            foundIp = true;
                            break;
                        }
                    }
                    if (!foundIp)
                    {
                        return false;
                    }
                }
            }

            if (null == this.DefaultSite)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies len bytes from the native buffer; a length of zero gives an empty array.
        /// </summary>
        private byte[] IntPtrToByteArray(IntPtr ptr, int len)
        {
            byte[] buffer = new byte[len];
            for (int i = 0; i < len; i++)
            {
                buffer[i] = Marshal.ReadByte(ptr, i);
            }

            return buffer;
        }


        /// <summary>
        /// True when the site has an http or https binding for this exact host on either configured
        /// port.
        /// </summary>
        private bool IsSiteAddrExistInSite(Site site, string siteAddr)
        {
            BindingCollection bindings = site.Bindings;

            foreach (Binding bind in bindings)
            {
                if (bind.Host == siteAddr)
                {
                    if (bind.Protocol == "http" || bind.Protocol == "https")
                    {
                        if (bind.EndPoint.Port == SiteHttpPort || bind.EndPoint.Port == SiteHttpsPort)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removes at most the first matching https binding. The break also stops enumeration once
        /// the collection has changed.
        /// </summary>
        private void RemoveHttpsBinding(BindingCollection bc, string siteAddr)
        {
            foreach (Binding bind in bc)
            {
                if (null != bind.Host
                    && bind.Host == siteAddr
                    && bind.Protocol == "https"
                    && bind.EndPoint.Port == SiteHttpsPort)
                {
                    RunLog.Trace("{0}.{1}, {2}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name, siteAddr);

                    bc.Remove(bind);
                    break;
                }
            }
        }

        private void AddHttpsBind(BindingCollection bc, string siteAddr, string ipAddr, byte[] certHash)
        {
            RunLog.Trace("{0}.{1}, {2}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name, siteAddr);

            Binding newBind = bc.CreateElement();
            newBind.Protocol = "https";
            if (SiteIPDefaultValue == ipAddr)
            {
                ipAddr = "*";
            }
            newBind.BindingInformation = ipAddr + ":" + string.Format("{0}", SiteHttpsPort) + ":" + siteAddr;
            RunLog.Info("BindingInformation: {0}", newBind.BindingInformation);

            newBind.CertificateHash = certHash;
            // When null was passed but the element still returns a hash array, that array is
            // zeroed before the hash is logged.
            if (null == certHash && null != newBind.CertificateHash)
            {
                Array.Clear(newBind.CertificateHash, 0, newBind.CertificateHash.Length);
            }
            RunLog.Info("newBind.CertificateHash: {0}", Encode.ByteArratToHexStr(newBind.CertificateHash));

            bc.Add(newBind);
        }


        /// <summary>
        /// Uses SiteIP and SiteHttpPort, so "a.com" becomes "*:80:a.com" with the default fields.
        /// </summary>
        private void AddHttpBind(BindingCollection bc, string siteAddr)
        {
            RunLog.Trace("{0}.{1}, {2}", this.GetType().Name, System.Reflection.MethodInfo.GetCurrentMethod().Name, siteAddr);

            Binding newBind = bc.CreateElement();
            newBind.Protocol = "http";
            newBind.BindingInformation = SiteIP + ":" + string.Format("{0}", SiteHttpPort) + ":" + siteAddr;
            RunLog.Info("BindingInformation: {0}", newBind.BindingInformation);

            bc.Add(newBind);
        }
    }
}
