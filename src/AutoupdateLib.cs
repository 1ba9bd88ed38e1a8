/*
 * Drives the update client for one supported application. InitApplication reads the directories
 * and the database connection from the registry. GetAutoupdateParameter loads the stored update
 * settings that most properties forward to. DownloadUpdate fetches a package over HTTP(S) or
 * FTP(S) into the current-user data directory and accepts it only if a DSA signature over its
 * SHA-1 hash verifies. InstallUpdate passes the package to a separate service. Results come back
 * either as a bool with text in LastError or as small XML strings that carry an eAutoupdatestatus
 * number.
 */
using System;
using System.Security;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml;
using AutoupdateClient;

public class AutoupdateLib
{
    #region Deklarationen

    private bool _bResumeInstallation;
    /// <summary>
    /// Set only by InitApplication and stays Undefined until a name is recognized. Every registry
    /// lookup, module check, connection name and log row is keyed on it.
    /// </summary>
    private eApplication _application;
    /// <summary>
    /// Current-user data directory read from the registry. Downloads are saved here and LogPath
    /// builds on it; LocalInstallationsverzeichnis can replace it.
    /// </summary>
    private string _sCurrentUserAutoupdateDataDir;
    private string _sCommonAutoupdateDataDir;
    /// <summary>
    /// Program directory; VerifySignatur reads AutoupdatePublicKey.xml from here.
    /// </summary>
    private string _sAutoupdateProgramDir;
    /// <summary>
    /// Completed connection string from CompleteConnectionString. It is used for every database
    /// call and is handed to AutoupdateParameter.
    /// </summary>
    private string _sSqlConnectionString;
    /// <summary>
    /// Both are filled from the registry by CompleteConnectionString, and they go into the
    /// connection string only when integrated security is off.
    /// </summary>
    private string _sDbInstallationsUser;
    private string _sDbPassword;
    private int _iLanguage;
    /// <summary>
    /// Text of the latest failure. InitApplication clears it first; other methods only overwrite it
    /// on failure.
    /// </summary>
    private string _sLastError;
    /// <summary>
    /// Starts at 0, which matches neither eUpdateart member, so it must be set before IsLastUser or
    /// GetAutoupdateParameter is used.
    /// </summary>
    private eUpdateart _updateart;
    /// <summary>
    /// Null until GetAutoupdateParameter runs, so any property that forwards to it throws
    /// NullReferenceException before then.
    /// </summary>
    private AutoupdateParameter _autoupdateParameter;
    #endregion Deklarationen

    #region Enum
    /// <summary>
    /// Chooses which check IsLastUser runs. It is sent as a number in InstallUpdate and stored as a
    /// name in the log table.
    /// </summary>
    public enum eUpdateart
    {
        Programm = 1,
        Datenbank = 2,
    }

    /// <summary>
    /// These numbers appear in the XML that DownloadUpdate returns and are mapped to text by
    /// GetAutoupdateStatusDescription, so the values must stay fixed.
    /// </summary>
    public enum eAutoupdatestatus
    {
        KeineAktionDurchgefuehrt = 0, // keine Aktion durchgeführt 
        AnfrageNichtErfolgreich = 1, // Anfrage nicht erfolgreich
        AnfrageErfolgreichOhneUpdates = 2, // Anfrage erfolgreich ohne Updates
        AnfrageErfolgreichMitUpdates = 3, // Anfrage erfolgreich mit Updates
        DownloadNichtErfolgreich = 4, // Download nicht erfolgreich
        DownloadErfolgreich = 5, // Download erfolgreich
        InstallationNichtErfolgreich = 6, // Installation nicht erfolgreich
        InstallationErfolgreich = 7, // Installation erfolgreich
        ProgrammInstallationInProgress = 8, // ProgrammInstallation In Progress
    }

    public enum eApplication
    {
        Undefined = 0,
        SOSTAT = 1,
        PlausEx = 2
    }
    #endregion Enum

    #region Properties

    public eApplication Application
    {
        get { return _application; }
    }

    public eUpdateart Updateart
    {
        get { return _updateart; }
        set { _updateart = value; }
    }

    public bool ResumeInstallation
    {
        get { return _bResumeInstallation; }
        set { _bResumeInstallation = value; }
    }

    public string LocalInstallationsverzeichnis
    {
        get { return _sCurrentUserAutoupdateDataDir; }
        set { _sCurrentUserAutoupdateDataDir = value; }
    }

    public string CommonInstallationsverzeichnis
    {
        get { return _sCommonAutoupdateDataDir; }
    }

