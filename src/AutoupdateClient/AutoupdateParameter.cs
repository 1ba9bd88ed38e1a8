/*
 * Loads and stores one row of table autoupdate_parameter, keyed by application and update type,
 * which are sent as their enum names. GetAutoupdateParameter copies the row's ten columns into the
 * properties. SetAutoupdateParameter writes every property back, updating the row or inserting it
 * when none exists. Each call opens and closes its own connection, so the properties are the only
 * state shared between calls. Get is not required before Set: without it, Set writes the defaults
 * (empty strings, false, 0 and NULL dates). Dates equal to DateTime.MinValue stand for NULL in
 * both directions.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace AutoupdateClient
{
    // Die Autoupdate-Parameter einer Applikation und Updateart: eine Zeile der Tabelle autoupdate_parameter
    class AutoupdateParameter
    {
        #region Deklarationen
        /// <summary>
        /// The column order must match the ordinals 0 to 9 read in GetAutoupdateParameter and the
        /// order of the VALUES list in the INSERT.
        /// </summary>
        private const string SQL_COLUMNS = "download_version, install_version, installation_aktiv, installation_aktiv_seit, automatischer_update, automatische_installation, periodizitaet, status, letzter_update, letzter_autoupdate";

        private AutoupdateLib.eApplication _application;
        private AutoupdateLib.eUpdateart _updateart;
        private string _sSqlConnectionString;
        #endregion Deklarationen

        #region Properties
        /// <summary>
        /// The empty default makes a Set without a prior Get send an empty string. With a null
        /// value, AddWithValue would leave the parameter unsupplied and the command would fail.
        /// </summary>
        public string DownloadVersion { get; set; } = "";
        public string InstallVersion { get; set; } = "";
        public bool InstallationAktiv { get; set; }
        public DateTime InstallationAktivSeit { get; set; }
        public bool AutomatischerUpdate { get; set; }
        public bool AutomatischeInstallation { get; set; }
        public int Periodizitaet { get; set; }
        public int Status { get; set; }
        public DateTime LetzterUpdate { get; set; }
        public DateTime LetzterAutoupdate { get; set; }
        #endregion Properties

        #region Methoden
        /// <summary>
        /// Only stores the key and the connection string; the database is not touched until Get or
        /// Set.
        /// </summary>
        public AutoupdateParameter(AutoupdateLib.eApplication application, AutoupdateLib.eUpdateart updateart, string sSqlConnectionString)
        {
            _application = application;
            _updateart = updateart;
            _sSqlConnectionString = sSqlConnectionString;
        }

        public bool GetAutoupdateParameter()
        {
            bool bResult = false;

            using (SqlConnection sqlConnection = new SqlConnection(_sSqlConnectionString))
            {
                SqlCommand sqlCommand = new SqlCommand("SELECT " + SQL_COLUMNS + " FROM autoupdate_parameter WHERE applikation = @sApplication AND updateart = @sUpdateart", sqlConnection);
                sqlCommand.Parameters.AddWithValue("@sApplication", _application.ToString());
                sqlCommand.Parameters.AddWithValue("@sUpdateart", _updateart.ToString());

                sqlConnection.Open();
                using (SqlDataReader sdrReader = sqlCommand.ExecuteReader())
                {
                    // Read is false when no row matches. The properties then keep their previous
                    // values and the method returns false.
                    bResult = sdrReader.Read();
                    if (bResult)
                    {
                        // Version columns may be NULL and become "". The boolean and integer
                        // columns read next are read without a null check, so a NULL there throws
                        // SqlNullValueException.
                        DownloadVersion = sdrReader.IsDBNull(0) ? "" : sdrReader.GetString(0);
                        InstallVersion = sdrReader.IsDBNull(1) ? "" : sdrReader.GetString(1);
                        InstallationAktiv = sdrReader.GetBoolean(2);
                        InstallationAktivSeit = GetDateTime(sdrReader, 3);
                        AutomatischerUpdate = sdrReader.GetBoolean(4);
                        AutomatischeInstallation = sdrReader.GetBoolean(5);
                        Periodizitaet = sdrReader.GetInt32(6);
                        Status = sdrReader.GetInt32(7);
                        LetzterUpdate = GetDateTime(sdrReader, 8);
                        LetzterAutoupdate = GetDateTime(sdrReader, 9);
                    }
                }
            }
            return bResult;
        }

        public bool SetAutoupdateParameter()
        {
            bool bResult = false;

            using (SqlConnection sqlConnection = new SqlConnection(_sSqlConnectionString))
            {
                SqlCommand sqlCommand = new SqlCommand("UPDATE autoupdate_parameter SET download_version = @sDownloadVersion, install_version = @sInstallVersion, installation_aktiv = @bInstallationAktiv, installation_aktiv_seit = @dtInstallationAktivSeit, " +
                                                       "automatischer_update = @bAutomatischerUpdate, automatische_installation = @bAutomatischeInstallation, periodizitaet = @iPeriodizitaet, status = @iStatus, letzter_update = @dtLetzterUpdate, letzter_autoupdate = @dtLetzterAutoupdate " +
                                                       "WHERE applikation = @sApplication AND updateart = @sUpdateart", sqlConnection);
                sqlCommand.Parameters.AddWithValue("@sApplication", _application.ToString());
                sqlCommand.Parameters.AddWithValue("@sUpdateart", _updateart.ToString());
                sqlCommand.Parameters.AddWithValue("@sDownloadVersion", DownloadVersion);
                sqlCommand.Parameters.AddWithValue("@sInstallVersion", InstallVersion);
                sqlCommand.Parameters.AddWithValue("@bInstallationAktiv", InstallationAktiv);
                // The type is given explicitly because the value may be DBNull. GetDbDateTime
                // turns DateTime.MinValue into NULL, since SQL datetime starts in the year 1753
                // and year 1 would be out of range.
                sqlCommand.Parameters.Add("@dtInstallationAktivSeit", SqlDbType.DateTime).Value = GetDbDateTime(InstallationAktivSeit);
                sqlCommand.Parameters.AddWithValue("@bAutomatischerUpdate", AutomatischerUpdate);
                sqlCommand.Parameters.AddWithValue("@bAutomatischeInstallation", AutomatischeInstallation);
                sqlCommand.Parameters.AddWithValue("@iPeriodizitaet", Periodizitaet);
                sqlCommand.Parameters.AddWithValue("@iStatus", Status);
                sqlCommand.Parameters.Add("@dtLetzterUpdate", SqlDbType.DateTime).Value = GetDbDateTime(LetzterUpdate);
                sqlCommand.Parameters.Add("@dtLetzterAutoupdate", SqlDbType.DateTime).Value = GetDbDateTime(LetzterAutoupdate);

                sqlConnection.Open();
                // Success means exactly one row updated. Zero rows means no row exists for this
                // key yet, which leads to the INSERT below.
                bResult = sqlCommand.ExecuteNonQuery() == 1;
                if (!bResult)
                {
                    // Noch keine Zeile => anlegen
                    sqlCommand.CommandText = "INSERT INTO autoupdate_parameter (applikation, updateart, " + SQL_COLUMNS + ") " +
                                             "VALUES (@sApplication, @sUpdateart, @sDownloadVersion, @sInstallVersion, @bInstallationAktiv, @dtInstallationAktivSeit, @bAutomatischerUpdate, @bAutomatischeInstallation, @iPeriodizitaet, @iStatus, @dtLetzterUpdate, @dtLetzterAutoupdate)";
                    // The same command and parameters are reused. The INSERT lists the two key
                    // columns and then SQL_COLUMNS in the same order as the values.
                    bResult = sqlCommand.ExecuteNonQuery() == 1;
                }
            }
            return bResult;
        }

        // Ein nicht gesetztes Datum (DateTime.MinValue) steht in der Datenbank als NULL
        private static DateTime GetDateTime(SqlDataReader sdrReader, int iColumn)
        {
            return sdrReader.IsDBNull(iColumn) ? DateTime.MinValue : sdrReader.GetDateTime(iColumn);
        }

        private static object GetDbDateTime(DateTime dtValue)
        {
            // Any value other than DateTime.MinValue is passed unchanged; MinValue becomes
            // DBNull.Value.
            return (dtValue == DateTime.MinValue) ? (object)DBNull.Value : dtValue;
        }
        #endregion Methoden
    }
}
