/*
 * Writes a finished frame to disk with XmlSerializer, either on the calling thread or on a
 * thread-pool worker. The background path catches any failure and passes it to the frame's
 * LogError event, because no caller is left waiting to catch it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Xml.Serialization;

namespace DalsaLio
{
    /// <summary>
    /// Writes each frame as {TraceID}_{Seq}.xml, gzip-compressed as .xml.gz when asked, into the
    /// output folder.
    /// </summary>
    internal static class QueryInfoSerializer
    {
        /// <summary>
        /// Built once and shared by every write, foreground or background.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(QueryInformation));

        // A synchronous write throws to the caller; a failed background write raises LogError.
        internal static void Serialize(QueryInformation frame, string outputPath, bool asyncLogging, bool compressionEnabled)
        {
            if (!asyncLogging)
            {
                Write(frame, outputPath, compressionEnabled);
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Write(frame, outputPath, compressionEnabled);
                }
                catch (Exception exception)
                {
                    frame.OnLogError(exception);
                }
            });
        }

        private static void Write(QueryInformation frame, string outputPath, bool compressionEnabled)
        {
            Directory.CreateDirectory(outputPath);
            // For example, Seq 7 with compression on gives "{TraceID}_7.xml.gz".
            string fileName = frame.TraceID + "_" + frame.Seq + (compressionEnabled ? ".xml.gz" : ".xml");
            // With compression, the inner using disposes the GZipStream first, which writes the
            // gzip ending into the file before the file closes; without compression, both usings
            // dispose the same stream.
            using (Stream file = File.Create(Path.Combine(outputPath, fileName)))
            using (Stream stream = compressionEnabled ? new GZipStream(file, CompressionMode.Compress) : file)
                _serializer.Serialize(stream, frame);
        }
    }
}
