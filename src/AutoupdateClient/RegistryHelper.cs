/*
 * Reads per-application settings from the registry under Software\<enum name>. The connection
 * string, data directory, program directory, language and active flag come from the current user;
 * shared directory, DB user and password come from the local machine. A missing key or value reads
 * as "", and the language and active flag turn that into defaults.
 */
using System;
using Microsoft.Win32;

namespace AutoupdateClient
{
    static class RegistryHelper
    {
        public static string GetConnectionString(AutoupdateLib.eApplication application)
        {
            return GetValue(Registry.CurrentUser, GetApplicationKey(application) + @"\LoginDlg", "connection_string");
        }

        public static string GetCurrentUserAutoupdateDataDir(AutoupdateLib.eApplication application)
        {
            return GetValue(Registry.CurrentUser, GetApplicationKey(application) + @"\user", "Data");
        }

        public static string GetCommonAutoupdateDataDir(AutoupdateLib.eApplication application)
        {
            return GetValue(Registry.LocalMachine, GetApplicationKey(application), "GemeinsameDaten");
        }

        public static string GetDbInstallationsUser(AutoupdateLib.eApplication application)
        {
            return GetValue(Registry.LocalMachine, GetApplicationKey(application), "DbInstallationsUser");
        }

        public static string GetDbPassword(AutoupdateLib.eApplication application)
        {
            return GetValue(Registry.LocalMachine, GetApplicationKey(application), "DbPassword");
        }

        public static string GetAutoupdateProgramDir(AutoupdateLib.eApplication application)
        {
            return GetValue(Registry.CurrentUser, GetApplicationKey(application) + @"\Allgemein", "PGM");
        }

        public static int GetLanguage(AutoupdateLib.eApplication application)
        {
            string strLanguage = GetValue(Registry.CurrentUser, GetApplicationKey(application), "Sprache");
            // An empty value gives language 1. A value such as "2" gives 2, and non-numeric text
            // throws FormatException.
            return (strLanguage.Length > 0) ? Convert.ToInt32(strLanguage) : 1;
        }

        public static bool IsAutoupdateAktiv(AutoupdateLib.eApplication application)
        {
            string strAktiv = GetValue(Registry.CurrentUser, GetApplicationKey(application), "AutoupdateAktiv");
            // A missing value or "0" gives false; any other number, for example "1", gives true.
            return (strAktiv.Length > 0) && (Convert.ToInt32(strAktiv) != 0);
        }

        public static bool ExistsUsersRegistryKey(AutoupdateLib.eApplication application)
        {
            // Only checks that the user subkey exists, without reading any value in it.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GetApplicationKey(application) + @"\user"))
            {
                return key != null;
            }
        }

        private static string GetApplicationKey(AutoupdateLib.eApplication application)
        {
            return @"Software\" + application.ToString();
        }

        private static string GetValue(RegistryKey hive, string strSubKey, string strValueName)
        {
            using (RegistryKey key = hive.OpenSubKey(strSubKey))
            {
                // ToString turns a REG_DWORD into its decimal text, which is the form GetLanguage
                // and IsAutoupdateAktiv parse.
                object objValue = (key == null) ? null : key.GetValue(strValueName);
                return (objValue == null) ? "" : objValue.ToString();
            }
        }
    }
}
