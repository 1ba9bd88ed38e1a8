/*
 * Answers a service request named by strRequest, whose arguments are an XML fragment. For
 * InstallUpdate it runs the setup file in the given directory and maps exit code 0 to success.
 * Every other request name is answered with an error. The reply is XML whose root carries the
 * request name and holds status and escaped error text.
 */
using System;
using System.Security;
using System.Xml;

namespace AutoupdateClient
{
    static class ServiceHelper
    {
        public static string ProcessAutoupdateServiceRequest(AutoupdateLib.eApplication application, string strRequest, string strArguments)
        {
            // Failure is the default, so an exception or an unsupported request reports
            // InstallationNichtErfolgreich.
            int iStatus = (int)AutoupdateLib.eAutoupdatestatus.InstallationNichtErfolgreich;
            string strError = "";

            try
            {
                XmlDocument doc = new XmlDocument();
                // The request name becomes the root element. A name that is not a valid XML name
                // makes LoadXml throw, which ends up in the catch.
                doc.LoadXml("<" + strRequest + ">" + strArguments + "</" + strRequest + ">");
                if (strRequest == "InstallUpdate")
                {
                    string strSetupFile = doc.DocumentElement.SelectSingleNode("setupFile").InnerText;
                    string strWorkingDir = doc.DocumentElement.SelectSingleNode("localAutoupdateDataDir").InnerText;
                    int iExitCode = ProcessHelper.ExecuteCommandLine(ref strWorkingDir, ref strSetupFile, "");
                    if (iExitCode == 0)
                        iStatus = (int)AutoupdateLib.eAutoupdatestatus.InstallationErfolgreich;
                    else
                        strError = "Setup '" + strSetupFile + "' endete mit Exitcode " + iExitCode.ToString();
                }
                else
                    strError = "Anfrage '" + strRequest + "' wird nicht unterstützt";
            }
            catch (Exception e)
            {
                strError = e.Message;
            }
            // Escape keeps characters such as < and & in an error message from breaking the reply.
            return "<" + strRequest + "><status>" + iStatus.ToString() + "</status><error>" + SecurityElement.Escape(strError) + "</error></" + strRequest + ">";
        }
    }
}
