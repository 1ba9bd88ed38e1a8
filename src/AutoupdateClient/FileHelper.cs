using System;
using System.IO;

namespace AutoupdateClient
{
    static class FileHelper
    {
        // Verschiebt die Datei unter einen Namen mit Zeitstempel, damit der nächste Download sie nicht überschreibt
        public static string ArchiveFile(string strPath)
        {
            string strExtension = Path.GetExtension(strPath);
            string strArchivePath = strPath.Substring(0, strPath.Length - strExtension.Length) + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + strExtension;
            File.Move(strPath, strArchivePath);
            return strArchivePath;
        }
    }
}