    public string DownloadVersion
    {
        get { return _autoupdateParameter.DownloadVersion; }
        set
        {
            // A null is stored as an empty string, so a value set through this property is never
            // null.
            if (value == null)
                _autoupdateParameter.DownloadVersion = "";
            else
                _autoupdateParameter.DownloadVersion = value;
        }
    }

    public string InstallVersion
    {
        get { return _autoupdateParameter.InstallVersion; }
        set
        {
            if (value == null) 
                _autoupdateParameter.InstallVersion = "";
            else
                _autoupdateParameter.InstallVersion = value;
        }
    }

    public bool InstallationAktiv
    {
        get { return _autoupdateParameter.InstallationAktiv; }
        set { _autoupdateParameter.InstallationAktiv = value; }
    }

    public DateTime InstallationAktivSeit
    {
        get { return _autoupdateParameter.InstallationAktivSeit; }
        set { _autoupdateParameter.InstallationAktivSeit = value; }
    }

    public bool AutomatischerUpdate
    {
        get { return _autoupdateParameter.AutomatischerUpdate; }
        set { _autoupdateParameter.AutomatischerUpdate = value; }
    }

    public bool AutomatischeInstallation
    {
        get { return _autoupdateParameter.AutomatischeInstallation; }
        set { _autoupdateParameter.AutomatischeInstallation = value; }
    }

    public int Periodizitaet
    {
        get { return _autoupdateParameter.Periodizitaet; }
        set { _autoupdateParameter.Periodizitaet = value; }
    }

    public int Status
    {
        get { return _autoupdateParameter.Status; }
        set { _autoupdateParameter.Status = value; }
    }

    public DateTime LetzterUpdate
    {
        get { return _autoupdateParameter.LetzterUpdate; }
        set { _autoupdateParameter.LetzterUpdate = value; }
    }
    
    public DateTime LetzterAutoupdate
    {
        get { return _autoupdateParameter.LetzterAutoupdate; }
        set { _autoupdateParameter.LetzterAutoupdate = value; }
    }

    /// <summary>
    /// Null when the data directory is unset or empty. Otherwise, for example, D:\Upd gives
    /// D:\Upd\Autoupdate.log.
    /// </summary>
    public string LogPath
    {
        get
        {
            if ((_sCurrentUserAutoupdateDataDir == null) || (_sCurrentUserAutoupdateDataDir.Length <= 0))
                return null;
            return _sCurrentUserAutoupdateDataDir + @"\Autoupdate.log";
        }
    }

    public string LastError
    {
        get { return _sLastError; }
    }

    public int Language
    {
        get { return _iLanguage; }
        set { _iLanguage = value; }
    }
    #endregion Properties

    #region Methoden

    #region Initialisierung

    public AutoupdateLib()
    {
        // InitApplication and then GetAutoupdateParameter must run before the forwarding
        // properties can be used.
        _autoupdateParameter = null;
        _bResumeInstallation = false;
    }

    /// <summary>
    /// Matches the name exactly and case-sensitively, then runs the directory and connection-string
    /// setup in order. It stops at the first failing step, so LastError describes that step.
    /// </summary>
    public bool InitApplication(string sApplication)
    {
        bool bResult = false;
        _sLastError = "";

        switch (sApplication)
        {
            case "SOSTAT":
                _application = eApplication.SOSTAT;
                // Only this application reads its language from the registry. For the other one,
                // Language keeps whatever value it had before.
                Language = GetLanguage();
                break;
            case "PlausEx":
                _application = eApplication.PlausEx;
                break;
            default:
                _application = eApplication.Undefined;
                break;
        }

        if (_application == eApplication.Undefined)
        {
            bResult = false;
            _sLastError = string.Format("[AutoupdateLib] Application '{0}' is not supported", sApplication);
        }
        else
        {
            // Each later step runs only if every earlier one returned true.
            bResult = InitCurrentUserAutoupdateDataDir();
            if (bResult)
                bResult = InitCommonAutoupdateDataDir();
            if (bResult)
                bResult = InitAutoupdateProgramDir();
            if (bResult)
            {
                // The raw registry connection string is read here and again in InstallUpdate. An
                // empty value fails initialisation with the message below.
                string sConnectionString = RegistryHelper.GetConnectionString(_application);
                if (sConnectionString.Length > 0)
                    bResult = InitSqlConnectionString(sConnectionString);
                else
                {
                    bResult = false;
                    _sLastError = @"[AutoupdateLib] Registry-Key CurrentUser 'LoginDlg\connection_string' was not found";
                }
            }
        }
        return bResult;
    }

