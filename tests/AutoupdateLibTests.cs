/*
 * xUnit tests drive AutoupdateLib through its public calls. Most tests get an instance from
 * TestUmgebung.Init and check properties or the XML replies of DownloadUpdate and InstallUpdate,
 * parsed with the Xml helper. The download test serves fixed bytes over a local HttpListener and
 * signs them with a new DSA key, whose public half it writes as AutoupdatePublicKey.xml. Other
 * tests run /bin/true, /bin/false and /bin/sleep, so they need those programs to exist.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Xunit;

public class AutoupdateLibTests
{
    [Fact]
    public void InitApplication_LiestVerzeichnisseAusDerRegistry()
    {
        AutoupdateLib lib = TestUmgebung.Init(AutoupdateLib.eUpdateart.Programm);
        Assert.Equal(TestUmgebung.strDataDir, lib.LocalInstallationsverzeichnis);
        Assert.Equal(TestUmgebung.strCommonDir, lib.CommonInstallationsverzeichnis);
        Assert.Equal(TestUmgebung.strDataDir + @"\Autoupdate.log", lib.LogPath);
        // ohne Integrated Security die SQL-Anmeldung aus der Registry (LocalMachine)
        SqlConnectionStringBuilder sqlConnectionString = new SqlConnectionStringBuilder((string)typeof(AutoupdateLib).GetField("_sSqlConnectionString", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lib));
        Assert.Equal("autoupdate_test", sqlConnectionString.UserID);
        Assert.Equal("Test-Passwort", sqlConnectionString.Password);
    }

    [Fact]
    public void InitApplication_Fehler()
    {
        AutoupdateLib lib = new AutoupdateLib();
        Assert.False(lib.InitApplication("Unbekannt"));
        Assert.Contains("'Unbekannt' is not supported", lib.LastError);
        Assert.False(lib.InitApplication("PlausEx"));
        Assert.Contains(@"LoginDlg\connection_string", lib.LastError);
    }

    [Fact]
    public void DownloadUpdate_PrueftDieSignatur()
    {
        byte[] byteSetup = new byte[] { 1, 2, 3, 4, 5 };
        DSACryptoServiceProvider dsa = new DSACryptoServiceProvider();
        // Only the public key is written (ToXmlString(false)). The signature is the DSA signature
        // of the SHA-1 hash of the five bytes, in Base64.
        File.WriteAllText(Path.Combine(TestUmgebung.strProgramDir, "AutoupdatePublicKey.xml"), dsa.ToXmlString(false));
        string strSignatur = Convert.ToBase64String(dsa.CreateSignature(SHA1.Create().ComputeHash(byteSetup)));

        // Port 0 lets the system pick a free port. The listener is stopped again so HttpListener
        // can bind that port; another process could take it in between.
        TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
        portFinder.Start();
        string strUrl = "http://127.0.0.1:" + ((IPEndPoint)portFinder.LocalEndpoint).Port + "/setup.exe";
        portFinder.Stop();
        HttpListener server = new HttpListener();
        server.Prefixes.Add(strUrl.Replace("setup.exe", ""));
        server.Start();
        new Thread(() =>
        {
            // After server.Stop, GetContext throws and IsListening turns false. The catch swallows
            // that exception so the loop can end.
            while (server.IsListening)
            {
                try
                {
                    HttpListenerContext context = server.GetContext();
                    context.Response.OutputStream.Write(byteSetup, 0, byteSetup.Length);
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }) { IsBackground = true }.Start();

        try
        {
            AutoupdateLib lib = TestUmgebung.Init(AutoupdateLib.eUpdateart.Programm);
            XmlElement result = Xml(lib.DownloadUpdate(strUrl, "", "", strSignatur));
            // The test expects status 5 for an accepted signature. The served bytes must then
            // arrive unchanged at updatePath.
            Assert.Equal("5", result["status"].InnerText);
            Assert.Equal(byteSetup, File.ReadAllBytes(result["updatePath"].InnerText));

            // This signature comes from a second, unrelated key pair, so it cannot verify against
            // the public key written above; status 4 and an "ist ungültig" error are expected.
            string strFalscheSignatur = Convert.ToBase64String(new DSACryptoServiceProvider().CreateSignature(SHA1.Create().ComputeHash(byteSetup)));
            result = Xml(lib.DownloadUpdate(strUrl, "", "", strFalscheSignatur));
            Assert.Equal("4", result["status"].InnerText);
            Assert.Contains("ist ungültig", result["error"].InnerText);
            Assert.False(File.Exists(Path.Combine(TestUmgebung.strDataDir, "setup.exe")));
            // After the rejected download, no setup.exe is left, and exactly one file named like
            // FileHelper.ArchiveFile output exists: setup_ followed by a 17-digit timestamp, then
            // .exe.
            Assert.Single(Directory.GetFiles(TestUmgebung.strDataDir, "setup_*.exe"));
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void DownloadUpdate_SchemaNichtUnterstuetzt()
    {
        AutoupdateLib lib = TestUmgebung.Init(AutoupdateLib.eUpdateart.Programm);
        XmlElement result = Xml(lib.DownloadUpdate("gopher://127.0.0.1/setup.exe", "", "", ""));
        Assert.Equal("4", result["status"].InnerText);
        Assert.Equal("Schema 'gopher' wird nicht unterstützt", result["error"].InnerText);
    }

    [Fact]
    public void InstallUpdate_StatusNachExitcode()
    {
        AutoupdateLib lib = TestUmgebung.Init(AutoupdateLib.eUpdateart.Programm);
        // /bin/true exits with 0 and is expected to give status 7 with an empty error. /bin/false
        // exits with 1 and is expected to give 6.
        Assert.Contains("<status>7</status><error></error>", lib.InstallUpdate("/bin/true", "1.0", "1.1", "http://127.0.0.1/setup.exe", 1, 42));
        Assert.Contains("<status>6</status>", lib.InstallUpdate("/bin/false", "1.0", "1.1", "http://127.0.0.1/setup.exe", 1, 42));
    }

    [Fact]
    public void IsLastUser_Programm()
    {
        string strProgramm = Path.Combine(TestUmgebung.strBasisDir, "SOSTAT.exe");
        // Copies sleep under the name SOSTAT.exe so a running process carries that module name.
        // The 500 ms wait gives the process time to start before IsLastUser looks for it.
        File.Copy("/bin/sleep", strProgramm, true);
        AutoupdateLib lib = TestUmgebung.Init(AutoupdateLib.eUpdateart.Programm);

        Process proc = Process.Start(strProgramm, "60");
        Thread.Sleep(500);
        try
        {
            Assert.False(lib.IsLastUser());
        }
        finally
        {
            // Kill and WaitForExit make sure the process is gone before the second IsLastUser call
            // expects true.
            proc.Kill();
            proc.WaitForExit();
        }
        Assert.True(lib.IsLastUser());
    }

    [Fact]
    public void Registry_SpracheUndStatusbeschreibung()
    {
        AutoupdateLib lib = TestUmgebung.Init(AutoupdateLib.eUpdateart.Programm);
        // The test environment is expected to store language 2, for which the status text is
        // French. Setting Language to 1 switches the same status 7 to German.
        Assert.Equal(2, lib.GetLanguage());
        Assert.True(lib.ExistsUsersRegistryKey());
        Assert.True(lib.IsAutoupdateAktiv());
        Assert.Equal("Installation effectuée avec succès", lib.GetAutoupdateStatusDescription(7));
        lib.Language = 1;
        Assert.Equal("Installation erfolgreich", lib.GetAutoupdateStatusDescription(7));

        AutoupdateLib plausEx = new AutoupdateLib();
        plausEx.InitApplication("PlausEx");
        // PlausEx is expected to have no Sprache or AutoupdateAktiv value. The test expects 1 and
        // false, the values RegistryHelper gives for missing entries.
        Assert.Equal(1, plausEx.GetLanguage());
        Assert.False(plausEx.IsAutoupdateAktiv());
    }

    /// <summary>
    /// Returns the root element of the reply. Malformed XML makes LoadXml throw XmlException and
    /// fails the test.
    /// </summary>
    private static XmlElement Xml(string strXml)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(strXml);
        return doc.DocumentElement;
    }
}
