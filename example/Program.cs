/*
 * A console client for SslCertServiceIIS. Main first prepares the process directory, then picks a
 * command from args. "petime" prints build times from PeParser.Version and needs no server. Every
 * other command calls Initialize with the server address and GetSitesInfo, then lists, binds or
 * restores, and finally calls UnInitialize. A COMException is reported through the service's state
 * message, and any other exception through its own message; both return 1.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SslCertServiceIISCom;

namespace Example
{
    /// <summary>
    /// Plays the COM client that loads SslCertServiceIISCom on Windows, with the real classes.
    /// </summary>
    class Program
    {
        const string Usage = "usage: Example.exe <serverAddr> list | <serverAddr> bind <json> [certType] | <serverAddr> restore | petime [file]";

        static int Main(string[] args)
        {
            // The service is created outside the try so that the COMException handler can still
            // read its state message.
            SslCertServiceIIS service = new SslCertServiceIIS();
            try
            {
                // Install runs before every command, petime included.
                Install();
                if (args.Length >= 1 && args[0] == "petime")
                {
                    PeParser.Version version = new PeParser.Version();
                    // With only "petime", just the parameterless PE32 time is printed; the
                    // assembly-version and file-creation times are printed only when a path is
                    // given.
                    if (args.Length == 1)
                    {
                        Console.WriteLine("pe32 time: {0}", version.GetPe32Time());
                        return 0;
                    }
                    Console.WriteLine("pe32 time: {0}", version.GetPe32Time(args[1]));
                    Console.WriteLine("assembly version time: {0}", version.GetAssemblyVersionTime(args[1]));
                    Console.WriteLine("file creation time: {0}", version.GetFileCreationTime(args[1]));
                    return 0;
                }
                // For example, "srv" alone or "srv bind" without the JSON prints the usage and
                // returns 1, while "srv list" or "srv restore" passes.
                if (args.Length < 2 || (args[1] == "bind" && args.Length < 3))
                {
                    Console.WriteLine(Usage);
                    return 1;
                }

                service.Initialize(args[0]);
                string sitesAddr;
                // GetSitesInfo runs before every server command, not only list, just as the tests'
                // ListedService lists before binding or restoring. An unknown command is also
                // listed before the usage text is printed.
                service.GetSitesInfo(out sitesAddr);
                switch (args[1])
                {
                    case "list":
                        Console.WriteLine(sitesAddr);
                        break;
                    case "bind":
                        // certType defaults to 0. A value that is not a uint makes uint.Parse
                        // throw, which the general handler prints as its message.
                        service.BindCertToSite(args[2], args.Length > 3 ? uint.Parse(args[3]) : 0);
                        uint taskStep;
                        service.GetTaskStep(out taskStep);
                        int year, month, day;
                        service.GetCertExpireTime(out year, out month, out day);
                        Console.WriteLine("task step: {0}", taskStep);
                        Console.WriteLine("cert expire time: {0:yyyy-MM-dd}", new DateTime(year, month, day));
                        Console.WriteLine("web service root: {0}", service.GetWebServiceRootPath());
                        break;
                    case "restore":
                        service.RestoreWeb();
                        break;
                    default:
                        Console.WriteLine(Usage);
                        return 1;
                }
                service.UnInitialize();
                return 0;
            }
            catch (COMException)
            {
                // The COM error's own message is not shown; the service's state message is printed
                // instead, such as StateCode.InvalidParam in the tests.
                Console.WriteLine(service.GetStateMsg());
                return 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// An installer's part: the process directory gets the shipped Backup.xml that BackupWeb and
        /// RestoreWeb load, and the RunLog folder that RunLog writes into.
        /// </summary>
        static void Install()
        {
            string processDir = NSPathTool.PathTool.GetCurProcessDir();
            string backupXml = processDir + "Config\\Backup\\Backup.xml";
            // An existing Backup.xml is left untouched, so the records that BackupWeb wrote during
            // an earlier bind are still there for a later RestoreWeb.
            if (!File.Exists(backupXml))
            {
                Directory.CreateDirectory(processDir + "Config\\Backup");
                // The shipped copy is read from the application base directory, and the working
                // copy goes to the process directory.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "Backup", "Backup.xml"), backupXml);
            }
            // CreateDirectory does nothing if RunLog already exists, so Install can run on every
            // start.
            Directory.CreateDirectory(processDir + "RunLog");
        }
    }
}