    /// <summary>
    /// Returns false and sets LastError when the registry value is empty. An exception is also
    /// caught and stored as text instead of being passed on.
    /// </summary>
    private bool InitCurrentUserAutoupdateDataDir()
    {
        bool bResult = false;
        try
        {
            _sCurrentUserAutoupdateDataDir = RegistryHelper.GetCurrentUserAutoupdateDataDir(_application);
            if (_sCurrentUserAutoupdateDataDir.Length > 0)
                bResult = true;
            else
            {
                bResult = false;
                _sLastError = @"[AutoupdateLib] Registry-Key CurrentUser 'user\Data' was not found";
            }
        }
        catch (Exception e)
        {
            _sLastError = string.Format("Error in AutoupdateLib.InitCurrentUserAutoupdateDataDir:\n{0}", e.ToString());
        }
        return bResult;
    }

    /// <summary>
    /// Same pattern as the current-user directory, but it reads the machine-wide data directory.
    /// </summary>
    private bool InitCommonAutoupdateDataDir()
    {
        bool bResult = false;
        try
        {
            _sCommonAutoupdateDataDir = RegistryHelper.GetCommonAutoupdateDataDir(_application);
            if (_sCommonAutoupdateDataDir.Length > 0)
                bResult = true;
            else
            {
                bResult = false;
                _sLastError = @"[AutoupdateLib] Registry-Key LocalMachine 'GemeinsameDaten' was not found";
            }
        }
        catch (Exception e)
        {
            _sLastError = string.Format("Error in AutoupdateLib.InitCommonAutoupdateDataDir:\n{0}", e.ToString());
        }
        return bResult;
    }

    /// <summary>
    /// Same pattern. Its result is the directory that holds the public key used for signature
    /// checks.
    /// </summary>
    private bool InitAutoupdateProgramDir()
    {
        bool bResult = false;
        try
        {
            _sAutoupdateProgramDir = RegistryHelper.GetAutoupdateProgramDir(_application);
            if (_sAutoupdateProgramDir.Length > 0)
                bResult = true;
            else
            {
                bResult = false;
                _sLastError = @"[AutoupdateLib] Registry-Key CurrentUser 'Allgemein\PGM' was not found";
            }
        }
        catch (Exception e)
        {
            _sLastError = string.Format("Error in AutoupdateLib.InitAutoupdateProgramDir:\n{0}", e.ToString());
        }
        return bResult;
    }

    /// <summary>
    /// Can also be called directly to replace the connection string. An empty result from
    /// CompleteConnectionString counts as failure, and that method's LastError text is nested into
    /// the new message.
    /// </summary>
    public bool InitSqlConnectionString(string pstrConnectionString)
    {
        bool bResult = false;
        try
        {
            if (pstrConnectionString.Length > 0)
            {
                _sSqlConnectionString = CompleteConnectionString(pstrConnectionString);
                if (_sSqlConnectionString.Length > 0)
                    bResult = true;
                else
                {
                    bResult = false;
                    _sLastError = string.Format("[AutoupdateLib] ConnectionString '{0}' could not be completed:\n{1}", pstrConnectionString, _sLastError);
                }
            }
            else
            {
                bResult = false;
                _sLastError = @"[AutoupdateLib] Registry-Key CurrentUser 'LoginDlg\connection_string' was not found";
            }
        }
        catch (Exception e)
        {
            _sLastError = string.Format("Error in AutoupdateLib.InitSqlConnectionString:\n{0}", e.ToString());
        }
        return bResult;
    }
    #endregion Initialisierung

    /// <summary>
    /// Builds a new AutoupdateParameter from the current application, Updateart and connection
    /// string on every call. Updateart must therefore be set first, and values set through the
    /// properties on the previous object are discarded.
    /// </summary>
    public bool GetAutoupdateParameter()
    {
        bool bResult = false;
        try
        {
            _autoupdateParameter = new AutoupdateParameter(_application, _updateart, _sSqlConnectionString);
            bResult = _autoupdateParameter.GetAutoupdateParameter();
        }
        catch (Exception e)
        {
            _sLastError = string.Format("Error in AutoupdateLib.GetAutoupdateParameter:\n{0}", e.ToString());
        }
        return bResult;
    }

    /// <summary>
    /// Returns false without any error text when no parameters have been loaded yet.
    /// </summary>
    public bool SetAutoupdateParameter()
    {
        bool bResult = false;
        try
        {
            if (_autoupdateParameter != null)
                bResult = _autoupdateParameter.SetAutoupdateParameter();
        }
        catch (Exception e)
        {
            _sLastError = string.Format("Error in AutoupdateLib.SetAutoupdateParameter:\n{0}", e.ToString());
        }
        return bResult;
    }

