using System;
using System.Collections.Generic;
using System.Threading;

using Npgsql;
using Smis.Common;
using Smis.Server.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Smis.Server.Tests
{
    /// <summary>
    /// One Srv for the whole run, initiated as the program does, with text written before Initiate.
    /// Lines holds what reaches IServer.Writeln; Events what reaches the other callbacks.
    /// </summary>
    public class ServerFixture : IServer, IDisposable
    {
        public Srv Server;
        public List<string> Lines = new List<string>();
        public List<string> Events = new List<string>();

        public ServerFixture()
        {
            Server = new Srv();
            Srv.Writeln("queued before Initiate");
            Server.Initiate(this, new DbDataAccessor(Srv.Configuration["ConnectionString"]));
            Srv.Writeln("started");
        }
        public void Write(string msg)
        {
            Add(Lines, msg);
        }
        public void Writeln(string msg)
        {
            Add(Lines, msg);
        }
        public void ShowMessage(string msg)
        {
            Add(Lines, msg);
        }
        public void ReceiveTextMessage(string text)
        {
            Add(Events, "TEXT " + text);
        }
        public void ReceiveDataMessage(string type, object obj)
        {
            Add(Events, "DATA " + type + " " + obj);
        }
        public void Dispose()
        {
            Server.Shutdown();
        }

        public static void Add(List<string> list, string text)
        {
            lock (list)
            {
                list.Add(text);
            }
        }
        /// <summary>
        /// Waits up to five seconds for text to stand in list.
        /// </summary>
        public static bool WaitFor(List<string> list, string text)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (list)
                {
                    if (list.Contains(text)) return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }
        /// <summary>
        /// Runs SQL with $1, $2, ... bound to values and returns the first column of the first row.
        /// </summary>
        public static object Sql(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(Srv.Configuration["ConnectionString"]))
            {
                connection.Open();
                NpgsqlCommand command = new NpgsqlCommand(sql, connection);
                foreach (object value in values)
                {
                    command.Parameters.Add(new NpgsqlParameter { Value = value });
                }
                return command.ExecuteScalar();
            }
        }
    }

    [CollectionDefinition("Srv")]
    public class SrvCollection : ICollectionFixture<ServerFixture>
    {
    }
}
