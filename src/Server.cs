/*
 * Holds the server's shared services in static fields: configuration, log, object cache, resource
 * manager, component mapping, messaging and workflow engine. The constructor sets up
 * configuration, log, cache, the random source and a queue of pending output. Initiate must then
 * receive the host and data accessor to load database configuration, start messaging, wire the
 * workflow callbacks and build the resource manager and mapping. The static messaging helpers use
 * messageService, so they need Initiate to have run first.
 */
using System;
using System.Collections.Generic;

using Smis.Common;
using Smis.Core;
using Smis.MessageService;
using Smis.WorkFlow.WFServer;
using Smis.WorkFlow.WfService;

using System.Collections;

namespace Smis.Server.Service
{
    public interface IServer
    {
        void Write(string msg);
        void Writeln(string msg);
        void ShowMessage(string msg);
        //消息回调
        void ReceiveTextMessage(string text);
        void ReceiveDataMessage(string type, object obj);
    }

    public class Srv
    {
        private static IServer Server;
        private static IDataAccessor DataAccessor;
        private static Smis.MessageService.MessageService messageService;
        private static MessageServer messageServer;
        private static Random smisRandom;

        public static LogManager LogMgr;
        public static ObjectCache ObjCache;
        public static ResourceManager ResMgr;
        public static ReflectMapping RefMapping;
        public static SmisConfiguration Configuration;

        public static WfEngine workflowEngine;
        public static WfService wfService;

        private static Queue msgQueue;

        /// <summary>
        /// Each construction overwrites the static fields, so every caller shares whatever the
        /// latest instance set up.
        /// </summary>
        public Srv()
        {
            Configuration = new SmisConfiguration();
            //初始化日志管理器
            long maxLength = 120000;
            try
            {
                // Falls back to 120000 only if reading or converting the configuration value
                // throws.
                maxLength = Convert.ToInt64(Configuration["MaxLogFileLength"]);
            }
            catch { maxLength = 120000L; }

            LogMgr = new LogManager(maxLength);
            //初始化对象缓存
            ObjCache = new ObjectCache();
            //初始化随机数据产生器
            smisRandom = new Random();
            //消息队列缓存消息
            msgQueue = new Queue();
        }
        /// <summary>
        /// 数据提供访问初始化代码
        /// </summary>
        /// <param name="s"></param>
        public void Initiate(IServer s,IDataAccessor da)
        {
            Server = s;
            DataAccessor = da;

            Configuration.DbAccessor = new ServerDbConfigurationAccessor(DataAccessor);
            Configuration.LoadDbConfiguration();

            messageServer = new MessageServer();
            messageService = new Smis.MessageService.MessageService(messageServer);

            // Server must already be set, because creating these delegates from a null host
            // throws.
            messageService.messageListener += new MessageListener(Server.ReceiveTextMessage);
            messageService.dataListener += new DataListener(Server.ReceiveDataMessage);
            // A failure while building the workflow engine is only printed to the console; startup
            // continues, and the workflow objects and callbacks may be left unset.
            try
            {
                workflowEngine = new WfEngine(messageService, new WfInteriorTaskExecuter(), DataAccessor);
                wfService = WfService.getInstance();
                wfService.wfEngine = workflowEngine;
                addWCD(new WfCommand(workflowEngine.HandleCmd));
                addWTT(new WfTaskTerminator(workflowEngine.ReceiveFinishReport));
            }
            catch (Exception e)
            {
                System.Console.WriteLine("应用启动过程[" + e.Source + "]部分发生异常：" + e);
            }

            /* 数据请求者、任务处理资源初始化 **/
            ResMgr = ResourceManager.GetInstance();
            // WfInteriorTaskExecuter resolves task classes through this mapping, which is read
            // only once here.
            RefMapping = new ReflectMapping(da);
        }
        //资源释放
        public void Shutdown()
        {
            // Stops only the message server and needs Initiate to have run.
            messageServer.Stop();
        }

        //消息服务
        public static void SendData(object data, string id, params string[] receivers)
        {
            messageService.SendData(data, id, receivers);
        }
        public static bool StartTask(string receiver, TaskInfo task)
        {
            return messageService.StartTask(receiver, task);
        }
        public static bool ReportResult(int result, TaskInfo task)
        {
            return messageService.ReportResult(result, task);
        }
        public static bool SendCommand(TaskInfo task, WorkFlowCommandType cmd)
        {
            return messageService.SendCommand(task, cmd);
        }
        //任务开始回调
        public static void addWTS(Smis.Common.WfTaskStarter l)
        {
            // Like the other add methods, this appends to the existing handlers, so adding the
            // same delegate twice makes it run twice.
            messageService.wts += l;
        }
        //任务终止回调
        public static void addWTT(Smis.Common.WfTaskTerminator l)
        {
            messageService.wtt += l;
        }
        //FSM命令回调
        public static void addWCD(Smis.Common.WfCommand l)
        {
            messageService.wcd += l;
        }
        //随机数
        public static int GetRandom(int maxValue)
        {
            // Returns 0 through maxValue - 1 (0 when maxValue is 0); a negative maxValue throws.
            return smisRandom.Next(maxValue);
        }

        //显示文字到系统界面的文本框控件
        public static void Writeln(string text)
        {
            Writeln(text, false);
        }
        public static void Writeln(string text, bool log)
        {
            // Logging happens whether or not a host is attached yet.
            if (log)
            {
                LogMgr.Log(text);
            }
            // Until Initiate attaches a host, lines collect in msgQueue; the first call after that
            // writes them in order before its own text.
            if (Server == null)
            {
                msgQueue.Enqueue(text);
            }
            else
            {
                // An exception stops the flush and is swallowed; lines not yet dequeued wait for
                // the next call, and the new line is still written.
                try
                {
                    while (msgQueue.Count > 0)
                    {
                        Server.Writeln((string)msgQueue.Dequeue());
                    }
                }
                catch { }
                Server.Writeln(text);
            }
        }
        public static bool debug = false;
        public static bool offline = false;
    }
}