    /// <summary>
    /// Chooses the check by Updateart; any value other than the two members returns false.
    /// </summary>
    public bool IsLastUser()
    {
        bool bResult = false;

        if (_updateart == eUpdateart.Datenbank)
            bResult = IsLastDatabaseUser();
        else if (_updateart == eUpdateart.Programm)
            bResult = IsLastProgrammUser();
        return bResult;
    }

    /// <summary>
    /// Counts other sessions on the same database that are neither background nor sleeping, leaving
    /// out this connection's own spid. It returns true only when the count is 0, and SQL errors
    /// propagate.
    /// </summary>
    private bool IsLastDatabaseUser()
    {
        bool bResult = false;

        using (SqlConnection sqlConnection = new SqlConnection(_sSqlConnectionString))
        {
            SqlCommand sqlCommand = new SqlCommand("SELECT count(*) FROM master..sysprocesses WHERE dbid > 0 and db_name(dbid) = @DBName and spid != @@spid and status != 'background' and status != 'sleeping'", sqlConnection);
            sqlCommand.Parameters.Add("@DBName", SqlDbType.VarChar);
            // The database name comes from the connection string, so it is already known before
            // Open.
            sqlCommand.Parameters["@DBName"].Value = sqlConnection.Database;

            try
            {
                sqlConnection.Open();
                bResult = Convert.ToInt32(sqlCommand.ExecuteScalar()) == 0;
            }
            catch (Exception)
            {
                throw;
            }
        }
        return bResult;
    }

    /// <summary>
    /// Asks PsApiHelper about loaded modules and treats a result of 0 as the module not being in
    /// use. An unrecognized application returns false.
    /// </summary>
    private bool IsLastProgrammUser()
    {
        bool bResult = false;
        string strModuleNameOnly = null;
        string strAlternativeName = null;

        try
        {
            switch(_application)
            {
                case eApplication.SOSTAT:
                    strModuleNameOnly = "SOSTATShell.exe";
                    strAlternativeName = "SOSTAT.exe";
                    break;
                case eApplication.PlausEx:
                    strModuleNameOnly = "genimpex.dll";
                    break;
                default:
                    strModuleNameOnly = "";
                    break;
            }

            if (string.IsNullOrEmpty(strModuleNameOnly) == false)
            {
                int result = PsApiHelper.FindProcessModule(strModuleNameOnly);
                bResult = (result == 0);
                if (string.IsNullOrWhiteSpace(strAlternativeName) == false)
                {
                    result = PsApiHelper.FindProcessModule(strAlternativeName);
                    // Both names must report 0: for example, 0 and 0 give true, while 0 and 1 give
                    // false.
                    bResult = bResult && (result == 0);
                }
            }
        }
        catch(Exception)
        {
            throw;
        }

        return bResult;
    }

    /// <summary>
    /// Exceptions raised inside are turned into the same failure XML. The caller gets status
    /// DownloadErfolgreich with the saved path, or DownloadNichtErfolgreich with an escaped error
    /// text.
    /// </summary>
    public string DownloadUpdate(string pstrDownloadURL, string pstrUser, string pstrPassword, string pstrSignatur)
    {
        string strResult = null;
        string strError = null;
        bool bResult = false;
        string strScheme = null;
        string strDestinationPath = null;
        bool bSsl = false;

        strError = "";
        strDestinationPath = "";
        try
        {
            // URL check
            Uri objURI = new Uri(pstrDownloadURL);
            // An invalid URL throws UriFormatException here, which lands in the catch below with
            // its message as the error.
            strScheme = objURI.Scheme;
            // destination
            strDestinationPath = GetDestinationPath(pstrDownloadURL);

            if ((strScheme == "http") | (strScheme == "https"))
 // HTTP        
                bResult = GetHttpFile(pstrDownloadURL, pstrUser, pstrPassword, strDestinationPath);

            else if ((strScheme == "ftp") | (strScheme == "ftps"))
            { // FTP        
                // FtpWebRequest only accepts the ftp scheme, so an ftps URL is rewritten and
                // encryption is requested through EnableSsl instead.
                if (strScheme == "ftps")
                {
                    pstrDownloadURL = pstrDownloadURL.Replace("ftps://","ftp://");
                    bSsl = true;
                }
                bResult = GetFtpFile(pstrDownloadURL, bSsl, pstrUser, pstrPassword, strDestinationPath);
            }
            else
            { 
                bResult = false;
                // Other schemes fail without writing any file.
                strError = "Schema '" + strScheme + "' wird nicht unterstützt";
            }

            if (bResult)
            {
                // Signaturprüfung
                bResult = VerifySignatur(strDestinationPath, pstrSignatur);
                if (!bResult)
                {
                    // Fehler => File archivieren
                    string strArchivePath = ArchiveFile(strDestinationPath);
                    strError = "Signatur '" + pstrSignatur + "' von '" + strArchivePath + "' ist ungültig. Die Datei wurde archiviert.";
                }
            }
            // Result
            if (bResult)
                strResult = "<DownloadUpdate><status>" + Convert.ToInt32(eAutoupdatestatus.DownloadErfolgreich).ToString() + "</status><updatePath>" + SecurityElement.Escape(strDestinationPath) + "</updatePath><error/></DownloadUpdate>";
            else
                strResult = "<DownloadUpdate><status>" + Convert.ToInt32(eAutoupdatestatus.DownloadNichtErfolgreich).ToString() + "</status><updatePath/><error>" + SecurityElement.Escape(strError) + "</error></DownloadUpdate>";
        }
        catch(Exception e)
        {
            strError = e.Message;
            strResult = "<DownloadUpdate><status>" + Convert.ToInt32(eAutoupdatestatus.DownloadNichtErfolgreich).ToString() + "</status><updatePath/><error>" + SecurityElement.Escape(strError) + "</error></DownloadUpdate>";
        }

        return strResult;
    }

