using System;

using Smis.Common;

using System.Reflection;

namespace Smis.Server.Service
{
    class WfInteriorTaskExecuter:IWfTaskExecuter
    {
        #region IWfTaskExecuter 成员

        /// <summary>
        /// Any failure while resolving or loading the component reports -1 for that task.
        /// </summary>
        public void WfExecute(string processName,TaskInfo task)
        {
            try
            {
                //取得任务类信息
                Mapping mapinfo = Srv.RefMapping.GetById(processName,"Execute");
                string fileName = mapinfo.fileName;
                string className = mapinfo.className;
                Assembly assembly = Assembly.Load(fileName);
                Type classType = assembly.GetType(className);
                // The mapped class needs a public parameterless constructor; otherwise cons is
                // null and Invoke throws into the catch below.
                ConstructorInfo cons = classType.GetConstructor(Type.EmptyTypes);
                IWfTask taskExecuter = (IWfTask)cons.Invoke(null);

                //启动任务启动线程
                TaskObject to = new TaskObject(task, taskExecuter);
                System.Threading.Thread thr = new System.Threading.Thread(startTask);
                thr.Start(to);
            }
            catch (Exception)
            {
                Srv.ReportResult(-1, task);
            }
        }
        /// <summary>
        /// Runs on its own thread. A normal return reports the value WfExecute returns; an exception
        /// reports -1.
        /// </summary>
        private void startTask(object obj)
        {
            TaskObject to = (TaskObject)obj;
            try
            {
                int result = to.taskExecuter.WfExecute(to.task);
                Srv.ReportResult(result, to.task);
            }
            catch (Exception)
            {
                Srv.ReportResult(-1, to.task);
            }
        }
        #endregion
        private class TaskObject
        {
            public IWfTask taskExecuter;
            public TaskInfo task;
            public TaskObject(TaskInfo task, IWfTask taskExecuter)
            {
                this.task = task;
                this.taskExecuter = taskExecuter;
            }
        }
    }

}
