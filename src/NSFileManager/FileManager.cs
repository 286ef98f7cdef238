/*
 * Deletes a file if it exists, and does nothing if it does not.
 */
using System;
using System.IO;


namespace NSFileManager
{
    public class FileManager
    {
        public static void DeleteFile(string filename)
        {
            if (File.Exists(filename))
            {
                FileInfo info = new FileInfo(filename);
                if(info.Attributes.ToString().IndexOf("ReadOnly") != -1)
                {
                    // Replacing all attributes with Normal clears ReadOnly, so File.Delete does
                    // not refuse a read-only file.
                    info.Attributes = FileAttributes.Normal;
                }

                File.Delete(filename);
            }
        }
    }
}