    public string GetDestinationPath(string psDownloadURL)
    {
        string strDir = _sCurrentUserAutoupdateDataDir;
        Uri objUri = new Uri(psDownloadURL);
        FileInfo fi = new FileInfo(objUri.LocalPath);
        string strFile = fi.Name;
        return strDir + @"\" + strFile;
    }

    private bool GetHttpFile(string psURL, string psUsername, string psPassword, string psDestinationPath)
    {
        bool result = false;
        HttpWebRequest objRequest = null;
        HttpWebResponse objResponse = null;
        Stream objStream = null;

        try
        {
            // The callback is set on ServicePointManager, so it applies to every later request in
            // the process, not just this one.
            ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;
            objRequest = (HttpWebRequest)WebRequest.Create(psURL);
            // Credentials are sent only when a user name is given; a null user name throws here.
            if (psUsername.Length > 0)
                objRequest.Credentials = new NetworkCredential(psUsername, psPassword);
            objResponse = (HttpWebResponse)objRequest.GetResponse();
            // Only codes below 300 are accepted. GetResponse already throws WebException for most
            // error codes before this point.
            if (objResponse.StatusCode < HttpStatusCode.MultipleChoices)
            {
                objStream = objResponse.GetResponseStream();
                if (objStream == null)
                    throw new ApplicationException("[AutoupdateLib.GetHttpFile] WebRequest to URL '" + psURL + "' returned: " + objResponse.StatusDescription);
                // Stream speichern
                result = SaveStream(objStream, psDestinationPath);
            }
            else
                throw new ApplicationException("[AutoupdateLib.GetHttpFile] WebRequest to URL '" + psURL + "' returned: " + objResponse.StatusDescription);
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (objStream != null)
                objStream.Close();
            if (objResponse != null)
                objResponse.Close();
        }
        return result;
    }

    /// <summary>
    /// Accepts a server certificate only when the platform reports no policy errors at all.
    /// </summary>
    public bool RemoteCertificateValidationCallback(Object sender,System.Security.Cryptography.X509Certificates.X509Certificate certificate,System.Security.Cryptography.X509Certificates.X509Chain chain,System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    }

    private bool GetFtpFile(string psURL, bool bEnableSsl, string psUsername, string psPassword, string psDestinationPath)
    {
        bool result = false;
        Stream objStream = null;
        FtpWebResponse objResponse = null;
        FtpWebRequest objRequest = null;

        try
        {
            ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;
            objRequest = (FtpWebRequest)WebRequest.Create(psURL);
            if (psUsername.Length > 0)
                objRequest.Credentials = new NetworkCredential(psUsername, psPassword);
            // DownloadFile retrieves the file. SSL is used only when the caller derived it from an
            // ftps URL.
            objRequest.Method = WebRequestMethods.Ftp.DownloadFile;
            objRequest.EnableSsl = bEnableSsl;
            objResponse = (FtpWebResponse)objRequest.GetResponse();
            // Codes below 331 (SendUserCommand) count as success, which covers the 1xx and 2xx
            // replies of a started or completed transfer.
            if (objResponse.StatusCode < FtpStatusCode.SendUserCommand)
            {
                objStream = objResponse.GetResponseStream();
                if (objStream == null)
                    throw new ApplicationException("[AutoupdateLib.GetFtpFile] WebRequest to URL '" + psURL + "' returned: " + objResponse.StatusDescription);
                // Stream speichern
                result = SaveStream(objStream, psDestinationPath);
            }
            else
                throw new ApplicationException("[AutoupdateLib.GetFtpFile] WebRequest to URL '" + psURL + "' returned: " + objResponse.StatusDescription);
        }
        catch (WebException)
        {
            throw;
        }
        finally
        {
            if (objStream != null)
                objStream.Close();
            if (objResponse != null)
                objResponse.Close();
        }
        return result;
    }

