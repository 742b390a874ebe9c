// Stand-in for MEGA's Site Service Provider (SSP), a server of MEGA's product that is not on this machine.
// Ssp.exe LOGFILE [PORT]: writes SocketPort and SocketAddress where SSPIPC reads them, listens on 127.0.0.1:PORT
// and answers one command a connection: #sprvslogfile (the supervision log's path) and #restart.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace melbenex
{
    static class Ssp
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Ssp.exe LOGFILE [PORT]");
                return 1;
            }
            string sLogFile = Path.GetFullPath(args[0]);
            int nPort = args.Length > 1 ? int.Parse(args[1]) : 27027;

            RegistryKey sspKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\MEGA\WEB ACCESS SERVER\7.1");
            sspKey.SetValue("SocketPort", nPort);
            sspKey.SetValue("SocketAddress", "127.0.0.1");
            sspKey.Close();

            TcpListener listener = new TcpListener(IPAddress.Loopback, nPort);
            listener.Start();
            Console.WriteLine("SSP stand-in listening on 127.0.0.1:" + nPort + ", supervision log " + sLogFile);
            while (true)
            {
                using (Socket s = listener.AcceptSocket())
                {
                    // closes with a reset, even when stopped: Mono takes a port's closing connections for
                    // listeners, and SSPIPC would find an SSP that is gone
                    s.LingerState = new LingerOption(true, 0);
                    byte[] recv = new byte[4096];
                    string sCmd = Encoding.ASCII.GetString(recv, 0, s.Receive(recv));
                    Console.WriteLine("received " + sCmd);
                    string sAnswer;
                    if (sCmd == "#sprvslogfile")
                    {
                        sAnswer = sLogFile;
                    }
                    else if (sCmd == "#restart")
                    {
                        sAnswer = "restart requested";
                    }
                    else
                    {
                        sAnswer = "unknown command " + sCmd;
                    }
                    s.Send(Encoding.ASCII.GetBytes(sAnswer));
                    s.Poll(100000, SelectMode.SelectRead);      // lets the client read the answer
                }
            }
        }
    }
}
