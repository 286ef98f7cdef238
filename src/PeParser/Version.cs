/*
 * Gives three ways to get a time for a built file: its file system creation time, a time worked
 * out from its assembly version, or the TimeDateStamp in its PE file header. The version method
 * treats Build as days and Revision as two-second units from a fixed base date. The PE method
 * checks the DOS and PE signatures, jumps to the file header and reads the stamp as Unix seconds.
 * The overload without arguments reads the header of the assembly that holds this class.
 */
using System;
using System.Reflection;
using System.IO;

namespace PeParser
{
    public class Version
    {
        delegate DateTime GetTime(string fileName);

        public DateTime GetFileCreationTime(string fileName)
        {
            FileInfo fileInfo = new FileInfo(fileName);
            return fileInfo.CreationTime;
        }

        public DateTime GetAssemblyVersionTime(string fileName)
        {
            Assembly assembly = Assembly.LoadFrom(fileName);
            System.Version version = assembly.GetName().Version;
            // Example: Build 100 and Revision 1800 give 100 days plus 3600 seconds, that is one
            // hour, after the base date.
            return new DateTime(2000,1,1).AddDays(version.Build).AddSeconds(version.Revision*2);
        }

        public DateTime GetPe32Time()
        {
            string fileName = this.GetType().Assembly.Location;
            return GetPe32Time(fileName);
        }

        public DateTime GetPe32Time(string fileName)
        {
            int val;
            
            using (BinaryReader r = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read)))
            {
                // IMAGE_DOS_HEADER(64)
                byte[] header = r.ReadBytes(2);
                string message = "invalid pe file";

                // ReadBytes returns fewer bytes at the end of the stream, so a file shorter than
                // two bytes is rejected here.
                if (header.Length != 2) 
                {
                    throw new Exception(message);                   
                }
                // The file must begin with the DOS "MZ" signature.
                if (header[0] != 0x4D || header[1] != 0x5A) 
                {
                    throw new Exception(message);
                }
                // IMAGE_DOS_HEADER::e_lfanew
                r.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                // e_lfanew gives the file offset where the PE signature starts.
                int offset = r.ReadInt32();

                r.BaseStream.Seek(offset, SeekOrigin.Begin);
                
                // IMAGE_FILE_HEADER::Signature
                header = r.ReadBytes(4);
                // An offset past the end makes this read come back short, so this check throws.
                if (header.Length != 4)
                {
                    throw new Exception(message);                   
                }
                // The four bytes must be "PE" followed by two zero bytes.
                if (header[0] != 0x50 || header[1] != 0x45 || header[2] != 0 || header[3] != 0x00)
                {
                    throw new Exception(message);
                }
                // IMAGE_FILE_HEADER::Machine
                // IMAGE_FILE_HEADER::NumberOfSections
                header = r.ReadBytes(4);
                if (header.Length != 4)
                {
                    throw new Exception(message);
                }
                // IMAGE_FILE_HEADER::TimeDateStamp
                val = r.ReadInt32();
            }
            
            DateTime dt = DateTime.SpecifyKind(new DateTime(1970,1,1), DateTimeKind.Utc);
            // The stamp is read as a signed Int32 of seconds since the Unix epoch in UTC and then
            // turned into local time. For example, 86400 is one day after the epoch.
            return dt.AddSeconds(val).ToLocalTime();
        }
    }
}
