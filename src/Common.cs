/*
 * Shared types for the server, its data access and its workflow callbacks. DbDataAccessor reads a
 * whole PostgreSQL table, with optional WHERE and ORDER BY text, into a DataTable named after that
 * table. UpdateDB later takes that table back and uses its TableName to build the select from
 * which the command builder derives the write commands. TaskInfo carries a process name and task
 * id through the three delegates: starting a task, reporting its int result, and sending a
 * command. IWfTask.WfExecute returns the int that is reported.
 */
using System;
using System.Data;

using Npgsql;

namespace Smis.Common
{
    public class SmisException : Exception
    {
        /// <summary>
        /// Source is set to the caller's text, in place of the default Exception fills in from the
        /// throwing assembly.
        /// </summary>
        public SmisException(string message, string source) : base(message)
        {
            Source = source;
        }
    }

    public interface IDataAccessor
    {
        DataTable GetDataTable(string tableName, string filter, string sort);
        void UpdateDB(bool inTransaction, DataTable table);
    }

    /// <summary>
    /// IDataAccessor over PostgreSQL. filter and sort are SQL text from the caller; "" means none.
    /// </summary>
    public class DbDataAccessor : IDataAccessor
    {
        private string connectionString;
        public DbDataAccessor(string connectionString)
        {
            this.connectionString = connectionString;
        }
        /// <summary>
        /// Builds the query by concatenation, e.g. tableName "B_CZCS", filter "ZMLM='SYS'", sort
        /// "PK" gives "SELECT * FROM B_CZCS WHERE ZMLM='SYS' ORDER BY PK"; null counts as empty.
        /// The adapter opens and closes its own connection around Fill.
        /// </summary>
        public DataTable GetDataTable(string tableName, string filter, string sort)
        {
            string sql = "SELECT * FROM " + tableName;
            if (!string.IsNullOrEmpty(filter)) sql += " WHERE " + filter;
            if (!string.IsNullOrEmpty(sort)) sql += " ORDER BY " + sort;
            // The table name is kept so UpdateDB can rebuild the same select from it.
            DataTable table = new DataTable(tableName);
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(sql, connectionString))
            {
                adapter.Fill(table);
            }
            return table;
        }
        /// <summary>
        /// Writes the table's changed rows back; with inTransaction they are written all or none.
        /// </summary>
        public void UpdateDB(bool inTransaction, DataTable table)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                NpgsqlDataAdapter adapter = new NpgsqlDataAdapter("SELECT * FROM " + table.TableName, connection);
                // The builder derives INSERT, UPDATE and DELETE commands from the select's schema,
                // which needs a primary key on the table for updates and deletes.
                NpgsqlCommandBuilder builder = new NpgsqlCommandBuilder(adapter);
                NpgsqlTransaction transaction = inTransaction ? connection.BeginTransaction() : null;
                // Rows are written according to their RowState, and changes are accepted
                // afterwards, so calling again with no new edits writes nothing.
                adapter.Update(table);
                // If Update throws, Commit is skipped and disposing the connection leaves the
                // transaction uncommitted.
                if (transaction != null) transaction.Commit();
            }
        }
    }

    public class TaskInfo
    {
        public string ProcessName;
        public string TaskId;
        public TaskInfo(string processName, string taskId)
        {
            ProcessName = processName;
            TaskId = taskId;
        }
    }

    public enum WorkFlowCommandType
    {
        Start
    }

    public delegate void WfTaskStarter(TaskInfo task);
    public delegate void WfTaskTerminator(int result, TaskInfo task);
    public delegate void WfCommand(TaskInfo task, WorkFlowCommandType cmd);

    public interface IWfTaskExecuter
    {
        void WfExecute(string processName, TaskInfo task);
    }

    public interface IWfTask
    {
        int WfExecute(TaskInfo task);
    }

    public class Result
    {
    }
}
