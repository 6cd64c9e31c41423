/*
 * Defines what is recorded for each SQL command. QueryInformation gathers the text, parameters,
 * stack, session, statistics lines, parsed table reads, timings, messages and plan, and
 * XmlSerializer writes its public properties. Text fields are XmlCDataSection values, so SQL and
 * stack traces are written as CDATA. They and the imported plan element are created by the frame's
 * own XmlDocument. The Add methods append to lists created with the object, so none of the lists
 * starts out null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace DalsaLio
{
    /// <summary>
    /// Which execution plan the profiler asks the server for.
    /// </summary>
    public enum ExecutionPlanMode
    {
        None,
        Actual
    }

    /// <summary>
    /// The session that ran a query.
    /// </summary>
    public class QueryContext
    {
        public int SessionID { get; set; }
        public string DBServerVersion { get; set; }
    }

    /// <summary>
    /// One table line of the server's IO statistics.
    /// </summary>
    public class TableRead
    {
        public string TableName { get; set; }
        public int ScanCount { get; set; }
        public long LogicalReads { get; set; }
        public long PhysicalReads { get; set; }
        public long ReadAheads { get; set; }
        public long LogicalLOBReads { get; set; }
        public long PhysicalLOBReads { get; set; }
        public long ReadAheadsLOB { get; set; }
    }

    /// <summary>
    /// One frame: everything the profiler learns about one SQL command. Its XmlDocument makes the
    /// CDATA sections and holds the imported plan; the frame is written with XmlSerializer.
    /// </summary>
    public class QueryInformation
    {
        /// <summary>
        /// Owner document of the frame's CDATA sections and plan element. Nodes from another
        /// document must be copied in through ImportNode before they can be used here.
        /// </summary>
        private XmlDocument _document = new XmlDocument();

        public QueryInformation()
        {
            // Empty CDATA sections, so both properties are non-null until they are set.
            SQLQuery = GetCData("");
            StackTrace = GetCData("");
        }

        /// <summary>
        /// Raised with System.IO.ErrorEventArgs when the frame could not be written.
        /// </summary>
        public event EventHandler LogError;

        public Guid TraceID { get; set; }
        public int Seq { get; set; }
        public QueryContext QueryContext { get; set; } = new QueryContext();
        public bool CompressionEnabled { get; set; }
        public XmlCDataSection SQLQuery { get; set; }
        public List<XmlCDataSection> QueryParams { get; set; } = new List<XmlCDataSection>();
        public XmlCDataSection StackTrace { get; set; }
        public ExecutionPlanMode ExecutionPlanMode { get; set; }
        public XmlElement ExecutionPlan { get; set; }
        public string ExecutionPlanError { get; set; }
        public List<string> SQLIOStatistics { get; set; } = new List<string>();
        public List<TableRead> TableReads { get; set; } = new List<TableRead>();
        public long? TotalReads { get; set; }
        public long? TotalLOBReads { get; set; }
        public List<string> SQLTimings { get; set; } = new List<string>();
        public int CompileTime { get; set; }
        public int ExecutionTime { get; set; }
        public List<string> InfoMessages { get; set; } = new List<string>();
        public List<string> CustomData { get; set; } = new List<string>();

        /// <summary>
        /// A working flag that is not written to the file.
        /// </summary>
        [XmlIgnore]
        public bool ReadyForSerialization { get; set; }

        public XmlCDataSection GetCData(string text)
        {
            return _document.CreateCDataSection(text);
        }

        public XmlElement ImportNode(XmlElement element)
        {
            // A deep import: the element and all its descendants are copied into this frame's
            // document. The caller must assign the returned copy, because the argument is left as
            // it was.
            return (XmlElement)_document.ImportNode(element, true);
        }

        public void AddCustomData(string data)
        {
            CustomData.Add(data);
        }

        public void AddSQLIOStatistics(string message)
        {
            SQLIOStatistics.Add(message);
        }

        public void AddTableRead(TableRead tableRead)
        {
            TableReads.Add(tableRead);
        }

        public void AddSQLTimings(string message)
        {
            SQLTimings.Add(message);
        }

        public void AddInfoMessage(string message)
        {
            InfoMessages.Add(message);
        }

        /// <summary>
        /// Called by QueryInfoSerializer's background write. The exception is wrapped in
        /// System.IO.ErrorEventArgs; with no subscriber it is dropped.
        /// </summary>
        internal void OnLogError(Exception exception)
        {
            if (LogError != null)
                LogError(this, new ErrorEventArgs(exception));
        }
    }
}
