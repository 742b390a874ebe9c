/*
 * Finds and talks to a local TCP listener named SSP. The static constructor picks the first IPv4
 * address of this host, falling back to loopback, and uses port 27027 unless a registry key
 * supplies a port or an address. SendSSPIPCCommand first checks that some local socket is
 * listening on that port. Only then does it connect, send the command as ASCII and return the
 * single reply it receives. The one-argument overload turns a null reply into a status text.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Linq;

namespace melbenex
{
    public static class SSPIPC
    {
        /// <summary>
        /// False only when the host address lookup threw. In that case no command is ever sent.
        /// </summary>
        static private bool m_bInit;
        static private int m_nSocketPort;
        static private IPAddress m_ipAddress;

        static SSPIPC()
        {
            m_bInit = true;

            try
            {
                IPHostEntry host;

                host = Dns.GetHostEntry(Dns.GetHostName());

                m_ipAddress = host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;     // the SSP listens on this machine
            }
            catch (Exception e)
            {
                ProviderLog.ErrorReport("ERR036 fail to get the local ip address : " + e.Message);
                m_bInit = false;
            }

            m_nSocketPort = 27027;
            try
            {
                using (Microsoft.Win32.RegistryKey hklmKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\MEGA\\WEB ACCESS SERVER\\7.1"))
                {
                    if (hklmKey != null)
                    {
                        // The default 27027 applies when the value is absent. Convert handles both
                        // DWORD and string values.
                        m_nSocketPort = Convert.ToInt32(hklmKey.GetValue("SocketPort", 27027));
                        String sSocketAddress = (String)hklmKey.GetValue("SocketAddress");
                        if (sSocketAddress != null)
                        {
                            // A configured address replaces the host address. If it fails to
                            // parse, the error is logged as ERR046, and the port already read from
                            // the registry is kept.
                            m_ipAddress = IPAddress.Parse(sSocketAddress);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ProviderLog.ErrorReport("ERR046 fail to read socket port (try with default port 27027) : " + e.Message);
            }
        }
        /// <summary>
        /// Looks for any active TCP listener on the configured port, on any local address. It does
        /// not check the configured IP. Returns false if the query fails.
        /// </summary>
        static private bool FoundListener()
        {
            bool bFound = false;
            try
            {
                IPGlobalProperties ipGlobalProp = IPGlobalProperties.GetIPGlobalProperties();
                // get the list of active TCP listeners
                IPEndPoint[] epTCPListeners = ipGlobalProp.GetActiveTcpListeners();
                foreach (IPEndPoint ep in epTCPListeners)
                {
                    if (ep.Port == m_nSocketPort)
                    {
                        bFound = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                ProviderLog.ErrorReport("ERR041 fail to check for SSP socket listener : " + e.Message);
            }
            return bFound;
        }
        static public string SendSSPIPCCommand(string sCmd)
        {
            bool bFound = false;
            string sRet = null;

            sRet = SSPIPC.SendSSPIPCCommand(sCmd, ref bFound);
            // A null reply means nothing came back. bFound tells apart a listener that failed to
            // answer from no listener at all.
            if (sRet == null)
            {
                if (bFound)
                {
                    sRet = "ssp running (unknown status)";
                }
                else
                {
                    sRet = "ssp is not running or not listening on port " + m_nSocketPort;
                }
            }
            return sRet;
        }
        static public string SendSSPIPCCommand(string sCmd, ref bool bSSPFound)
        {
            string       sRet = null;
            // In this branch bSSPFound is left as the caller passed it.
            if (!m_bInit)
            {
                ProviderLog.ErrorReport("ERR038 wmi provider ssp client not ready, can't send SSP IPC command");
            }
            else if (!FoundListener())
            {
                ProviderLog.Report("No SSP socket listener found on port" + m_nSocketPort + ".");
                bSSPFound = false;
            }
            else
            {
                bSSPFound = true;
                try
                {
                    using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))     // closed once answered, or on failure
                    {
                        IPEndPoint ep = new IPEndPoint(m_ipAddress, m_nSocketPort);
                        s.Connect(ep);
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(sCmd);
                        s.Send(data);
                        byte[] recv = new byte[4096];
                        // Only what the first Receive returns is used, at most 4096 bytes. A
                        // connection closed without data yields an empty string, not null.
                        int nRecv = s.Receive(recv);
                        sRet = System.Text.Encoding.ASCII.GetString(recv, 0, nRecv);
                    }
                }
                catch (Exception e)
                {
                    ProviderLog.ErrorReport("ERR037 SSP IPC test error : " + e.Message);
                }
            }
            return sRet;
        }
    }
}
