using System;
using System.Data.Common;
using System.Data.EntityClient;
using System.Data.Objects;

namespace DalsaLio
{
    /// <summary>
    /// Sequential GUIDs: the bytes that SQL Server compares first hold the time in milliseconds,
    /// so a later trace sorts after an earlier one.
    /// </summary>
    public static class GuidEx
    {
        public static Guid NewSeqGuid()
        {
            byte[] bytes = Guid.NewGuid().ToByteArray();
            long milliseconds = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            for (int i = 0; i < 6; i++)
                bytes[15 - i] = (byte)(milliseconds >> (8 * i));
            return new Guid(bytes);
        }
    }

    /// <summary>
    /// The stack of the code that ran a query.
    /// </summary>
    public static class StackTrace
    {
        public static string RetrieveStackTrace()
        {
            return new System.Diagnostics.StackTrace(1, true).ToString();
        }
    }

    /// <summary>
    /// Reaches the store connection under a context's EntityConnection.
    /// </summary>
    public static class ObjectContextExtensions
    {
        public static DbConnection GetTracingConnection(this ObjectContext context)
        {
            return ((EntityConnection)context.Connection).StoreConnection;
        }
    }
}