    /// <summary>
    /// Copies the stream in chunks of up to 4096 bytes until Read returns 0. FileMode.Create
    /// truncates any existing file, and errors propagate after both objects are closed.
    /// </summary>
    private bool SaveStream(Stream stream, string strDestinationPath)
    {
        bool bResult = false;
        FileStream objFile = null;
        BinaryWriter objWriter = null;

        try
        {
            byte[] bytes = new byte[4097];
            int bytesRead = 0;

            objFile = new FileStream(strDestinationPath, FileMode.Create);
            objWriter = new BinaryWriter(objFile);

            do
            {
                bytesRead = stream.Read(bytes, 0, 4096);
                if (bytesRead > 0)
                    objWriter.Write(bytes, 0, bytesRead);
            } while (bytesRead > 0);

            bResult = true;
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (objFile != null)
                objFile.Close();
            if (objWriter != null)
                objWriter.Close();
        }
        return bResult;
    }

    /// <summary>
    /// Hashes the whole file in memory with SHA-1, decodes the Base64 signature and verifies it
    /// with the DSA public key stored as XML in the program directory. A missing key file, a
    /// malformed key or bad Base64 throws instead of returning false.
    /// </summary>
    private bool VerifySignatur(string pstrDestinationPath, string pstrSignatur)
    {
        byte[] hashData = File.ReadAllBytes(pstrDestinationPath);
        SHA1 sha = SHA1.Create();
        byte[] byteHash = sha.ComputeHash(hashData);
        byte[] byteSignature = Convert.FromBase64String(pstrSignatur);

        // Öffentlichen Schlüssel laden 
        DSACryptoServiceProvider DSA = new DSACryptoServiceProvider(); 
        string strPublicKey = ReadXML(_sAutoupdateProgramDir + @"\AutoupdatePublicKey.xml");
        DSA.FromXmlString(strPublicKey); 

        // Die Signatur prüfen 
        return DSA.VerifySignature(byteHash, byteSignature); 
    }

    /// <summary>
    /// Reads the whole file as text and returns it unchanged for FromXmlString.
    /// </summary>
    private string ReadXML(string strFileName) 

    { 
        StreamReader SReader = new StreamReader(strFileName); 
        string strFileContent = SReader.ReadToEnd(); 
        SReader.Close(); 
        return strFileContent; 
    }

    /// <summary>
    /// Sends the setup details, local data directory, raw connection string and language to the
    /// service as an InstallUpdate request. The reply must be XML whose root has status and error
    /// children, otherwise LoadXml or the OuterXml access throws. The result repeats the arguments
    /// and then those two elements.
    /// </summary>
    public string InstallUpdate(string pstrSetupFile, string pstrVersion, string pstrUpdateVersion, string pstrDownloadURL, int piActiveDownload, int piSozialleistungstraegerId)
    {
        string strArguments = null;
        string strResult = null;
        XmlNode node1 = null;
        XmlNode node2 = null;

        strArguments =  "<setupFile>" + SecurityElement.Escape(pstrSetupFile) + "</setupFile>" +
                        "<version>" + pstrVersion + "</version>" +
                        "<updateArt>" + Convert.ToInt32(_updateart).ToString() + "</updateArt>" +
                        "<updateVersion>" + pstrUpdateVersion + "</updateVersion>" +
                        "<downloadURL>" + SecurityElement.Escape(pstrDownloadURL) + "</downloadURL>" +
                        "<activeDownload>" + piActiveDownload.ToString() + "</activeDownload>" +
                        "<sozialleistungstraegerId>" + piSozialleistungstraegerId.ToString() + "</sozialleistungstraegerId>" +
                        "<localAutoupdateDataDir>" + SecurityElement.Escape(_sCurrentUserAutoupdateDataDir) + "</localAutoupdateDataDir>" +
                        "<connectionString>" + SecurityElement.Escape(RegistryHelper.GetConnectionString(_application)) + "</connectionString>" +
                        "<language>" + _iLanguage.ToString() + "</language>";

        strResult = ServiceHelper.ProcessAutoupdateServiceRequest(_application, "InstallUpdate", strArguments);
        
        // Result zusammenbauen
        // Level 1
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(strResult);
        node1 = doc.DocumentElement.SelectSingleNode("status");
        node2 = doc.DocumentElement.SelectSingleNode("error");

        return "<InstallUpdate>" + strArguments + node1.OuterXml + node2.OuterXml + "</InstallUpdate>";
    }

