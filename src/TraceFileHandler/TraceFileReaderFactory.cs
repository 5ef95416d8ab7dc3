using System;
using System.IO;

namespace Intel.DAL.Services.Trace.Private.TraceFileHandler
{
    /// <summary>A reader over a raw trace file.</summary>
    public interface ITraceFileReader
    {
        long Length { get; }
        /// <summary>Returns the number of bytes read, 0 at the end of the file.</summary>
        int Read(byte[] buffer, int offset, int count);
        /// <summary>Returns fewer bytes, or none, at the end of the file.</summary>
        byte[] ReadBytes(int count);
        void Close();
    }

    public static class TraceFileReaderFactory
    {
        /// <summary>Opens a local raw trace file; a missing file throws FileNotFoundException.</summary>
        public static ITraceFileReader Create(Uri fileName)
        {
            return new TraceFileReader(fileName.LocalPath);
        }

        private class TraceFileReader : ITraceFileReader
        {
            private readonly BinaryReader _reader;

            public TraceFileReader(string path)
            {
                _reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            }

            public long Length
            {
                get { return _reader.BaseStream.Length; }
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                return _reader.Read(buffer, offset, count);
            }

            public byte[] ReadBytes(int count)
            {
                return _reader.ReadBytes(count);
            }

            public void Close()
            {
                _reader.Close();
            }
        }
    }
}
