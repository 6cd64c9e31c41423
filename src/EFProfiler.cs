using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using System.Transactions;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Xml;

using EFTracingProvider;
using EFProviderWrapperToolkit;

using DalsaLio.Filters;

namespace DalsaLio
{
    /// <summary>
    /// One profiler per traced connection. Static hooks find it through _activeProfilers. It
    /// gathers one query at a time into a frame, then filters and writes each frame once it is
    /// complete.
    /// </summary>
    public class EFProfiler
    {
        #region Registration of the provider/profiler

        static object _registrationLock = new object();
        static bool _providerRegistered = false;
        internal static void RegisterProvider()
        {
            lock (_registrationLock)
            {
                if (!_providerRegistered)
                {
                    // For EF v1, where names are globally shared between all applications on a machine, we
                    // want to limit the risk of two providers having the same name that would mean that the last one to connect
                    // gets them all. We're minimizing the risk of name conflicts by having the name contain reference to
                    // the profiler name, Garbelio, etc.
                    DbProviderFactoryBase.RegisterProvider(
                            "Garbelio EF Profiler Data Provider", // name - goes into the DBproviderFactory. Could also be done elsewhere, via app.config modifications but this works
                            "DalsaLio",  // invariant NAME
                            typeof(EFTracingProviderFactory)); // factory class 

                    _providerRegistered = true;
                }
            }
        }

        #endregion


        /// <summary>
        /// Creates an EntityConnection for the OBjectContext, wrapping it in a 
        /// profiling provider
        /// </summary>
        /// <param name="enableProfiling"></param>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static EntityConnection GetConnection(bool enableProfiling, string connectionString)
        {
            if (enableProfiling)
            {
                // This unlocked check only skips the lock. RegisterProvider checks again under the
                // lock, so concurrent first calls register once.
                if (!_providerRegistered)
                    EFProfiler.RegisterProvider();
                // The wrapper name must match the invariant name used in RegisterProvider.
                return EntityConnectionWrapperUtils.CreateEntityConnectionWithWrappers(connectionString, new string[] { "DalsaLio" });
            }
            else
                return new EntityConnection(connectionString);
        }


        /// <summary>
        /// Event for propagating non-fatal profiler problems. 
        /// </summary>
        public event EventHandler LogError;

        /// <summary>
        /// Two events + delegates to help with integrating a mailer..
        /// </summary>
        public delegate void BeforeSerializingDelegate(QueryInformation query, out bool cancel);
        /// <summary>
        /// Two events + delegates to help with integrating a mailer..
        /// </summary>
        public event BeforeSerializingDelegate BeforeSerializing;


        /// <summary>
        /// Two events + delegates to help with integrating a mailer..
        /// </summary>
        public delegate void AfterSerializingDelegate(QueryInformation query);
        /// <summary>
        /// Two events + delegates to help with integrating a mailer..
        /// </summary>
        public event AfterSerializingDelegate AfterSerializing;


        /// <summary>
        /// Two events + delegates to help with integrating a mailer..
        /// </summary>
        public delegate void FilteredOutDelegate(QueryInformation query);
        /// <summary>
        /// Two events + delegates to help with integrating a mailer..
        /// </summary>
        public event FilteredOutDelegate FilteredOut;


        private Guid _traceID = Guid.Empty;

        private ObjectContext _oc;
        private DbConnection _connection;
        private string _outputPath;
        private SqlInfoMessageEventHandler _messageEventHandler;
        private EventHandler<GotSPIDVersionEventArgs> _gotSPIDEventHandler;

