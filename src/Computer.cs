using System;
using System.Runtime.InteropServices;
using System.Text;


/// <summary>
/// Wraps GetComputerNameEx to read the local computer name in a chosen NetBIOS or DNS format.
/// </summary>
public class Computer
{
    private const int MAX_PATH = 260;

    /// <summary>
    /// Defines the available computer name formats that the System.Environment.MachineName
    /// property can return.
    /// </summary>
    public enum COMPUTER_NAME_FORMAT
    {
        /// <summary>
        /// The members are passed to the Win32 call as their ordinal values 0 to 7, so reordering
        /// or inserting members changes which name is returned.
        /// </summary>
        ComputerNameNetBIOS,        // NetBIOS name of the local computer
        ComputerNameDnsHostname,    // DNS host name of the local computer
        ComputerNameDnsDomain,      // DNS domain name of the local computer
        ComputerNameDnsFullyQualified,  // DNS fully-qualified name of the local computer
        ComputerNamePhysicalNetBIOS,    // NetBIOS name of the local computer that the operating system starts from
        ComputerNamePhysicalDnsHostname,    // DNS host name of the local computer that the operating system starts from
        ComputerNamePhysicalDnsDomain,  // DNS domain name of the local computer that the operating system starts from
        ComputerNamePhysicalDnsFullyQualified,  // DNS fully-qualified name of the local computer that the operating system starts from
    }

    /// <summary>
    /// Helper class containing Windows API methods.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// CharSet.Auto binds to the Unicode entry point, GetComputerNameExW, on current Windows,
        /// matching the StringBuilder buffer.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetComputerNameEx(
        COMPUTER_NAME_FORMAT NameType,
        [Out] StringBuilder lpBuffer,
        ref uint lpnSize);
    }

    /// <summary>
    /// Retrieves the specified NetBIOS or DNS name associated with
    ///    the local computer. The names are established at system startup,
    ///    when the system reads them from the registry.
    /// </summary>
    /// <param name="NameType">The name of the local computer; valid values are from the COMPUTER_NAME_FORMAT enum.</param>
    /// <returns>The requested name of the local computer.</returns>
    public static string GetComputerName(COMPUTER_NAME_FORMAT NameType)
    {
        string lpNameBuffer = null;
        StringBuilder sbNameBuffer = new StringBuilder(MAX_PATH);

        // The length value is filled with the number of characters copied to 
        // the destination buffer (if enough buffer space is provided), or is filled 
        // with the buffer size needed to hold the string. If the return value is 
        // zero (0), the length value is undefined.
        uint iBufSize = MAX_PATH;

        // iBufSize carries the capacity in and the copied length out. A name that does not fit in
        // 260 characters makes the call fail and yields "" without a retry at the reported size.
        if (NativeMethods.GetComputerNameEx(NameType, sbNameBuffer, ref iBufSize))
        {
            lpNameBuffer = sbNameBuffer.ToString();
        }
        else
        {
            // Call failed :(
            lpNameBuffer = "";
        }
        return lpNameBuffer;
    }
}
