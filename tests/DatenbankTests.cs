/*
 * Exercises AutoupdateLib against a live SQL Server whose port and registry settings come from
 * TestUmgebung. Each test gets a fresh library from TestUmgebung.Init, which loads the SOSTAT
 * application and sets the update type. The tests cover parameter saves and reads, a log insert,
 * the last-user check and a failing connection. Parameters are saved through one instance and read
 * back through a second, and the log row is checked by querying the table directly.
 */
using System;
using System.Data.SqlClient;
using Xunit;

// Gegen den SQL-Server-Stand-in, den test.sh startet
public class DatenbankTests
{
    [Fact]
    public void SetUndGetAutoupdateParameter()
    {
        DateTime dtSeit = new DateTime(2026, 3, 1, 8, 15, 30);
        AutoupdateLib lib = TestUmgebung.Init(AutoupdateLib.eUpdateart.Programm);
        // Before anything is saved in this test, the read must return false; LastError is shown if
        // it does not.
        Assert.False(lib.GetAutoupdateParameter(), lib.LastError);
        lib.DownloadVersion = "5.2";
        lib.InstallVersion = null;
        lib.InstallationAktiv = true;
        lib.InstallationAktivSeit = dtSeit;
        lib.AutomatischerUpdate = true;
        lib.AutomatischeInstallation = false;
        lib.Periodizitaet = 7;
        lib.Status = (int)AutoupdateLib.eAutoupdatestatus.DownloadErfolgreich;
        lib.LetzterUpdate = dtSeit.AddDays(1);
        Assert.True(lib.SetAutoupdateParameter(), lib.LastError);
        // A second save with a changed period must overwrite the first values, because the fresh
        // instance below expects 14.
        lib.Periodizitaet = 14;
        Assert.True(lib.SetAutoupdateParameter(), lib.LastError);

        AutoupdateLib gelesen = TestUmgebung.Init(AutoupdateLib.eUpdateart.Programm);
        Assert.True(gelesen.GetAutoupdateParameter(), gelesen.LastError);
        Assert.Equal("5.2", gelesen.DownloadVersion);
        // A null InstallVersion is expected to come back as an empty string.
        Assert.Equal("", gelesen.InstallVersion);
        Assert.True(gelesen.InstallationAktiv);
        Assert.Equal(dtSeit, gelesen.InstallationAktivSeit);
        Assert.True(gelesen.AutomatischerUpdate);
        Assert.False(gelesen.AutomatischeInstallation);
        Assert.Equal(14, gelesen.Periodizitaet);
        Assert.Equal(5, gelesen.Status);
        Assert.Equal(dtSeit.AddDays(1), gelesen.LetzterUpdate);
        // LetzterAutoupdate was never set, so it is expected back as DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, gelesen.LetzterAutoupdate);

        // Each value is saved and read back; WasLetzterAutoupdateToday must report false for
        // yesterday and true for now.
        gelesen.LetzterAutoupdate = DateTime.Now.AddDays(-1);
        Assert.True(gelesen.SetAutoupdateParameter() && gelesen.GetAutoupdateParameter());
        Assert.False(gelesen.WasLetzterAutoupdateToday());
        gelesen.LetzterAutoupdate = DateTime.Now;
        Assert.True(gelesen.SetAutoupdateParameter() && gelesen.GetAutoupdateParameter());
        Assert.True(gelesen.WasLetzterAutoupdateToday());
    }

    [Fact]
    public void InsertAutoupdateLogEntry()
    {
        AutoupdateLib lib = TestUmgebung.Init(AutoupdateLib.eUpdateart.Datenbank);
        Assert.True(lib.InsertAutoupdateLogEntry(4711, "PC1", "http", "setup.exe", "1.0", "1.1", 7, "", true, false));

        // Reads the log row back over a separate connection with its own SQL login, without going
        // through the library.
        using (SqlConnection connection = new SqlConnection(TestUmgebung.strConnectionString + ";User ID=test;Password=test"))
        {
            SqlCommand command = new SqlCommand("SELECT applikation, updateart, version_neu, status_id, installation, [timestamp] FROM autoupdate_log WHERE sltr_id = 4711", connection);
            connection.Open();
            using (SqlDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("SOSTAT", reader.GetString(0));
                Assert.Equal("Datenbank", reader.GetString(1));
                Assert.Equal("1.1", reader.GetString(2));
                Assert.Equal(7, reader.GetInt32(3));
                Assert.True(reader.GetBoolean(4));
                Assert.Equal(DateTime.Today, reader.GetDateTime(5).Date);
            }
        }
    }

    [Fact]
    public void IsLastUser_Datenbank()
    {
        AutoupdateLib lib = TestUmgebung.Init(AutoupdateLib.eUpdateart.Datenbank);
        // With Pooling=false this is a separate unpooled session, and it stays open while
        // IsLastUser is called; the test still expects true.
        using (SqlConnection andere = new SqlConnection(TestUmgebung.strConnectionString + ";User ID=test;Password=test;Pooling=false"))
        {
            andere.Open();
            Assert.True(lib.IsLastUser());
        }
    }

    [Fact]
    public void GetAutoupdateParameter_OhneServer()
    {
        AutoupdateLib lib = TestUmgebung.Init(AutoupdateLib.eUpdateart.Programm);
        // Connecting to port 1 with a two-second timeout is expected to fail, and LastError must
        // report a SqlException.
        Assert.True(lib.InitSqlConnectionString("Data Source=127.0.0.1,1;Initial Catalog=autoupdate;Connect Timeout=2"));
        Assert.False(lib.GetAutoupdateParameter());
        Assert.Contains("SqlException", lib.LastError);
    }
}
