/*
 * Exercises the resource locks, the DP_FSYSB class mapping, task start and result reporting, and
 * the message path between a TCP client and the server. AnswerTask and FailingTask are the IWfTask
 * classes that DP_FSYSB rows name. A Start command reaches one of them through the mapping, and
 * its return value or failure comes back through the added result callback. All tests share the
 * fixture's Srv and its Events list, so each test uses its own task ids and resource names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

using Smis.Common;
using Smis.Server.Service;
using Xunit;

namespace Smis.Server.Tests
{
    /// <summary>
    /// Returns a fixed value so its report can be matched exactly as "WTT w1 42".
    /// </summary>
    public class AnswerTask : IWfTask
    {
        public int WfExecute(TaskInfo task)
        {
            return 42;
        }
    }

    /// <summary>
    /// Throws so the test can check that a failing task is reported as -1.
    /// </summary>
    public class FailingTask : IWfTask
    {
        public int WfExecute(TaskInfo task)
        {
            throw new InvalidOperationException("task failed");
        }
    }

    [Collection("Srv")]
    public class ServiceTests
    {
        private ServerFixture fixture;

        public ServiceTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void LocksAreTakenAndReleasedOneOrAList()
        {
            // The manager is shared across tests, so each test releases what it locks; its keys
            // take the form "type.id".
            ResourceManager manager = Srv.ResMgr;
            Assert.True(manager.Lock("s1", "u1", "T", "one"));
            Assert.Contains("T.one", manager.Keys);
            Assert.True(manager.Release("s1", "T", "one"));
            Assert.DoesNotContain("T.one", manager.Keys);

            // Arguments are read as type and id pairs; the unpaired "odd" is dropped, so five
            // arguments give two entries.
            List<DictionaryEntry> list = manager.CreateList("T", "a", "T", "b", "odd");
            Assert.Equal(2, list.Count);
            Assert.True(manager.Lock("s1", "u1", list));
            Assert.Contains("T.b", manager.Keys);
            manager.Release("s1", list);
            Assert.DoesNotContain("T.a", manager.Keys);
            Assert.DoesNotContain("T.b", manager.Keys);
        }

        [Fact]
        public void LockIsRefusedToOthersUntilItsHolderLetsItAgeOut()
        {
            ResourceManager manager = Srv.ResMgr;
            Assert.True(manager.Lock("s1", "u1", "T", "held"));
            try
            {
                // Another session is refused, and Hint names the holding user and session.
                Assert.False(manager.Lock("s2", "u2", "T", "held"));
                Assert.Contains("u1", manager.Hint);
                Assert.Contains("s1", manager.Hint);

                ResourceEntry entry = manager.LockedList.Find((ResourceEntry e) => e.ResourceId == "held");
                // At 119 minutes the lock is still live; the holder locking again resets
                // OccupyStTime to now.
                entry.OccupyStTime = DateTime.UtcNow.AddMinutes(-119);
                Assert.True(manager.Lock("s1", "u1", "T", "held"));
                Assert.True(DateTime.UtcNow.Subtract(entry.OccupyStTime).TotalMinutes < 1);

                // At 120 minutes another session may take the lock over; the same entry object now
                // shows s2, so the entry is reused rather than replaced.
                entry.OccupyStTime = DateTime.UtcNow.AddMinutes(-120);
                Assert.True(manager.Lock("s2", "u2", "T", "held"));
                Assert.Equal("s2", entry.SessionId);
            }
            finally
            {
                // Releases even if an assert fails; the second release after the block still
                // returns true and sets ReleaseHint for a resource that is not held.
                manager.Release("s2", "T", "held");
            }
            Assert.True(manager.Release("s2", "T", "held"));
            Assert.Equal("资源未被占用，无需释放！", manager.ReleaseHint);
        }

        [Fact]
        public void ListLockMeetingAHeldResourceGivesBackWhatItTook()
        {
            ResourceManager manager = Srv.ResMgr;
            Assert.True(manager.Lock("s1", "u1", "T", "c"));
            Assert.True(manager.Lock("s2", "u2", "T", "mine"));
            try
            {
                // s2 asks for "mine" (already its own), "free" and "c" (held by s1). The list
                // fails at "c", "free" is given back, and "mine", held before the call, is kept.
                Assert.False(manager.Lock("s2", "u2", manager.CreateList("T", "mine", "T", "free", "T", "c")));
                Assert.DoesNotContain("T.free", manager.Keys);
                Assert.Contains("T.mine", manager.Keys);
            }
            finally
            {
                manager.Release("s1", "T", "c");
                manager.Release("s2", "T", "mine");
            }
        }

        [Fact]
        public void MappingIsReadFromDP_FSYSB()
        {
            // The fifth value is the CLASSNAME that GetById returns for BCID "TM1" and "Execute".
            ServerFixture.Sql("INSERT INTO DP_FSYSB VALUES ('TM1', 'Execute', 'd', 'f', 'c1')");
            try
            {
                Srv.RefMapping.Assemble();
                Assert.Equal("c1", Srv.RefMapping.GetById("TM1", "Execute").className);
                // An unlisted method with no "*" row gives null.
                Assert.Null(Srv.RefMapping.GetById("TM1", "Other"));

                // The change shows only after the next Assemble, so lookups use what the last
                // Assemble read.
                ServerFixture.Sql("UPDATE DP_FSYSB SET CLASSNAME = 'c2' WHERE BCID = 'TM1'");
                Srv.RefMapping.Assemble();
                Assert.Equal("c2", Srv.RefMapping.GetById("TM1", "Execute").className);
            }
            finally
            {
                ServerFixture.Sql("DELETE FROM DP_FSYSB WHERE BCID = 'TM1'");
            }
        }

        [Fact]
        public void WildcardRowAndSpecificRowAreTakenInRowOrder()
        {
            // For TM2 the "*" row comes first and wins for Execute. For TM3 the specific row comes
            // first and wins, and "*" still answers other methods.
            ServerFixture.Sql("INSERT INTO DP_FSYSB VALUES ('TM2', '*', 'd', 'f', 'wild'), ('TM2', 'Execute', 'd', 'f', 'specific')");
            ServerFixture.Sql("INSERT INTO DP_FSYSB VALUES ('TM3', 'Execute', 'd', 'f', 'specific'), ('TM3', '*', 'd', 'f', 'wild')");
            try
            {
                Srv.RefMapping.Assemble();
                Assert.Equal("wild", Srv.RefMapping.GetById("TM2", "Execute").className);
                Assert.Equal("specific", Srv.RefMapping.GetById("TM3", "Execute").className);
                Assert.Equal("wild", Srv.RefMapping.GetById("TM3", "Other").className);
            }
            finally
            {
                ServerFixture.Sql("DELETE FROM DP_FSYSB WHERE BCID IN ('TM2', 'TM3')");
            }
            // A null accessor is rejected when the mapping is built.
            Assert.Throws<SmisException>(() => new ReflectMapping(null));
        }

        [Fact]
        public void StartedTaskReportsItsResult()
        {
            Srv.addWTT((int result, TaskInfo task) => ServerFixture.Add(fixture.Events, "WTT " + task.TaskId + " " + result));
            // The fourth value names the assembly and the fifth the IWfTask type; TW3 names a type
            // that does not exist.
            ServerFixture.Sql("INSERT INTO DP_FSYSB VALUES ('TW1', 'Execute', 'd', 'Smis.Server.Tests', 'Smis.Server.Tests.AnswerTask'), ('TW2', 'Execute', 'd', 'Smis.Server.Tests', 'Smis.Server.Tests.FailingTask'), ('TW3', 'Execute', 'd', 'Smis.Server.Tests', 'Smis.Server.Tests.NoSuchTask')");
            try
            {
                Srv.RefMapping.Assemble();
                // The task's result arrives later through the callback, so the test polls Events
                // for up to five seconds.
                Assert.True(Srv.SendCommand(new TaskInfo("TW1", "w1"), WorkFlowCommandType.Start));
                Assert.True(ServerFixture.WaitFor(fixture.Events, "WTT w1 42"));

                // A type that cannot be found and a task that throws are both expected to report
                // -1.
                Srv.SendCommand(new TaskInfo("TW3", "w3"), WorkFlowCommandType.Start);
                Assert.True(ServerFixture.WaitFor(fixture.Events, "WTT w3 -1"));
                Srv.SendCommand(new TaskInfo("TW2", "w2"), WorkFlowCommandType.Start);
                Assert.True(ServerFixture.WaitFor(fixture.Events, "WTT w2 -1"));
            }
            finally
            {
                ServerFixture.Sql("DELETE FROM DP_FSYSB WHERE BCID IN ('TW1', 'TW2', 'TW3')");
            }
        }

        [Fact]
        public void ClientLinesReachTheServerAndDataReachesTheClient()
        {
            using (TcpClient client = new TcpClient("localhost", Convert.ToInt32(Srv.Configuration["MessagePort"])))
            {
                StreamWriter writer = new StreamWriter(client.GetStream());
                StreamReader reader = new StreamReader(client.GetStream());
                // The first line, "tester", names the client; each later line is a tab-separated
                // message handled by the server.
                writer.Write("tester\nTEXT\thello\nDATA\tkind\tvalue\n");
                writer.Flush();
                Assert.True(ServerFixture.WaitFor(fixture.Events, "TEXT hello"));
                Assert.True(ServerFixture.WaitFor(fixture.Events, "DATA kind value"));

                // "nobody" is not connected, so only one DATA line reaches this client, followed
                // by the TASK line.
                Srv.SendData("payload", "id1", "tester", "nobody");
                Assert.Equal("DATA\tid1\tpayload", reader.ReadLine());
                Assert.True(Srv.StartTask("tester", new TaskInfo("P", "t1")));
                Assert.Equal("TASK\tP\tt1", reader.ReadLine());
                // Starting a task for a name with no connection returns false.
                Assert.False(Srv.StartTask("nobody", new TaskInfo("P", "t1")));
            }
        }

        [Fact]
        public void ClientLinesCallTheAddedCallbacksAndBadLinesAreSkipped()
        {
            Srv.addWTS((TaskInfo task) => ServerFixture.Add(fixture.Events, "WTS " + task.ProcessName + " " + task.TaskId));
            Srv.addWTT((int result, TaskInfo task) => ServerFixture.Add(fixture.Events, "WTT " + task.TaskId + " " + result));
            Srv.addWCD((TaskInfo task, WorkFlowCommandType cmd) => ServerFixture.Add(fixture.Events, "WCD " + task.TaskId + " " + cmd));
            using (TcpClient client = new TcpClient("localhost", Convert.ToInt32(Srv.Configuration["MessagePort"])))
            {
                StreamWriter writer = new StreamWriter(client.GetStream());
                // "BOGUS" matches no tag, "DATA\tonlytype" lacks a field, and "RESULT\tx" is not a
                // number; each is skipped and the later lines are still handled. All lines share
                // one connection and are handled in order, so waiting for the final TEXT means
                // every earlier line is done.
                writer.Write("caller\nBOGUS\nDATA\tonlytype\nRESULT\tx\tP\tr0\nTASK\tP\tts1\nRESULT\t5\tP\tr1\nCMD\tStart\tP\tc1\nTEXT\tstill served\n");
                writer.Flush();
                Assert.True(ServerFixture.WaitFor(fixture.Events, "TEXT still served"));
                Assert.Contains("WTS P ts1", fixture.Events);
                Assert.Contains("WTT r1 5", fixture.Events);
                Assert.Contains("WCD c1 Start", fixture.Events);
                Assert.DoesNotContain(fixture.Events, (string e) => e.StartsWith("DATA onlytype") || e.StartsWith("WTT r0"));
            }
        }
    }
}
