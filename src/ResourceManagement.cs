/*
 * Keeps a process-wide, in-memory registry of resource locks, each owned by a session on behalf of
 * a user. The public Lock and Release methods take a monitor on the single instance and then call
 * internalLock or internalRelease, which scan the list for an entry with the same type and id. A
 * lock held longer than the configured number of minutes can be taken over by another session, and
 * a repeated lock by the owning session refreshes its start time. The list overload of Lock is
 * all-or-nothing: it undoes the locks it newly took when any one fails. Hint and ReleaseHint carry
 * the message from the latest call.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Smis.Core;

namespace Smis.Server.Service
{
    ///资源管理器
    public class ResourceManager
    {
        private int MaxOccupySpan;
        private List<ResourceEntry> lockedList;
        public List<ResourceEntry> LockedList
        {
            get { return lockedList; }
            set { lockedList = value; }
        }

        private ResourceManager() 
        {
            try
            {
                // Minutes after which another session may take over a lock; 120 is used only if
                // reading or converting the configuration value throws.
                MaxOccupySpan = Convert.ToInt32(Srv.Configuration["ZYZDZYSJ"]);
            }
            catch { MaxOccupySpan = 120;}
            lockedList = new List<ResourceEntry>();
        }

        private static ResourceManager instance;

        /// <summary>
        /// Creates the instance on the first call and returns that same object afterward.
        /// </summary>
        public static ResourceManager GetInstance()
        {
            if (instance == null) instance = new ResourceManager();
            return instance;
        }

        #region 内部函数
        /// <summary>
        /// Each lock call resets Hint to "OK!" and a refusal replaces it with the owner's user and
        /// session, so it describes only the most recent call; ReleaseHint works the same way for
        /// releases.
        /// </summary>
        public string Hint;
        public string ReleaseHint;
        private bool internalLock(
            string sId,
            string uId,
            string rType,
            string rId
            )
        {
            // A null rId fails without touching Hint; a null type, session or user is replaced by
            // a placeholder so that comparison and storage still work on strings.
            if (rId == null) return false;
            if (rType == null) rType = "<General>";
            if (sId == null) sId = "<Server>";
            if (uId == null) uId = "<System>";

            //设置提示
            Hint = "OK!";
            DateTime dt = DateTime.UtcNow;

            ResourceEntry esrc = null;
            //找到对应资源项
            foreach (ResourceEntry e in lockedList)
            {
                // Entries match on type and id only, and an existing match is updated rather than
                // duplicated, so the list holds at most one entry per pair.
                if (rType.Equals(e.ResourceType) && rId.Equals(e.ResourceId))
                {
                    esrc = e;
                    break;
                }
            }
            if (esrc != null)
            {
                //自我锁定 直接通过
                if (sId.Equals(esrc.SessionId))
                {
                    esrc.OccupyStTime = dt;
                    return true;
                }
                //如果此前的占有超过了规定的时间 那么锁定成功
                TimeSpan ts = dt.Subtract(esrc.OccupyStTime);
                // Example with the default of 120: another session's lock taken 90 minutes ago is
                // refused, while one taken 150 minutes ago is taken over.
                if (ts.TotalMinutes < MaxOccupySpan)
                {
                    Hint = "资源被" + esrc.UserId + "用户的" + esrc.SessionId + "Session占用！";
                    return false;
                }
                //重新设置占用者
                esrc.SessionId = sId;
                esrc.UserId = uId;
                esrc.OccupyStTime = dt;
                return true;
            }
            //对象不在列表中，可以锁定
            ResourceEntry newEntry = new ResourceEntry();
            newEntry.OccupyStTime = dt;
            newEntry.ResourceId = rId;
            newEntry.ResourceType = rType;
            newEntry.SessionId = sId;
            newEntry.UserId = uId;
            lockedList.Add(newEntry);

            return true;
        }
        private bool internalRelease(
            string sId,
            string rType,
            string rId
            )
        {
            // The entry is removed whichever session holds it; sId is normalized here but never
            // compared.
            if (rId == null) return false;
            if (rType == null) rType = "<General>";
            if (sId == null) sId = "<Server>";
            ReleaseHint = "OK!";

            ResourceEntry esrc = null;
            //找到对应资源项
            foreach (ResourceEntry e in lockedList)
            {
                if (rType.Equals(e.ResourceType) && rId.Equals(e.ResourceId))
                {
                    esrc = e;
                    break;
                }
            }
            //释放资源
            if (esrc != null)
            {
                lockedList.Remove(esrc);
                return true;
            }
            //未被占有
            ReleaseHint = "资源未被占用，无需释放！";
            return true;
        }
        #endregion
        /// <summary>
        /// 锁定一个资源
        /// </summary>
        /// <param name="sId">会话标识 (&lt;Server&gt;＝服务器)</param>
        /// <param name="uId">用户标识 (&lt;System&gt;＝系统任务)</param>
        /// <param name="rType">资源类型 (&lt;General&gt;＝通用)</param>
        /// <param name="rId">资源标识 (不能为空)</param>
        /// <returns>成功与否</returns>
        public bool Lock(
            string sId,
            string uId,
            string rType,
            string rId
            )
        {
            // Only these methods and Keys synchronize on the instance; the LockedList property
            // hands out the list itself.
            lock (this)
            {
                return internalLock(sId, uId, rType, rId);
            }
        }
        /// <summary>
        /// 锁定多个资源
        /// </summary>
        /// <param name="sId">会话标识</param>
        /// <param name="uId">用户标识</param>
        /// <param name="resList">资源列表</param>
        /// <returns>成功与否</returns>
        public bool Lock(string sId, string uId, List<DictionaryEntry> resList)
        {
            // The whole batch runs under one monitor, so no other Lock or Release call can
            // interleave between its steps.
            lock (this)
            {
                List<DictionaryEntry> alocs = new List<DictionaryEntry>();
                bool ret = true;
                foreach (DictionaryEntry e in resList)
                {
                    // A key or value that is not a string throws InvalidCastException out of this
                    // method.
                    // A resource the session held before this call stays held on rollback.
                    bool held = false;
                    foreach (ResourceEntry r in lockedList)
                    {
                        // Applies the same placeholder defaults as internalLock so that an entry
                        // this session already owns is recognized.
                        if (r.ResourceType == ((string)e.Key ?? "<General>") && r.ResourceId == (string)e.Value && r.SessionId == (sId ?? "<Server>")) held = true;
                    }
                    // The loop stops at the first refusal, and later pairs are not attempted. An
                    // entry taken over from another session's expired lock is counted as newly
                    // taken, so a rollback removes it rather than returning it.
                    ret = internalLock(sId, uId, (string)e.Key, (string)e.Value);
                    if (ret && !held) alocs.Add(e);
                    else if (!ret) break;
                }
                // Example: for pairs A, B, C where A and B succeed and C is refused, A and B are
                // released and false is returned.
                if (!ret)
                {
                    foreach (DictionaryEntry e in alocs)
                    {
                        try
                        {
                            internalRelease(sId, (string)e.Key, (string)e.Value);
                        }
                        catch { }
                    }
                }
                return ret;
            }
        }
        /// <summary>
        /// 释放一个资源
        /// </summary>
        /// <param name="sId">会话标识</param>
        /// <param name="rType">资源类型</param>
        /// <param name="rId">资源标识</param>
        /// <returns>成功与否</returns>
        public bool Release(
            string sId,
            string rType,
            string rId
            )
        {
            lock (this)
            {
                return internalRelease(sId, rType, rId);
            }
        }
        /// <summary>
        /// 释放多个资源
        /// </summary>
        /// <param name="sId">会话标识</param>
        /// <param name="resList">资源列表</param>
        public void Release(string sId, List<DictionaryEntry> resList)
        {
            lock (this)
            {
                // Each pair is released on its own; an exception from one pair is swallowed and
                // the loop goes on with the next.
                foreach (DictionaryEntry e in resList)
                {
                    try
                    {
                        internalRelease(
                            sId,   //会话标识
                            (string)e.Key, //资源类型
                            (string)e.Value//资源标识
                            );
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 构造资源列表
        /// </summary>
        /// <param name="res">成对出现的资源类型字符串资源标识字符串</param>
        /// <returns>资源列表</returns>
        public List<DictionaryEntry> CreateList(params string[] res)
        {
            List<DictionaryEntry> ret = new List<DictionaryEntry>();
            // Reads res as type, id pairs and drops an unpaired last element:
            // ("T","1","T","2","X") yields two entries.
            for (int i = 1; i < res.Length; i += 2)
            {
                try
                {
                    ret.Add(new DictionaryEntry(res[i - 1], res[i]));
                }
                catch { break; }
            }
            return ret;
        }

        /// <summary>
        /// 资源管理器内部维护的键列表
        /// </summary>
        public IList<string> Keys
        {
            // Builds a snapshot under the same lock as Lock and Release.
            get
            {
                lock (this)
                {
                    List<string> ret = new List<string>();
                    foreach (ResourceEntry e in lockedList)
                    {
                        // Each key joins type and id with a dot: type "Order" and id "7" give
                        // "Order.7".
                        ret.Add(e.ResourceType + "." + e.ResourceId);
                    }
                    return ret;
                }
            }
        }
    }

    ///资源管理中登记的条目
    public class ResourceEntry
    {
        /// <summary>
        /// OccupyStTime is stamped with DateTime.UtcNow, so comparing it against local time would
        /// skew the expiry check.
        /// </summary>
        public string ResourceType;
        public string ResourceId;
        public string SessionId;
        public string UserId;
        public DateTime OccupyStTime;
    }
}
