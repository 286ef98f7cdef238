/*
 * Declares entry points into a native library that does the certificate work, all with the Cdecl
 * calling convention. Native objects are addressed by a uint handle: CreateObject fills it, and
 * Initialize, the Prepare calls, GetCertificate, GetTaskStep and DestroyObject take it. Text and
 * certificate data come back as IntPtr and length pairs passed by reference, which the managed
 * caller reads out of native memory. Only testFromCpp and IsSiteAddrHaveSameIP take no handle.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using Microsoft.Web.Administration;  // from assembly "Microsoft.Web.administration" in gac folder
using Newtonsoft.Json;

namespace SslCertServiceIISCom
{
    public class SslCertSrvCpp
    {
        [DllImport("SslCertServiceLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int testFromCpp(ref IntPtr x, ref int y);

        /// <summary>
        /// Writes a new handle into id, and the handle-taking calls below receive that value.
        /// </summary>
        [DllImport("SslCertServiceLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CreateObject(ref uint id);

        [DllImport("SslCertServiceLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DestroyObject(uint id);

        /// <summary>
        /// No CharSet is given, so the string arguments marshal as ANSI character pointers, and
        /// characters outside the ANSI code page may be altered. On return, msg and msgLen hold a
        /// native pointer and a length for a message.
        /// </summary>
        [DllImport("SslCertServiceLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Initialize(uint id,
                                             string serverAddr,
                                             uint siteHttpPort,
                                             uint siteHttpsPort,
                                             ref IntPtr msg,
                                             ref int msgLen);

        [DllImport("SslCertServiceLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PrepareSitesInfo(uint id,
                                                   string sitesInfo);

        [DllImport("SslCertServiceLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PrepareWebServiceInfo(uint id,
                                                        string webType,
                                                        string webVersion);

        [DllImport("SslCertServiceLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PrepareCertInfo(uint id,
                                                  string certPswd,
                                                  string certFileName,
                                                  uint certType);

        /// <summary>
        /// On return, pfx points at native certificate bytes and pfxLen gives their count, so the
        /// caller must copy exactly pfxLen bytes, for example with Marshal.Copy into a managed byte
        /// array.
        /// </summary>
        [DllImport("SslCertServiceLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetCertificate(uint id,
                                                 ref IntPtr pfx,
                                                 ref int pfxLen,
                                                 ref IntPtr msg,
                                                 ref int msgLen);

        /// <summary>
        /// A bool return marshals by default as a four-byte Win32 BOOL, so the native function must
        /// return an int-sized value, where zero means false.
        /// </summary>
        [DllImport("SslCertServiceLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsSiteAddrHaveSameIP(string siteAddr,
                                                       string siteAddrAlias);

        /// <summary>
        /// Receives the current step of the native object named by id through the reference.
        /// </summary>
        [DllImport("SslCertServiceLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetTaskStep(uint id,
                                              ref uint taskStep);
    }
}
