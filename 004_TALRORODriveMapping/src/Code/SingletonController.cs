/*
 * Keeps one running instance per executable location and lets later launches pass their arguments
 * to it. The first caller of IamFirst owns a named mutex, serves this class over loopback-only
 * .NET Remoting on a free port, and records that port as "TcpChannelPort" in config. A later
 * launch fails the mutex wait and calls Send, which reads the port, gets a proxy and calls
 * Receive. Because the service is SingleCall, each call runs on a new object and reaches the
 * handlers only through the static delegate. CleanUp releases the mutex and stops listening.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Reflection;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code
{
    [Serializable]
    class SingletonController : MarshalByRefObject
    {
        public delegate void ReceiveDelegate(string[] args);

        private static TcpChannel m_TcpChannel = null;
        private static Mutex m_Mutex = null;
        /// <summary>
        /// Static so that every SingleCall object created for a remote call sees the handlers
        /// registered in this process.
        /// </summary>
        private static ReceiveDelegate m_Receive = null;

        public static ReceiveDelegate Receiver
        {
            set { m_Receive = value; }
            get { return m_Receive; }
        }

        /// <summary>
        /// Adds the handler only when this process wins the mutex; handlers are combined, so
        /// several can be chained, and a losing process registers nothing.
        /// </summary>
        public static bool IamFirst(ReceiveDelegate receive)
        {
            if (IamFirst())
            {
                SingletonController.Receiver = (SingletonController.ReceiveDelegate)Delegate.Combine(SingletonController.Receiver, receive);
                return true;
            }
            else
                return false;
        }

        public static bool IamFirst()
        {
            // The mutex name comes from the assembly's location, so copies in different folders do
            // not block each other; backslashes are replaced because Windows reads them as
            // namespace separators in mutex names.
            string name = Assembly.GetExecutingAssembly().GetName().CodeBase.Replace("\\", "_");

            m_Mutex = new Mutex(false, name);
            // Waits at most 100 ms. The owned mutex is kept in m_Mutex, which holds off other
            // launches until CleanUp or process exit.
            if (m_Mutex.WaitOne(100, true))
            {
                CreateInstanceChannel();
                return true;
            }
            else
            {
                m_Mutex.Close();
                m_Mutex = null;
                return false;
            }
        }

        private static void CreateInstanceChannel()
        {
            int portNumber = -1;
            // Binding to port 0 lets the OS choose a free loopback port; the socket is disposed at
            // the end of the using block so the TcpChannel below can bind that same port.
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                IPEndPoint localEP = new IPEndPoint(IPAddress.Loopback, 0);
                socket.Bind(localEP);
                IPEndPoint endPoint = (IPEndPoint)socket.LocalEndPoint;
                portNumber = endPoint.Port; ;
                WebDAVConfigHelper.Singleleton.SetValue("TcpChannelPort", portNumber.ToString());
            }

            IDictionary channelProps = new Hashtable();
            channelProps["port"] = portNumber;
            channelProps["bindTo"] = IPAddress.Loopback.ToString();
            // Only connections from this machine are accepted.
            channelProps["rejectRemoteRequests"] = true;
            m_TcpChannel = new TcpChannel(channelProps, null, null);
            ChannelServices.RegisterChannel(m_TcpChannel, false);

            // SingleCall creates a new SingletonController for every incoming call.
            RemotingConfiguration.RegisterWellKnownServiceType(
                        Type.GetType(
                            "TALRORO.DriveMapping.Code.SingletonController"
                        ),
                        "SingletonController",
                        WellKnownObjectMode.SingleCall
                );
        }

        /// <summary>
        /// Runs in a later launch. It throws to the caller if no port is recorded, the proxy lookup
        /// fails or the remote call fails.
        /// </summary>
        public static void Send(string[] msg)
        {
            SingletonController singController;
            TcpChannel chan = new TcpChannel();
            ChannelServices.RegisterChannel(chan, false);

            try
            {
                // This is the port the first instance wrote in CreateInstanceChannel.
                string tcpchannelport = WebDAVConfigHelper.Singleleton.GetValue("TcpChannelPort");
                if (!String.IsNullOrEmpty(tcpchannelport))
                {
                    singController = (SingletonController)Activator.GetObject(typeof(SingletonController), "tcp://127.0.0.1:" + tcpchannelport + "/SingletonController");
                }
                else
                {
                    throw new Exception("No available port");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SingletonController Exception: " + ex.Message);
                ChannelServices.UnregisterChannel(chan);
                throw;
            }

            // The client channel is released after the call, so a later Send can register again.
            try
            {
                singController.Receive(msg);
            }
            finally
            {
                ChannelServices.UnregisterChannel(chan);
            }
        }

        /// <summary>
        /// Runs in the first instance when a remote call arrives and forwards the arguments to
        /// every combined handler; with none registered, the message is dropped.
        /// </summary>
        public void Receive(string[] msg)
        {
            if (m_Receive != null)
            {
                m_Receive(msg);
            }
        }

        /// <summary>
        /// Nulls both fields after use, so a repeated call does nothing.
        /// </summary>
        public static void CleanUp()
        {
            if (m_Mutex != null)
            {
                m_Mutex.Close();
            }
            if (m_TcpChannel != null)
            {
                m_TcpChannel.StopListening(null);
            }
            m_Mutex = null;
            m_TcpChannel = null;
        }
    }
}
