/*
 * Checks Srv's startup and shutdown, its settings from smis.conf and B_CZCS, Writeln logging, log
 * rotation and GetRandom against the shared fixture. All tests in the "Srv" collection share one
 * server and never run in parallel. Tests that touch B_CZCS insert rows with high PK values and
 * delete them in finally, so the table ends as it began.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

using Smis.Common;
using Smis.Core;
using Smis.Server.Service;
using Xunit;

namespace Smis.Server.Tests
{
    [Collection("Srv")]
    public class ServerTests
    {
        private ServerFixture fixture;
        /// <summary>
        /// The same file LogManager writes to; tests delete it first so its size and contents start
        /// fresh.
        /// </summary>
        private static string logPath = Path.Combine(AppContext.BaseDirectory, "smis.log");

        public ServerTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StartQueuesEarlyTextAndShutdownReleasesTheMessagePort()
        {
            // The fixture wrote this line before Initiate, so it must arrive first and ahead of
            // "started", in the order written.
            Assert.Equal("queued before Initiate", fixture.Lines[0]);
            Assert.Equal("started", fixture.Lines[1]);
            // Initiate is expected to hand the workflow service the same engine Srv keeps.
            Assert.Same(Srv.workflowEngine, Srv.wfService.wfEngine);

            fixture.Server.Shutdown();
            int port = Convert.ToInt32(Srv.Configuration["MessagePort"]);
            // After Shutdown nothing listens on the message port, so connecting must fail.
            Assert.Throws<SocketException>(() => new TcpClient("localhost", port));
            // A new Srv is started on the fixture so later tests and the fixture's Dispose still
            // find a running server; the connect below proves the port listens again.
            fixture.Server = new Srv();
            fixture.Server.Initiate(fixture, new DbDataAccessor(Srv.Configuration["ConnectionString"]));
            new TcpClient("localhost", port).Close();
        }

        [Fact]
        public void SettingsComeFromTheFileAndFromB_CZCS()
        {
            Assert.Equal("SYS", Srv.Configuration["ZMLM"]);
            // A key absent from smis.conf throws rather than returning null.
            Assert.Throws<KeyNotFoundException>(() => Srv.Configuration["MaxLogFileLength"]);
            ServerFixture.Sql("INSERT INTO B_CZCS VALUES (9101, 'SYS', 'TESTKEY', 'v1')");
            try
            {
                Srv.Configuration.LoadDbConfiguration();
                // The row's ZMLM value and code are joined with a dot to form the key.
                Assert.Equal("v1", Srv.Configuration["SYS.TESTKEY"]);
                Assert.True(Srv.Configuration.DbAccessor.SaveDBConfiguration("SYS", "TESTKEY", "v2"));
                Assert.Equal("v2", ServerFixture.Sql("SELECT CSZ FROM B_CZCS WHERE PK = $1", 9101));
            }
            finally
            {
                ServerFixture.Sql("DELETE FROM B_CZCS WHERE PK = $1", 9101);
            }
        }

        [Fact]
        public void LoadConfigurationSplitsTheListAndSaveChangesOnlyTheFirstMatch()
        {
            // The quoted value is bound as a parameter, so "T'Q" is stored exactly and the
            // accessor must cope with the quote itself.
            ServerFixture.Sql("INSERT INTO B_CZCS VALUES (9111, 'TA', 'X', 'a'), (9112, 'TB', 'X', 'b'), (9113, $1, 'X', 'q'), (9114, 'TD', 'K', 'old'), (9115, 'TD', 'K', 'old')", "T'Q");
            try
            {
                ServerDbConfigurationAccessor accessor = new ServerDbConfigurationAccessor(new DbDataAccessor(Srv.Configuration["ConnectionString"]));
                // A comma-separated list selects rows of both TA and TB; SortedList orders the
                // keys, giving "TA.X" then "TB.X".
                SortedList<string, string> conf = accessor.LoadConfiguration("TA,TB");
                Assert.Equal(new string[] { "TA.X", "TB.X" }, conf.Keys);
                Assert.Equal("b", conf["TB.X"]);
                Assert.Equal("q", accessor.LoadConfiguration("T'Q")["T'Q.X"]);

                // Rows 9114 and 9115 both hold TD.K; only the first, 9114, is expected to change.
                Assert.True(accessor.SaveDBConfiguration("TD", "K", "new"));
                Assert.Equal("new", ServerFixture.Sql("SELECT CSZ FROM B_CZCS WHERE PK = $1", 9114));
                Assert.Equal("old", ServerFixture.Sql("SELECT CSZ FROM B_CZCS WHERE PK = $1", 9115));
            }
            finally
            {
                ServerFixture.Sql("DELETE FROM B_CZCS WHERE PK BETWEEN $1 AND $2", 9111, 9115);
            }
        }

        [Fact]
        public void WritelnReachesTheServerAndLogsOnRequest()
        {
            File.Delete(logPath);
            Srv.Writeln("plain line");
            // Only the call with true writes to the log; both lines reach the host.
            Srv.Writeln("logged line", true);
            Assert.Contains("plain line", fixture.Lines);
            Assert.Contains("logged line", fixture.Lines);
            string log = File.ReadAllText(logPath);
            Assert.Contains("logged line", log);
            Assert.DoesNotContain("plain line", log);
        }

        [Fact]
        public void LogFileReachingMaxLengthIsMovedAside()
        {
            File.Delete(logPath);
            // With a 60-byte limit, "first line" writes 19+1+10+1=31 bytes and stays; "second
            // line" adds 32, reaching 63, so the file moves to smis.log.old; "third line" starts a
            // new 31-byte file.
            LogManager log = new LogManager(60);
            log.Log("first line");
            Assert.True(File.Exists(logPath));
            log.Log("second line");
            Assert.False(File.Exists(logPath));
            log.Log("third line");
            string old = File.ReadAllText(logPath + ".old");
            Assert.Contains("first line", old);
            Assert.Contains("second line", old);
            Assert.DoesNotContain("first line", File.ReadAllText(logPath));
            Assert.True(new FileInfo(logPath).Length < 60);
        }

        [Fact]
        public void GetRandomStaysBelowMaxValue()
        {
            // A maximum of 1 can only give 0, so results run from 0 to maxValue-1.
            Assert.Equal(0, Srv.GetRandom(1));
            Assert.InRange(Srv.GetRandom(3), 0, 2);
        }
    }
}