        /// <summary>
        /// Normal constructor when you're using the profiler as a stand-alone (i.e. no hook into a diagnostics/tracing system) 
        /// </summary>
        /// <param name="oc"></param>
        /// <param name="outputPath"></param>
        /// <param name="filter"></param>
        /// <param name="executionPlanMode"></param>
        /// <param name="asyncLogging"></param>
        public EFProfiler( ObjectContext oc, string outputPath, DalsaLio.Filters.ProfilerFilter filter, ExecutionPlanMode executionPlanMode, bool asyncLogging)
        {
            bool compressionEnabled = true;
            bool includeActualStatement = false;

            // Every frame from this profiler carries this ID, which ties its records together.
            _traceID = GuidEx.NewSeqGuid(); 

            _oc = oc;
            _connection = oc.GetTracingConnection();

            OutputPath = outputPath;

            // Keyed by the same connection object that the static callbacks receive.
            // Dictionary.Add throws if this connection already has a profiler.
            lock (_activeProfilersLock)
                _activeProfilers.Add(_connection, this);   

            // Only a tracing connection raises the info and SPID events. With any other
            // connection, frames get no statistics and no session id.
            if (_connection is EFTracingConnection)
            {
                _messageEventHandler = new SqlInfoMessageEventHandler(Connection_InfoMessage);
                ((EFTracingConnection)_connection).InfoMessage += _messageEventHandler;
                // Added 2009.12.18: Sometime on 2009.12.12 this event handler broke the first added profiler's (but none of thos that were added later).
                // All of the sudden the hook to SqlConnection.InfoMessage for SPID and versioninfo retrieval (sent from the SQL Server instance right after opening a connection)
                // stopped working. Since we can't be hooking 'Creating' or 'Opened' events on the provider factory (we don't have it at this point), or 
                // inside the wrapping connection itself (wrapping around three different db-provider connection types: SqlConnection, SqlCeConnection and EntityConnection),
                // we have to store references to the connections in the 'static' dictionary _activeProfilers so we can look them up when the trace information comes in. 
                _gotSPIDEventHandler = new EventHandler<GotSPIDVersionEventArgs>(EFProfiler_GotSPIDVersion);
                ((EFTracingConnection)_connection).GotSPIDVersion += _gotSPIDEventHandler;

                // Any mode other than None turns plan capture on.
                if (executionPlanMode != ExecutionPlanMode.None)
                    ((EFTracingConnection)_connection).ExecutionPlanEnabled = true;
            }

            _asyncLogging = asyncLogging;
            _compressionEnabled = compressionEnabled;


            // A null filter lets every frame through.
            _filter = filter;
            if (_filter != null)
            {
                // This is an exact type match, so an attribute derived from
                // UsesExecutionPlanDataAttribute does not count.
                foreach (object attribute in _filter.GetType().GetCustomAttributes(true))
                {
                    if (attribute.GetType() == typeof(UsesExecutionPlanDataAttribute))
                    {
                        _filterRequiresExecutionPlan = true;

                        if (executionPlanMode == ExecutionPlanMode.None)
                        {
                            DetachProfiler();
                            throw new FilterRequiresExecutionPlanException(); // Can't run the profiler!
                        }

                        break; // We're only interested in one UsesExecutionPlanDataAttribute -instance, if more than one
                    }
                }

                if (_filterRequiresExecutionPlan)
                {
                    // The interface is looked up by its full name, so renaming or moving it turns
                    // off the pre/post evaluation.
                    if (_filter.GetType().GetInterface("DalsaLio.Filters.IExecutionPlanPreAndPostFilter") != null)
                        _filterHasPrePlanPostPlanEvaluator = true;
                }
            }

            _executionPlanMode = executionPlanMode;
            _retrieveActualStatement = includeActualStatement;
        }

        /// <summary>
        /// These values are copied into a frame only when CurrentFrame creates it, so frames
        /// created before the server sends this message keep the defaults.
        /// </summary>
        private void EFProfiler_GotSPIDVersion(object sender, GotSPIDVersionEventArgs e)
        {
            _dbVersion = e.DBVersion;
            _dbVersionNumber = e.DBVersionNumber;
            _spID = e.SPID;
        }


        #region disposal / destruction
        /// <summary>
        /// The finalizer path also detaches, which serializes any ready frame on the finalizer
        /// thread.
        /// </summary>
        ~EFProfiler()
        {
            Dispose(false);
        }

        /// <summary>
        /// Public dispose method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed = false;
        /// <summary>
        /// This flag and _profilerDetached both guard against repeated calls, so Dispose after an
        /// explicit detach does nothing more.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                DetachProfiler();

