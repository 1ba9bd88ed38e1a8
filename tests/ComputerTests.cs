/*
 * Checks that GetComputerName returns the host name's first DNS label for the hostname format and
 * its upper-case form for NetBIOS.
 */
using System.Net;
using Xunit;

public class ComputerTests
{
    [Fact]
    public void GetComputerName_HostnameUndNetBIOS()
    {
        string strHostname = Dns.GetHostName().Split('.')[0];
        Assert.Equal(strHostname, Computer.GetComputerName(Computer.COMPUTER_NAME_FORMAT.ComputerNameDnsHostname));
        Assert.Equal(strHostname.ToUpperInvariant(), Computer.GetComputerName(Computer.COMPUTER_NAME_FORMAT.ComputerNameNetBIOS));
    }
}
