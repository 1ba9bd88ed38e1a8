// Beispiel: was ein Aufrufer der Autoupdate-Bibliothek tut, Schritt für Schritt mit jedem Ergebnis.
// Aufruf: mono AutoupdateBeispiel.exe <Applikation> <Download-URL> <Signatur>
using System;
using System.Xml;

static class Beispiel
{
    static int Main(string[] args)
    {
        // With any argument count other than three, the usage line is printed and the process
        // exits with 1. The only other exit with 1 is a failed InitApplication.
        if (args.Length != 3)
        {
            Console.WriteLine("Aufruf: AutoupdateBeispiel.exe <Applikation> <Download-URL> <Signatur>");
            return 1;
        }

        AutoupdateLib lib = new AutoupdateLib();
        bool bResult = lib.InitApplication(args[0]);
        Console.WriteLine("InitApplication: {0} {1}", bResult, lib.LastError);
        if (!bResult)
            return 1;
        lib.Updateart = AutoupdateLib.eUpdateart.Programm;
        Console.WriteLine("GetAutoupdateParameter: {0} {1}", lib.GetAutoupdateParameter(), lib.LastError);
        Console.WriteLine("IsLastUser: {0}", lib.IsLastUser());

        string strDownload = lib.DownloadUpdate(args[1], "", "", args[2]);
        Console.WriteLine("DownloadUpdate: {0}", strDownload);
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(strDownload);
        // The library answers in XML strings. Status is parsed as an integer and compared with the
        // enum values. If the status or error element is missing, the XmlElement indexer gives
        // null and the InnerText access throws.
        int iStatus = int.Parse(doc.DocumentElement["status"].InnerText);
        string strError = doc.DocumentElement["error"].InnerText;
        if (iStatus == (int)AutoupdateLib.eAutoupdatestatus.DownloadErfolgreich)
        {
            // InstallUpdate runs only after a successful download, using the updatePath from the
            // download result. Its status and error then replace those of the download.
            string strInstall = lib.InstallUpdate(doc.DocumentElement["updatePath"].InnerText, lib.InstallVersion, lib.DownloadVersion, args[1], 1, 0);
            Console.WriteLine("InstallUpdate: {0}", strInstall);
            doc.LoadXml(strInstall);
            iStatus = int.Parse(doc.DocumentElement["status"].InnerText);
            strError = doc.DocumentElement["error"].InnerText;
        }

        // Status and time are set before SetAutoupdateParameter is called. The status is therefore
        // the install result when an install ran, and the download result otherwise.
        lib.Status = iStatus;
        lib.LetzterAutoupdate = DateTime.Now;
        Console.WriteLine("SetAutoupdateParameter: {0} {1}", lib.SetAutoupdateParameter(), lib.LastError);
        Console.WriteLine("InsertAutoupdateLogEntry: {0}", lib.InsertAutoupdateLogEntry(0, Computer.GetComputerName(Computer.COMPUTER_NAME_FORMAT.ComputerNameDnsFullyQualified), new Uri(args[1]).Scheme, args[1],
            lib.InstallVersion, lib.DownloadVersion, iStatus, strError, iStatus == (int)AutoupdateLib.eAutoupdatestatus.InstallationErfolgreich, false));
        Console.WriteLine("GetAutoupdateStatusDescription: {0}", lib.GetAutoupdateStatusDescription(iStatus));
        return 0;
    }
}
