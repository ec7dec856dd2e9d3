using System;

using Smis.Common;

namespace Smis.MessageService
{
    public delegate void MessageListener(string text);
    public delegate void DataListener(string type, object obj);

    /// <summary>
    /// Tab-separated lines between the server and its clients: TEXT, DATA, CMD, RESULT and TASK.
    /// The workflow engine runs in this process, so results and commands go to wtt and wcd here.
    /// </summary>
    public class MessageService
    {
        public MessageListener messageListener;
        public DataListener dataListener;
        public WfTaskStarter wts;
        public WfTaskTerminator wtt;
        public WfCommand wcd;

        private MessageServer server;

        public MessageService(MessageServer server)
        {
            this.server = server;
            server.lineListener += new MessageListener(Receive);
        }
        public void SendData(object data, string id, params string[] receivers)
        {
            foreach (string receiver in receivers)
            {
                server.Send(receiver, "DATA\t" + id + "\t" + data);
            }
        }
        public bool StartTask(string receiver, TaskInfo task)
        {
            return server.Send(receiver, "TASK\t" + task.ProcessName + "\t" + task.TaskId);
        }
        public bool ReportResult(int result, TaskInfo task)
        {
            WfTaskTerminator listener = wtt;
            if (listener == null) return false;
            listener(result, task);
            return true;
        }
        public bool SendCommand(TaskInfo task, WorkFlowCommandType cmd)
        {
            WfCommand listener = wcd;
            if (listener == null) return false;
            listener(task, cmd);
            return true;
        }
        /// <summary>
        /// A line from a client. One that cannot be handled, or whose listener is missing or
        /// throws, is skipped.
        /// </summary>
        private void Receive(string line)
        {
            try
            {
                string[] parts = line.Split('\t');
                switch (parts[0])
                {
                    case "TEXT":
                        messageListener(line.Substring(5));
                        break;
                    case "DATA":
                        dataListener(parts[1], parts[2]);
                        break;
                    case "CMD":
                        wcd(new TaskInfo(parts[2], parts[3]), (WorkFlowCommandType)Enum.Parse(typeof(WorkFlowCommandType), parts[1]));
                        break;
                    case "RESULT":
                        wtt(Convert.ToInt32(parts[1]), new TaskInfo(parts[2], parts[3]));
                        break;
                    case "TASK":
                        wts(new TaskInfo(parts[1], parts[2]));
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