                _disposed = true;
            }
        }
        #endregion

        private int _spID;
        private string _dbVersion;
        private decimal _dbVersionNumber;
        private ProfilerFilter _filter;
        private bool _filterRequiresExecutionPlan = false;
        private bool _filterHasPrePlanPostPlanEvaluator = false;
        private ExecutionPlanMode _executionPlanMode;
        private bool _retrieveActualStatement;

        #region Private properties
        internal ObjectContext ObjectContext
        {
            get { return _oc; }
            private set
            {
                _oc = value;
                _connection = (SqlConnection)_oc.Connection;
            }
        }
        internal string OutputPath
        {
            get { return _outputPath; }
            private set { _outputPath = value; }
        }

        #endregion


        #region Serialization, parsing, etc. 

        private QueryInformation _currentFrame = null;

        /// <summary>
        /// Created lazily on first access. Each creation consumes one sequence number, so Seq
        /// counts frames per profiler from 0, including frames later filtered out or cancelled.
        /// </summary>
        private QueryInformation CurrentFrame
        {
            get
            {
                if (_currentFrame == null)
                {
                    _currentFrame = new QueryInformation();
                    if (_profilerSessionCustomData != null)
                        _currentFrame.AddCustomData(_profilerSessionCustomData);

                    _currentFrame.LogError += new EventHandler(CurrentFrame_LogError);
                    _currentFrame.QueryContext.SessionID = _spID;
                    _currentFrame.QueryContext.DBServerVersion = _dbVersion;
                    _currentFrame.CompressionEnabled = _compressionEnabled;
                    _currentFrame.TraceID = _traceID;
                    _currentFrame.Seq = _sequence;
                    _sequence++;
                }
                return _currentFrame;
            }
        }

        private int _sequence = 0;

        void CurrentFrame_LogError(object sender, EventArgs e)
        {
           if(LogError != null)
                LogError(sender, e);
        }

        internal static decimal VersionToDecimal(string versionNumber)
        {
            versionNumber = versionNumber.Substring(0,versionNumber.IndexOf(".",versionNumber.IndexOf(".")+1));
            return decimal.Parse(versionNumber, new CultureInfo("en-us").NumberFormat );
        }


        private string GetConnectionString(SqlConnection connection)
        {
            string connectionString = null;
            try
            {
                PropertyInfo propertyInfo = connection.GetType().GetProperty("UserConnectionOptions", BindingFlags.Instance | BindingFlags.NonPublic);
                object value = propertyInfo.GetValue(connection, null );
                MethodInfo usersConnectionString = value.GetType().GetMethod("UsersConnectionString", BindingFlags.Instance | BindingFlags.Public);
                connectionString = (string)usersConnectionString.Invoke(value, new object[] { false });
            }
            catch
            {
                connectionString = connection.ConnectionString;
            }
            return connectionString;
        }


        #region internal serialization etc methods


        private bool _profilerDetached;
        /// <summary>
        /// The flag is set before serializing so that a call re-entering from a handler does
        /// nothing. The frame is serialized before the finally block clears _filter, which
        /// SerializeFrame reads.
        /// </summary>
        internal void DetachProfiler()
        {
            if (!_profilerDetached)
            {
                _profilerDetached = true; 
                SerializeFrame();

                try
                {
                    // Both handlers are only set when the connection is an
                    // EFTracingConnection, so the cast holds whenever this branch runs.
                    if (_connection != null && _messageEventHandler != null)
                    {
                        ((EFTracingConnection)_connection).InfoMessage -= _messageEventHandler;
                        ((EFTracingConnection)_connection).GotSPIDVersion -= _gotSPIDEventHandler;
                        _messageEventHandler = null;
                    }
                }
                catch (ObjectDisposedException) { }
                finally
                {
                    // Odd behavior from Entity Framework, altough it's not a fatal one.
                    // The behavior comes when the connection is closed by the connection pool
                    // and not by the EntityConnection after the call has been completed.
                    // But the effects are that we can't trace the call to .Disapose on the underlying connection,
                    // so we need to clean up in another way.
                    lock (_activeProfilersLock)
                        _activeProfilers.Remove(_connection);
                    _connection = null;
                    _oc = null;
                    _currentFrame = null;
                    _filter = null;
                }
            }
        }

        #region Static interface

        static Dictionary<DbConnection, EFProfiler> _activeProfilers = new Dictionary<DbConnection, EFProfiler>();
        static object _activeProfilersLock = new object();

        /// <summary>
        /// The indexer throws for a connection with no profiler and for a null key; both cases
        /// become null. Every static entry point below must check for null.
        /// </summary>
        static EFProfiler GetActiveProfiler(DbConnection connection)
        {
            try
            {
                EFProfiler profiler = null;
                lock (_activeProfilersLock)
                    profiler = _activeProfilers[connection];
                return profiler;
            }
            catch
            {
                // This is a quick and dirty fix to cover for situations where non-SQL Server commands are run
                // because we 're currently not filtering these away on the source-code level (as we should)
                // So we 're doing it here. For every SqlException not handled EF will dispose of the connection
                // (even if it's to be re-executed). When the SPID-version message comes in we won't find it in
                // our active profiler's list, but we don't want to log the special condition. 
                return null;
            }
        }

        internal static EFProfiler ExecutingCommand(DbCommand command)
        {
            EFProfiler profiler = EFProfiler.GetActiveProfiler(command.Connection);
            if (profiler != null)
                profiler.AddExecutingCommand(command);
            return profiler;
        }

        internal static void GotExecutionPlan(DbConnection connection, string executionPlan)
        {
            EFProfiler profiler = GetActiveProfiler(connection);
            if (profiler != null)
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the plan XML cannot pull in external resources. Malformed XML
                // throws XmlException to the caller.
                doc.XmlResolver = null;
                doc.LoadXml(executionPlan);
                profiler.CurrentFrame.ExecutionPlan = profiler.CurrentFrame.ImportNode(doc.DocumentElement);
                profiler.CurrentFrame.ExecutionPlanMode = ExecutionPlanMode.Actual;
                // The actual plan trails the statistics messages, so receiving it closes the
                // frame. The frame is written at the next command or connection close.
                profiler.SetComplete(); //We get the actual execution plan after the content - i.e. we trail.the current content if one was ther
            }
        }

        internal static void ClosingConnection(DbConnection connection)
        {
            EFProfiler profiler = GetActiveProfiler(connection);
            if (profiler != null)
                profiler.SerializeFrame();
        }

        private string _profilerSessionCustomData;
        
        #endregion

        internal void AddExecutingCommand(DbCommand command)
        {
            // If we have data stored in the current frame, we' re about to lose it when we're replacing the reference with _currentFrame = new .... in Serialize()
            // The query could sit on our current frame if there' wasn't a commit statement yet. Some queries don't 
            // warrant a commit. Then we have to serialize the current content of the current query information
            // frame if it exists. 
            if (CurrentFrame.SQLQuery != null && !string.IsNullOrEmpty(CurrentFrame.SQLQuery.Value))
            {
                CurrentFrame.ReadyForSerialization = true;
            }
            SerializeFrame();

            // SerializeFrame cleared the ready frame, so this access builds a new frame with the
            // next sequence number.
            CurrentFrame.SQLQuery.Value = command.CommandText;

            AddParameters(command.Parameters);
            CurrentFrame.StackTrace.Value = DalsaLio.StackTrace.RetrieveStackTrace();
        }

        private void AddParameters(DbParameterCollection dbParameterCollection)
        {
            // Every parameter must be a SqlParameter; the foreach cast throws InvalidCastException
            // otherwise.
            foreach (SqlParameter p in dbParameterCollection)
            {
                object value = p.Value;
                // Binary values are written as hex; bytes 0x0A and 0xFF become "0x0AFF".
                if (value is byte[])
                {
                    StringBuilder hexString = new StringBuilder("0x");
                    foreach (byte hexByte in (byte[])value)
                    {
                        hexString.Append(hexByte.ToString("X2"));
                    }
                    value = hexString.ToString();
                }

                // Example output: "-- @p0: Input Int (Size = 0; Prec = 0; Scale = 0) [42]".
                string pulledParameter = String.Format("-- @{0}: {1} {2} (Size = {3}; Prec = {4}; Scale = {5}) [{6}]", p.ParameterName,
                    p.Direction.ToString(), p.SqlDbType.ToString(), p.Size, p.Precision,
                    p.Scale, value);
                CurrentFrame.QueryParams.Add(CurrentFrame.GetCData(pulledParameter));
            }
        }

        /// <summary>
        /// Only a frame marked ready is filtered and written; any other frame stays in place and
        /// keeps collecting. Once a ready frame has gone through the filter it is dropped whether
        /// it was written, cancelled or filtered out, so each query is reported at most once.
        /// </summary>
        private void SerializeFrame()
        {
            if (_currentFrame != null && _currentFrame.ReadyForSerialization)
            {
                bool passedThroughFilter = false; // Single source of truth, depends on the method used.
                if (_filter == null)
                    passedThroughFilter = true;
                else
                {
                    // The pre/post pair is used only when the filter both carries
                    // UsesExecutionPlanDataAttribute and implements the interface.
                    // IsValidAfterPlan runs only if IsValidBeforePlan passed; otherwise the frame
                    // counts as filtered out.
                    if (_filterRequiresExecutionPlan && _filterHasPrePlanPostPlanEvaluator)
                    {
                        IExecutionPlanPreAndPostFilter filter = (IExecutionPlanPreAndPostFilter)_filter;
                        if (filter.IsValidBeforePlan(_currentFrame))
                            passedThroughFilter = filter.IsValidAfterPlan(_currentFrame);
                    }
                    else
                        passedThroughFilter = _filter.IsValid(_currentFrame);
                }

                if (passedThroughFilter)
                {

                    bool cancel = false;
                    // With several subscribers, the out value left by the last handler decides. A
                    // cancelled frame raises neither AfterSerializing nor FilteredOut.
                    if (BeforeSerializing != null)
                        BeforeSerializing(_currentFrame, out cancel);

                    if (!cancel)
                    {
                        QueryInfoSerializer.Serialize(_currentFrame, _outputPath, _asyncLogging, _compressionEnabled);

                        if (AfterSerializing != null)
                            AfterSerializing(_currentFrame);
                    }
                }
                else
                    if (FilteredOut != null)
                        FilteredOut(_currentFrame);

                // Not reached if the filter, a handler or the serializer throws, so the same frame
                // is offered again on the next call.
                _currentFrame = null;
            }
        }
        #endregion

        #region Query profiling methods
        /// <summary>
        /// One InfoMessage can hold several statistics messages. Each CRLF-separated line of each
        /// message is parsed on its own, and empty lines are dropped.
        /// </summary>
        private void Connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            string[] terminator = new string[] { "\r\n" };
            foreach (SqlError error in e.Errors)
            {
                foreach (string line in error.Message.Split(terminator, StringSplitOptions.RemoveEmptyEntries ) )
                {
                    ParseMessage( line.Trim() );
                }
            }
        }

        public void AddCustomProfilerData(string data)
        {
            AddCustomProfilerData(data, false);
        }

        /// <summary>
        /// Adds the data to the current frame; with sessionLevel it also replaces the session data,
        /// which is copied into every frame created from now on. A ready frame is written first so
        /// the data lands on the next query rather than the finished one.
        /// </summary>
        public void AddCustomProfilerData(string data, bool sessionLevel)
        {
            // This check is added for compatibility with v1, otherwise the data would be FIRST in the output..
            if (CurrentFrame.ReadyForSerialization)
                SerializeFrame(); // since we're not starting a new query, we will serialize the current session and continue... 

            if (sessionLevel)
                ProfilerSessionCustomData = data;
            CurrentFrame.AddCustomData(data);
        }

        
        public string ProfilerSessionCustomData
        {
            get { return _profilerSessionCustomData; }
            set { _profilerSessionCustomData = value; }
        }

        internal void SetComplete()
        {
            if (!CurrentFrame.ReadyForSerialization)
                CurrentFrame.ReadyForSerialization = true;
        }

        internal static void ExecutionPlanError(EFTracingConnection connection, string errorMessage)
        {
            EFProfiler profiler = GetActiveProfiler(connection);
            if (profiler != null)
            {
                profiler.CurrentFrame.ExecutionPlanError = errorMessage;
                profiler.CurrentFrame.ExecutionPlanMode = ExecutionPlanMode.None;

                profiler.SetComplete(); //We seem to get both an error and an execution plan, provided one Actual is turned on. It can also happen that we don't, for a successfil query if execution plans are disabled.
            }
        }

        #endregion

        #region SQL Server statistics messages handling & filters
        private bool _compressionEnabled;
        private bool _asyncLogging;

        /// <summary>
        /// Only a table IO line marks the frame complete. Timing lines arriving alone leave it open
        /// until a command, a plan, a plan error or a connection close.
        /// </summary>
        private void ParseMessage(string message)
        {
            // Note: This part of the code used to filter away file() and worktable(), but since this caused a lot of troubles
            // in estimations and mismatches with the actual execution plans, we've disabled it and instead
            // handle the condition throughout the code.

            if ( message.StartsWith("Table '") && message.Contains("logical reads"))
            {
                // The raw line is kept even when ParseIOMessage cannot match it, and the frame is
                // still marked complete.
                CurrentFrame.AddSQLIOStatistics(message);

                TableRead tableRead = ParseIOMessage(message);
                if (tableRead != null)
                {
                    CurrentFrame.AddTableRead(tableRead);
                    // Totals start from null and add one table line at a time; lines with 3 and 5
                    // logical reads give TotalReads 8.
                    CurrentFrame.TotalReads = (CurrentFrame.TotalReads ?? 0L) + tableRead.LogicalReads;
                    CurrentFrame.TotalLOBReads = (CurrentFrame.TotalLOBReads ?? 0L) + tableRead.LogicalLOBReads;
                }
                SetComplete();
            }
            else if (message.StartsWith("SQL Server parse and compile time"))
            {
                CurrentFrame.AddSQLTimings(message);
                // A later timing message of the same kind overwrites the earlier value.
                CurrentFrame.CompileTime = ParseCompileTime(message);
            }
            else if (message.StartsWith("SQL Server Execution Times"))
            {
                CurrentFrame.AddSQLTimings(message);
                CurrentFrame.ExecutionTime = ParseExecutionTime(message);
            }
            else
                CurrentFrame.AddInfoMessage(message);
        }

        private int ParseExecutionTime(string message)
        {
            return ParseTimeMessage(message);
        }

        private int ParseCompileTime(string message)
        {
            return ParseTimeMessage(message);
        }

        /// <summary>
        /// Returns the first "elapsed time = N ms" value, or 0 when it is absent or does not fit in
        /// an int. For "CPU time = 0 ms, elapsed time = 12 ms." it returns 12.
        /// </summary>
        private int ParseTimeMessage(string message)
        {
            int time = 0;

            Regex rx = new Regex(
                     @"elapsed time = (\d+) ms",
                      RegexOptions.Compiled);

            Match m = rx.Match(message);    
            if(m.Success ) 
                Int32.TryParse(m.Groups[1].Value, out time);

            return time;
        }

        private TableRead ParseIOMessage(string message)
        {
            TableRead tableRead = null;

            // new SQL 2005+ version:
            // Table '%.*ls'. Scan count %d, logical reads %I64d, physical reads %I64d, read-ahead reads %I64d, lob logical reads %I64d, lob physical reads %I64d, lob read-ahead reads %I64d.


            Regex rx = new Regex(
                @"^Table '(.+)'\. Scan count (\d+), logical reads (\d+), physical reads (\d+), read-ahead reads (\d+), lob logical reads (\d+), lob physical reads (\d+), lob read-ahead reads (\d+).$",
                RegexOptions.Compiled);

            Match m = rx.Match(message);

            if (m.Success)
            {
                string tableName = m.Groups[1].Value;
                int scanCount = 0;
                Int32.TryParse(m.Groups[2].Value, out scanCount);
                long logicalReads = 0;
                Int64.TryParse(m.Groups[3].Value, out logicalReads);
                long physicalReads = 0;
                Int64.TryParse(m.Groups[4].Value, out physicalReads);
                long readAheads = 0;
                Int64.TryParse(m.Groups[5].Value, out readAheads);
                long logicalLOBReads = 0;
                Int64.TryParse(m.Groups[6].Value, out logicalLOBReads);
                long physicalLOBReads = 0;
                Int64.TryParse(m.Groups[7].Value, out physicalLOBReads);
                long readAheadsLOB = 0;
                Int64.TryParse(m.Groups[8].Value, out readAheadsLOB);

                tableRead = new TableRead()
                {
                    TableName = tableName,
                    ScanCount = scanCount,
                    LogicalReads = logicalReads,
                    PhysicalReads = physicalReads,
                    ReadAheads = readAheads,
                    LogicalLOBReads = logicalLOBReads,
                    PhysicalLOBReads = physicalLOBReads,
                    ReadAheadsLOB = readAheadsLOB
                };
            }
            return tableRead;
        }
        #endregion
        #endregion
    }
}
