/*
 * Runs the profiler end to end against a live context. A static initializer starts the server
 * once, creates and seeds the Customers table, and keeps the connection string for every test.
 * Each test gets its own temp folder and event list, because xUnit builds a new class instance per
 * test. A test attaches an EFProfiler to a profiled context and runs the Customers query. It then
 * reads the frames back from the folder, one gzip-compressed XML document per file, and checks
 * their contents, filter and event order, and when they are written.
 */
using System;
using System.Collections.Generic;
using System.Data.EntityClient;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml;
using DalsaLio;
using DalsaLio.Filters;
using EFTracingProvider;
using Example;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The library run as a caller joins it: the example's model over the SQL Server stand-in.
    /// </summary>
    public class ProfilerTests
    {
        /// <summary>
        /// A static field initializer runs once for the type, so every test shares one server and
        /// one seeded table.
        /// </summary>
        private static readonly string _connectionString = StartServer();
        /// <summary>
        /// Frames creates this folder when it is missing, so a test that wrote nothing reads an
        /// empty list instead of failing.
        /// </summary>
        private string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Filters and profiler event handlers append to this list in the order they fire, and
        /// tests compare it to an expected sequence.
        /// </summary>
        private List<string> _asked = new List<string>();

        private static string StartServer()
        {
            EntityResources.EntityResources.Register();
            // The value returned by Start is appended after the comma as the port in the data
            // source.
            string connectionString = "metadata=Shop.csdl|Shop.ssdl|Shop.msl;provider=System.Data.SqlClient;provider connection string='Data Source=127.0.0.1,"
                + SqlServer.TdsServer.Start(0) + ";User ID=sa;Password=stand-in'";
            // Passing false gives the plain SqlConnection, as the first test checks, so the schema
            // setup runs through an unwrapped connection.
            using (ShopEntities context = new ShopEntities(EFProfiler.GetConnection(false, connectionString)))
                context.ExecuteStoreCommand("CREATE TABLE dbo.Customers (Id int PRIMARY KEY, Name nvarchar(50)); INSERT INTO dbo.Customers VALUES (1, 'Ann'); INSERT INTO dbo.Customers VALUES (2, 'Bob')");
            return connectionString;
        }

        private static ShopEntities Context()
        {
            // Passing true wraps the store connection in EFTracingConnection, and every test that
            // attaches an EFProfiler uses this form.
            return new ShopEntities(EFProfiler.GetConnection(true, _connectionString));
        }

        private static List<Customer> Query(ShopEntities context)
        {
            // The captured local becomes the parameter @p__linq__0 with value 0, which is the
            // QueryParams text asserted below, and Id > 0 matches both rows, 1 and 2.
            int id = 0;
            return context.Customers.Where(c => c.Id > id).ToList();
        }

        private List<XmlElement> Frames()
        {
            List<XmlElement> frames = new List<XmlElement>();
            // Paths are sorted by length and then by text, so a name ending in 10 sorts after one
            // ending in 9 instead of between 1 and 2.
            foreach (string file in Directory.GetFiles(Directory.CreateDirectory(_folder).FullName).OrderBy(f => f.Length).ThenBy(f => f))
            {
                XmlDocument document = new XmlDocument();
                document.Load(new GZipStream(File.OpenRead(file), CompressionMode.Decompress));
                frames.Add(document.DocumentElement);
            }
            return frames;
        }

        [Fact]
        public void GetConnectionWrapsTheStoreConnectionOnlyWhenProfiling()
        {
            using (ShopEntities context = Context())
            {
                Assert.IsType<EFTracingConnection>(((EntityConnection)context.Connection).StoreConnection);
                Assert.Equal(new[] { "Ann", "Bob" }, Query(context).Select(c => c.Name));
            }
            using (ShopEntities context = new ShopEntities(EFProfiler.GetConnection(false, _connectionString)))
            {
                Assert.IsType<SqlConnection>(((EntityConnection)context.Connection).StoreConnection);
                Assert.Equal(2, Query(context).Count);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EachQueryBecomesAFrame(bool asyncLogging)
        {
            using (ShopEntities context = Context())
            {
                // The instance is not kept, because the constructor alone attaches it to the
                // context.
                new EFProfiler(context, _folder, null, ExecutionPlanMode.None, asyncLogging);
                Query(context);
                Query(context);
            }
            // A background write holds its file open; reading it then throws IOException.
            List<XmlElement> frames = new List<XmlElement>();
            // The loop polls up to 50 times, 100 ms apart, for about five seconds in total, until
            // both frames can be read.
            for (int i = 0; i < 50 && frames.Count < 2; i++)
            {
                Thread.Sleep(100);
                try
                {
                    frames = Frames();
                }
                catch (IOException)
                {
                }
            }
            Assert.Equal(2, frames.Count);
            XmlElement frame = frames[0];
            Assert.Contains("FROM [dbo].[Customers]", frame["SQLQuery"].InnerText);
            Assert.Equal("-- @p__linq__0: Input Int (Size = 0; Prec = 0; Scale = 0) [0]", frame["QueryParams"].InnerText);
            Assert.True(int.Parse(frame["QueryContext"]["SessionID"].InnerText) > 50);
            Assert.Equal("10.50.1600", frame["QueryContext"]["DBServerVersion"].InnerText);
            Assert.Equal("2", frame["TotalReads"].InnerText);
            Assert.Equal(2, frame["SQLTimings"].ChildNodes.Count);
            Assert.Contains("EachQueryBecomesAFrame", frame["StackTrace"].InnerText);
            // Both queries ran on one context and share a TraceID, while Seq counts up from 0.
            Assert.Equal(frame["TraceID"].InnerText, frames[1]["TraceID"].InnerText);
            Assert.Equal(new[] { "0", "1" }, frames.Select(f => f["Seq"].InnerText));
        }

        [Fact]
        public void ActualPlanLandsInTheFrame()
        {
            using (ShopEntities context = Context())
            {
                new EFProfiler(context, _folder, null, ExecutionPlanMode.Actual, false);
                Assert.Equal(2, Query(context).Count);
            }
            XmlElement frame = Frames().Single();
            Assert.Equal("Actual", frame["ExecutionPlanMode"].InnerText);
            Assert.Equal("ShowPlanXML", frame["ExecutionPlan"].FirstChild.LocalName);
        }

        private class RejectingFilter : ProfilerFilter
        {
            /// <summary>
            /// Rejects every query, so no frame passes through the plain filter check.
            /// </summary>
            public override bool IsValid(QueryInformation query)
            {
                return false;
            }
        }

        /// <summary>
        /// The attribute makes the profiler demand plan data, so constructing with
        /// ExecutionPlanMode.None throws FilterRequiresExecutionPlanException.
        /// </summary>
        [UsesExecutionPlanData]
        private class PlanFilter : RejectingFilter, IExecutionPlanPreAndPostFilter
        {
            public List<string> Asked;
            public bool Before;

            /// <summary>
            /// When this returns false, the after-plan check is skipped and no frame is written;
            /// when it returns true, the inherited IsValid result of false does not stop the frame.
            /// </summary>
            public bool IsValidBeforePlan(QueryInformation query)
            {
                Asked.Add("before");
                return Before;
            }

            public bool IsValidAfterPlan(QueryInformation query)
            {
                // Logs whether the plan had been captured when this check ran, which gives "after
                // True" under Actual mode.
                Asked.Add("after " + (query.ExecutionPlan != null));
                return true;
            }
        }

        [Fact]
        public void FiltersDecideWhichFramesAreWritten()
        {
            using (ShopEntities context = Context())
            {
                EFProfiler profiler = new EFProfiler(context, _folder, new RejectingFilter(), ExecutionPlanMode.None, false);
                // Fires once, for the single query the RejectingFilter turned down.
                profiler.FilteredOut += query => _asked.Add("filtered out");
                Query(context);
                Assert.Throws<FilterRequiresExecutionPlanException>(() => new EFProfiler(Context(), _folder, new PlanFilter(), ExecutionPlanMode.None, false));
            }
            Assert.Empty(Frames());
            Assert.Equal(new[] { "filtered out" }, _asked);

            foreach (bool before in new[] { true, false })
            {
                using (ShopEntities context = Context())
                {
                    new EFProfiler(context, _folder, new PlanFilter() { Asked = _asked, Before = before }, ExecutionPlanMode.Actual, false);
                    Query(context);
                }
            }
            // Run with Before true: "before", then "after True", then a frame. Run with Before
            // false: only "before", and no frame.
            Assert.Equal(new[] { "filtered out", "before", "after True", "before" }, _asked);
            Assert.Single(Frames());
        }

        [Fact]
        public void CancellingBeforeSerializingWritesNothing()
        {
            using (ShopEntities context = Context())
            {
                EFProfiler profiler = new EFProfiler(context, _folder, null, ExecutionPlanMode.None, false);
                // Cancelling suppresses both the write and AfterSerializing, and it does not count
                // as filtering, so FilteredOut stays silent too.
                profiler.BeforeSerializing += delegate(QueryInformation query, out bool cancel) { cancel = true; };
                profiler.AfterSerializing += query => _asked.Add("after");
                profiler.FilteredOut += query => _asked.Add("filtered out");
                Query(context);
            }
            Assert.Empty(Frames());
            Assert.Empty(_asked);
        }

        [Fact]
        public void CustomDataLandsInTheCurrentAndLaterFrames()
        {
            using (ShopEntities context = Context())
            {
                EFProfiler profiler = new EFProfiler(context, _folder, null, ExecutionPlanMode.None, false);
                // With true the data persists into later frames, while the second call applies
                // only to the next frame, so the frames read "usercheckout" and then "user" with
                // no separator.
                profiler.AddCustomProfilerData("user", true);
                profiler.AddCustomProfilerData("checkout");
                Query(context);
                Query(context);
            }
            Assert.Equal(new[] { "usercheckout", "user" }, Frames().Select(f => f["CustomData"].InnerText));
        }

        [Fact]
        public void DisposeWritesTheLastFrameAndDetaches()
        {
            using (ShopEntities context = Context())
            {
                // The connection is opened explicitly and stays open across the queries; the frame
                // for the first query is still unwritten while it is open.
                context.Connection.Open();
                EFProfiler profiler = new EFProfiler(context, _folder, null, ExecutionPlanMode.None, false);
                Query(context);
                Assert.Empty(Frames());
                // Dispose flushes the pending frame and detaches the profiler, so the later query
                // and Close add no frame.
                profiler.Dispose();
                Assert.Single(Frames());
                Query(context);
                context.Connection.Close();
                Assert.Single(Frames());
                // Constructor validation still runs against the same context after the detach.
                Assert.Throws<FilterRequiresExecutionPlanException>(() => new EFProfiler(context, _folder, new PlanFilter(), ExecutionPlanMode.None, false));
                // A fresh profiler can attach to the context and be disposed at once without
                // error.
                new EFProfiler(context, _folder, null, ExecutionPlanMode.None, false).Dispose();
            }
        }
    }
}