    /// <summary>
    /// Writes one log row stamped with the server time from GetDate(). Application and Updateart
    /// are stored as enum names such as Programm. It returns true only when exactly one row was
    /// inserted, and database errors propagate.
    /// </summary>
    public bool InsertAutoupdateLogEntry(int pintSozialleistungstraegerId, string pstrIdentifikation, string pstrKommunikation, string pstrDownload, string pstrVersion, string pstrUpdateVersion, int pintAutoupdateStatus, string pstrFehlermeldung, bool pbInstallationAbgeschlossen, bool pbSendFeedback)
    {
        bool bResult = false;

        using (SqlConnection sqlConnection = new SqlConnection(_sSqlConnectionString))
        {
            SqlCommand sqlCommand = new SqlCommand("INSERT INTO autoupdate_log (timestamp, sltr_id, identifikation, kommunikation, download, applikation, updateart, version_alt, version_neu, status_id, fehlermeldung, installation, sendfeedback) " +
                                                   "VALUES (GetDate(), @iSozialleistungstraegerId, @sIdentifikation, @sKommunikation, @sDownload, @sApplication, @sUpdateart, @sVersionAlt, @sVersionNeu, @iStatus, @sFehlermeldung, @bInstallation, @bSendFeedback)", sqlConnection);
            sqlCommand.Parameters.AddWithValue("@iSozialleistungstraegerId", pintSozialleistungstraegerId);
            sqlCommand.Parameters.AddWithValue("@sIdentifikation", pstrIdentifikation);
            sqlCommand.Parameters.AddWithValue("@sKommunikation", pstrKommunikation);
            sqlCommand.Parameters.AddWithValue("@sDownload", pstrDownload);
            sqlCommand.Parameters.AddWithValue("@sApplication", _application.ToString());
            sqlCommand.Parameters.AddWithValue("@sUpdateart", _updateart.ToString());
            sqlCommand.Parameters.AddWithValue("@sVersionAlt", pstrVersion);
            sqlCommand.Parameters.AddWithValue("@sVersionNeu", pstrUpdateVersion);
            sqlCommand.Parameters.AddWithValue("@iStatus", pintAutoupdateStatus);
            sqlCommand.Parameters.AddWithValue("@sFehlermeldung", pstrFehlermeldung);
            sqlCommand.Parameters.AddWithValue("@bInstallation", pbInstallationAbgeschlossen);
            sqlCommand.Parameters.AddWithValue("@bSendFeedback", pbSendFeedback);

            try
            {
                sqlConnection.Open();
                bResult = sqlCommand.ExecuteNonQuery() == 1;
            }
            catch (Exception)
            {
                throw;
            }
        }
        return bResult;
    }

    private string CompleteConnectionString(string psConnectionString)
    {
        string strResult = "";
        string strServer = "";
        string strDatabase = "";

        // The installation user and password are read every time, even when integrated security
        // will leave them unused.
        _sDbInstallationsUser = RegistryHelper.GetDbInstallationsUser(_application);
        _sDbPassword = RegistryHelper.GetDbPassword(_application);

        try
        {
            SqlConnectionStringBuilder sqlConnectionString = new SqlConnectionStringBuilder();
            sqlConnectionString.ConnectionString = psConnectionString;

            // When not running interactively, for example as a service, integrated security is
            // switched off so the registry credentials are used.
            if (!Environment.UserInteractive)
                sqlConnectionString.IntegratedSecurity = false;

            // Whenever integrated security is off, any user and password in the input are replaced
            // by the installation user's.
            if (!sqlConnectionString.IntegratedSecurity)
            {
                sqlConnectionString.UserID = _sDbInstallationsUser;
                sqlConnectionString.Password = _sDbPassword;
            }
            // Tags the database sessions with the application name, for example AutoupdateConsole
            // (PlausEx).
            sqlConnectionString.ApplicationName = "AutoupdateConsole (" + _application.ToString() + ")";
            strResult = sqlConnectionString.ConnectionString;
        }
        catch (Exception e)
        {
            // A parse error yields an empty result, which InitSqlConnectionString treats as
            // failure.
            _sLastError = string.Format("Error in CompleteConnectionString (ConnectionString: {0}, Server={1}, Database={2}):\n{3}", psConnectionString, strServer, strDatabase, e.ToString());
        }

        return strResult;
    }

