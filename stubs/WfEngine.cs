// Stand-in for the workflow engine and its service: the engine hands a Start command to the task
// executer and writes each finish report to the console.
using System;

using Smis.Common;

namespace Smis.WorkFlow.WFServer
{
    public class WfEngine
    {
        private IWfTaskExecuter executer;

        public WfEngine(Smis.MessageService.MessageService messageService, IWfTaskExecuter executer, IDataAccessor dataAccessor)
        {
            this.executer = executer;
        }
        public void HandleCmd(TaskInfo task, WorkFlowCommandType cmd)
        {
            if (cmd == WorkFlowCommandType.Start)
            {
                executer.WfExecute(task.ProcessName, task);
            }
        }
        public void ReceiveFinishReport(int result, TaskInfo task)
        {
            Console.WriteLine("Task " + task.TaskId + " of " + task.ProcessName + " finished: " + result);
        }
    }
}

namespace Smis.WorkFlow.WfService
{
    public class WfService
    {
        private static WfService instance;
        public Smis.WorkFlow.WFServer.WfEngine wfEngine;

        public static WfService getInstance()
        {
            if (instance == null) instance = new WfService();
            return instance;
        }
    }
}
