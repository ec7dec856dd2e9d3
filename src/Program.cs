/*
 * Main creates Srv and passes it this host and a DbDataAccessor. It then blocks on
 * Console.ReadLine and shuts Srv down after Enter. Program receives every message Srv sends to its
 * host and writes them all to the console.
 */
using System;

using Smis.Common;

namespace Smis.Server.Service
{
    /// <summary>
    /// The console host: starts Srv against the database in smis.conf and runs until Enter.
    /// </summary>
    public class Program : IServer
    {
        public void Write(string msg)
        {
            Console.Write(msg);
        }
        public void Writeln(string msg)
        {
            Console.WriteLine(msg);
        }
        public void ShowMessage(string msg)
        {
            Console.WriteLine(msg);
        }
        public void ReceiveTextMessage(string text)
        {
            Console.WriteLine(text);
        }
        public void ReceiveDataMessage(string type, object obj)
        {
            Console.WriteLine(type + ": " + obj);
        }

        public static void Main(string[] args)
        {
            Srv srv = new Srv();
            // Written before Initiate; the tests expect such text to reach the host once Initiate
            // has run.
            Srv.Writeln("Smis server starting");
            srv.Initiate(new Program(), new DbDataAccessor(Srv.Configuration["ConnectionString"]));
            // The true argument also appends the line to smis.log.
            Srv.Writeln("Smis server started on message port " + Srv.Configuration["MessagePort"] + "; press Enter to stop", true);
            Console.ReadLine();
            srv.Shutdown();
        }
    }
}
