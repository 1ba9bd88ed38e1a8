/*
 * Builds the shared test environment. On first use, the static constructor creates data, common
 * and program directories under a GUID-named temp folder and writes registry values for SOSTAT and
 * PlausEx. Init then returns a library bound to SOSTAT with the requested update type.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// Registry-Werte und Verzeichnisse, wie sie die installierte Applikation hinterlegt
static class TestUmgebung
{
    /// <summary>
    /// A new GUID per process keeps the directories of separate test runs apart.
    /// </summary>
    public static readonly string strBasisDir = Path.Combine(Path.GetTempPath(), "AutoupdateTests_" + Guid.NewGuid().ToString("N"));
    public static readonly string strDataDir = Path.Combine(strBasisDir, "data");
    public static readonly string strCommonDir = Path.Combine(strBasisDir, "common");
    public static readonly string strProgramDir = Path.Combine(strBasisDir, "pgm");
    /// <summary>
    /// The port comes from AUTOUPDATE_SQL_PORT; if it is unset, nothing follows the comma.
    /// </summary>
    public static readonly string strConnectionString = "Data Source=127.0.0.1," + Environment.GetEnvironmentVariable("AUTOUPDATE_SQL_PORT") + ";Initial Catalog=autoupdate;Connect Timeout=5";

    static TestUmgebung()
    {
        Directory.CreateDirectory(strDataDir);
        Directory.CreateDirectory(strCommonDir);
        Directory.CreateDirectory(strProgramDir);
        foreach (string strApplication in new[] { "SOSTAT", "PlausEx" })
        {
            SetValue(Registry.CurrentUser, strApplication + @"\user", "Data", strDataDir);
            SetValue(Registry.CurrentUser, strApplication + @"\Allgemein", "PGM", strProgramDir);
            SetValue(Registry.LocalMachine, strApplication, "GemeinsameDaten", strCommonDir);
        }
        SetValue(Registry.CurrentUser, @"SOSTAT\LoginDlg", "connection_string", strConnectionString);
        SetValue(Registry.LocalMachine, "SOSTAT", "DbInstallationsUser", "autoupdate_test");
        SetValue(Registry.LocalMachine, "SOSTAT", "DbPassword", "Test-Passwort");
        SetValue(Registry.CurrentUser, "SOSTAT", "Sprache", 2);
        SetValue(Registry.CurrentUser, "SOSTAT", "AutoupdateAktiv", 1);
        // Removes any PlausEx connection string so that only SOSTAT has one; passing false avoids
        // an exception when the value is absent.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\PlausEx\LoginDlg"))
        {
            key.DeleteValue("connection_string", false);
        }
    }

    public static AutoupdateLib Init(AutoupdateLib.eUpdateart updateart)
    {
        AutoupdateLib lib = new AutoupdateLib();
        // If InitApplication fails, the test fails with LastError.
        Assert.True(lib.InitApplication("SOSTAT"), lib.LastError);
        lib.Updateart = updateart;
        return lib;
    }

    /// <summary>
    /// Each path goes under Software in the given hive; CreateSubKey opens the key if it already
    /// exists.
    /// </summary>
    private static void SetValue(RegistryKey hive, string strSubKey, string strName, object objValue)
    {
        using (RegistryKey key = hive.CreateSubKey(@"Software\" + strSubKey))
        {
            key.SetValue(strName, objValue);
        }
    }
}