    /// <summary>
    /// Codes 1 to 3 get specific texts and any other code gets a generic one. Language 2 adds an
    /// (F) prefix to the same German text.
    /// </summary>
    private string DatenbankSetupErrorInfo(Int16 ErrN)
    {
        string strError = null;

        switch(ErrN)
        {
            case 1:
                strError = (_iLanguage == 2) ? "(F) Datenbank-Anmeldung fehlgeschlagen" : "Datenbank-Anmeldung fehlgeschlagen";
                break;
            case 2:
                strError = (_iLanguage == 2) ? "(F) Datenbank-Update fehlgeschlagen: Die bereits vorhandene Datenbank konnte nicht gelöscht werden." : "Datenbank-Update fehlgeschlagen: Die bereits vorhandene Datenbank konnte nicht gelöscht werden.";
                break;
            case 3:
                strError = (_iLanguage == 2) ? "(F) Datenbank-Setup fehlgeschlagen: Die Datenbank konnte nicht angelegt werden." : "Datenbank-Setup fehlgeschlagen: Die Datenbank konnte nicht angelegt werden.";
                break;
            default:
                strError = (_iLanguage == 2) ? "(F) Datenbank-Setup fehlgeschlagen" : "Datenbank-Setup fehlgeschlagen";
                break;
        }
        return strError.Trim();
    }

    /// <summary>
    /// Language 2 gives the French text and any other value gives the German one. A status outside
    /// 0 to 8 returns an empty string.
    /// </summary>
    public string GetAutoupdateStatusDescription(int iStatus)
    {
        string strBestätigung = "";

        switch (iStatus)
        {
            case (int)eAutoupdatestatus.KeineAktionDurchgefuehrt:
                strBestätigung = (_iLanguage == 2) ? "Pas d’action démarrée" : "Keine Aktion durchgeführt";
                break;
            case (int)eAutoupdatestatus.AnfrageNichtErfolgreich:
                strBestätigung = (_iLanguage == 2) ? "Demande non exécutée" : "Anfrage nicht erfolgreich";
                break;
            case (int)eAutoupdatestatus.AnfrageErfolgreichOhneUpdates:
                strBestätigung = (_iLanguage == 2) ? "Demande sans Updates effectuée avec succès" : "Anfrage erfolgreich ohne Updates";
                break;
            case (int)eAutoupdatestatus.AnfrageErfolgreichMitUpdates:
                strBestätigung = (_iLanguage == 2) ? "Demande avec Updates effectuée avec succès" : "Anfrage erfolgreich mit Updates";
                break;
            case (int)eAutoupdatestatus.DownloadNichtErfolgreich:
                strBestätigung = (_iLanguage == 2) ? "Download non exécuté" : "Download nicht erfolgreich";
                break;
            case (int)eAutoupdatestatus.DownloadErfolgreich:
                strBestätigung = (_iLanguage == 2) ? "Download effectué avec succès" : "Download erfolgreich";
                break;
            case (int)eAutoupdatestatus.InstallationNichtErfolgreich:
                strBestätigung = (_iLanguage == 2) ? "Installation n’a pas été effectuée" : "Installation nicht erfolgreich";
                break;
            case (int)eAutoupdatestatus.InstallationErfolgreich:
                strBestätigung = (_iLanguage == 2) ? "Installation effectuée avec succès" : "Installation erfolgreich";
                break;
            case (int)eAutoupdatestatus.ProgrammInstallationInProgress:
                strBestätigung = (_iLanguage == 2) ? "ProgrammInstallation In Progress" : "ProgrammInstallation In Progress";
                break;
        }
        return strBestätigung.Trim();
    }

    /// <summary>
    /// Like IsAutoupdateAktiv and GetLanguage, this forwards to RegistryHelper for the current
    /// application, so it depends on InitApplication having set it.
    /// </summary>
    public bool ExistsUsersRegistryKey()
    {
        return RegistryHelper.ExistsUsersRegistryKey(_application);
    }

    public bool IsAutoupdateAktiv()
    {
        return RegistryHelper.IsAutoupdateAktiv(_application);
    }

    /// <summary>
    /// Compares only the local calendar dates, so a run at any earlier time the same day counts.
    /// The parameters must be loaded first.
    /// </summary>
    public bool WasLetzterAutoupdateToday()
    {
        DateTime today = DateTime.Now;
        return _autoupdateParameter.LetzterAutoupdate.Date == today.Date;
    }

    /// <summary>
    /// DownloadUpdate uses the returned path in its error text for rejected files.
    /// </summary>
    public string ArchiveFile(string sPath)
    {
        return FileHelper.ArchiveFile(sPath);
    }

    public int GetLanguage()
    {
        return RegistryHelper.GetLanguage(_application);
    }

    #endregion Methoden


}
