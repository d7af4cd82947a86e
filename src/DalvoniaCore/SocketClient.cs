using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Dalvonia
{
    // The core's line to the UI: a TCP client to the UI's port on 127.0.0.1 that raises
    // ServerMessageRecievedEvent for each text line received and ServerDisconectedEvent when the UI closes.
    class SocketClient
    {
        public delegate void ServerMessageRecieved(string sMessage);
        public event ServerMessageRecieved ServerMessageRecievedEvent;

        public delegate void ServerDisconected();
        public event ServerDisconected ServerDisconectedEvent;

        private TcpClient oTcpClient;

        public void vConnect(int nPort)
        {
            oTcpClient = new TcpClient();
            oTcpClient.Connect(IPAddress.Loopback, nPort);
            Thread oReadThread = new Thread(vReadMessages);
            oReadThread.IsBackground = true;
            oReadThread.Start();
        }

        private void vReadMessages()
        {
            try
            {
                StreamReader oReader = new StreamReader(oTcpClient.GetStream());
                string sMessage;
                while ((sMessage = oReader.ReadLine()) != null)
                {
                    if (ServerMessageRecievedEvent != null)
                        ServerMessageRecievedEvent(sMessage);
                }
            }
            catch (IOException)
            {
            }
            oTcpClient.Close();
            if (ServerDisconectedEvent != null)
                ServerDisconectedEvent();
        }
    }
}
