// Stand-in for the network message server that clients connect to: a TCP listener on the loopback
// address at the MessagePort setting. A client's first line is its name; each later line goes to
// lineListener, and Send writes a line to a named client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Smis.Server.Service;

namespace Smis.MessageService
{
    public class MessageServer
    {
        public MessageListener lineListener;

        private TcpListener listener;
        private Dictionary<string, TcpClient> clients = new Dictionary<string, TcpClient>();

        public MessageServer()
        {
            listener = new TcpListener(IPAddress.Loopback, Convert.ToInt32(Srv.Configuration["MessagePort"]));
            listener.Start();
            Thread thread = new Thread(Accept);
            thread.IsBackground = true;
            thread.Start();
        }
        private void Accept()
        {
            try
            {
                while (true)
                {
                    Thread thread = new Thread(Serve);
                    thread.IsBackground = true;
                    thread.Start(listener.AcceptTcpClient());
                }
            }
            catch (SocketException)
            {
                // Stop closed the listener.
            }
        }
        private void Serve(object obj)
        {
            TcpClient client = (TcpClient)obj;
            string name = null;
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                name = reader.ReadLine();
                if (name == null) return;
                lock (clients)
                {
                    clients[name] = client;
                }
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (lineListener != null) lineListener(line);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (clients)
                {
                    if (name != null && clients.ContainsKey(name) && clients[name] == client) clients.Remove(name);
                }
                client.Close();
            }
        }
        /// <summary>
        /// Returns false where no client of that name is connected or the write fails.
        /// </summary>
        public bool Send(string receiver, string line)
        {
            lock (clients)
            {
                TcpClient client;
                if (!clients.TryGetValue(receiver, out client)) return false;
                try
                {
                    StreamWriter writer = new StreamWriter(client.GetStream());
                    writer.Write(line + "\n");
                    writer.Flush();
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients.Values)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }
    }
}
