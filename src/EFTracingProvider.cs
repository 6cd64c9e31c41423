/*
 * A profiling ADO.NET provider placed between EF and SqlClient. The factory hands EF an
 * EFTracingConnection, and the services wrap every command that EF builds in an EFTracingCommand.
 * Each time the connection opens, it reads the server's session id and raises GotSPIDVersion,
 * turns on IO and time statistics (and the XML plan when ExecutionPlanEnabled), and forwards
 * SqlConnection.InfoMessage so the statistics messages reach subscribers. Each command reports to
 * EFProfiler before it runs; when plans are on, the rows are buffered so the plan result set that
 * follows can go to EFProfiler.GotExecutionPlan. Close notifies EFProfiler before the wrapped
 * connection closes.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using DalsaLio;
using EFProviderWrapperToolkit;

namespace EFTracingProvider
{
    /// <summary>
    /// Factory of the profiling provider, registered under the invariant name "DalsaLio".
    /// </summary>
    public class EFTracingProviderFactory : DbProviderFactoryBase
    {
        /// <summary>
        /// One shared factory. The connection's DbProviderFactory property returns it, so lookups
        /// of provider services through a tracing connection find this provider.
        /// </summary>
        public static readonly EFTracingProviderFactory Instance = new EFTracingProviderFactory();

        public EFTracingProviderFactory()
            : base(new EFTracingProviderServices())
        {
        }

        public override DbConnection CreateConnection()
        {
            return new EFTracingConnection();
        }
    }

    /// <summary>
    /// Wraps each command that EF creates in an EFTracingCommand.
    /// </summary>
    public class EFTracingProviderServices : DbProviderServicesBase
    {
        protected override DbCommand CreateCommandWrapper(DbCommand wrappedCommand)
        {
            return new EFTracingCommand(wrappedCommand);
        }
    }

    /// <summary>
    /// The SPID and server version that the server reported after a connection opened.
    /// </summary>
    public class GotSPIDVersionEventArgs : EventArgs
    {
        public int SPID { get; set; }
        public string DBVersion { get; set; }
        public decimal DBVersionNumber { get; set; }
    }

    /// <summary>
    /// Store connection of a profiled context: turns on the server's statistics at every open and
    /// hands the server's messages to the profiler.
    /// </summary>
    public class EFTracingConnection : DbConnectionWrapper
    {
        /// <summary>
        /// Makes sure the forwarding handler is attached only once. Open can run many times on the
        /// same wrapped SqlConnection, and without this flag each reopen would add another handler,
        /// so every server message would be forwarded once more.
        /// </summary>
        private bool _forwardingInfoMessage;

        public event SqlInfoMessageEventHandler InfoMessage;
        public event EventHandler<GotSPIDVersionEventArgs> GotSPIDVersion;
        public bool ExecutionPlanEnabled { get; set; }

        protected override DbProviderFactory DbProviderFactory
        {
            get { return EFTracingProviderFactory.Instance; }
        }

        protected override DbCommand CreateDbCommand()
        {
            // Assigning Connection runs the wrapper's setter: the inner command gets the wrapped
            // SqlConnection, while this wrapper keeps the tracing connection. That is what lets
            // ExecuteDbDataReader cast Connection back to EFTracingConnection.
            EFTracingCommand command = new EFTracingCommand(WrappedConnection.CreateCommand());
            command.Connection = this;
            return command;
        }

        public override void Open()
        {
            base.Open();
            // A wrapped connection that is not a SqlConnection is only opened; it gets no session
            // id, no statistics and no message forwarding.
            SqlConnection connection = WrappedConnection as SqlConnection;
            if (connection == null)
                return;

            if (!_forwardingInfoMessage)
            {
                connection.InfoMessage += delegate(object sender, SqlInfoMessageEventArgs e)
                {
                    // The message is re-raised with the tracing connection as sender, not the
                    // SqlConnection.
                    if (InfoMessage != null)
                        InfoMessage(this, e);
                };
                _forwardingInfoMessage = true;
            }

            // These setup commands run on the SqlConnection directly, not through an
            // EFTracingCommand, so they never reach EFProfiler.ExecutingCommand.
            using (SqlCommand command = new SqlCommand("SELECT @@SPID", connection))
            {
                int spid = Convert.ToInt32(command.ExecuteScalar());
                if (GotSPIDVersion != null)
                    GotSPIDVersion(this, new GotSPIDVersionEventArgs() { SPID = spid, DBVersion = connection.ServerVersion, DBVersionNumber = EFProfiler.VersionToDecimal(connection.ServerVersion) });

                // These settings belong to the server session, so they are sent again at every
                // open.
                command.CommandText = "SET STATISTICS IO ON; SET STATISTICS TIME ON";
                command.ExecuteNonQuery();
                if (ExecutionPlanEnabled)
                {
                    try
                    {
                        // A failure to turn on plans is only reported through
                        // EFProfiler.ExecutionPlanError and does not fail the open; the IO and
                        // time statistics set just before stay on.
                        command.CommandText = "SET STATISTICS XML ON";
                        command.ExecuteNonQuery();
                    }
                    catch (SqlException exception)
                    {
                        EFProfiler.ExecutionPlanError(this, exception.Message);
                    }
                }
            }
        }

        public override void Close()
        {
            // The profiler is told while the wrapped connection is still open.
            EFProfiler.ClosingConnection(this);
            base.Close();
        }
    }

    /// <summary>
    /// Tells the profiler of each command before it runs, and reads the actual plan that trails
    /// the results when plans are on.
    /// </summary>
    public class EFTracingCommand : DbCommandWrapper
    {
        public EFTracingCommand(DbCommand wrappedCommand)
            : base(wrappedCommand)
        {
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // Reported before execution on both paths, with or without plans.
            EFProfiler.ExecutingCommand(this);
            EFTracingConnection connection = Connection as EFTracingConnection;
            if (connection == null || !connection.ExecutionPlanEnabled)
                return base.ExecuteDbDataReader(behavior);

            // The rows are buffered so the plan result set that trails them can be read before EF
            // sees any data.
            DataTable table = new DataTable();
            using (DbDataReader reader = base.ExecuteDbDataReader(behavior))
            {
                table.Load(reader);
                // DataTable.Load leaves the reader on the next result set, or closes it when there
                // is none. So only a reader that is still open can hold the plan, and only column
                // 0 of its first row is read.
                if (!reader.IsClosed && reader.Read())
                    EFProfiler.GotExecutionPlan(Connection, reader.GetString(0));
            }
            // EF receives a reader over the buffered rows alone; the plan result set is not part
            // of it.
            return table.CreateDataReader();
        }

        public override int ExecuteNonQuery()
        {
            // Reported to the profiler, but no plan is read on this path, even when plans are on.
            EFProfiler.ExecutingCommand(this);
            return base.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            EFProfiler.ExecutingCommand(this);
            return base.ExecuteScalar();
        }
    }
}
