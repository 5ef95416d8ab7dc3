// Stand-in for the host framework: a thread-safe pipe of 32-bit words (Intel.DAL.Common.Utils).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Intel.DAL.Common.Utils
{
    public interface IDataStream
    {
        bool IsEndOfStream { get; }
        /// <summary>Bytes written and not yet read.</summary>
        long DataAvailableSize { get; }
        /// <summary>The next block, or null when none is there yet.</summary>
        uint[] Read();
        void Write(uint[] data);
        void Write(uint[] data, int count);
        void Write(uint[] data, int count, int offset);
        void DoneWriting();
        void Terminate();
    }

    public class DataStreamException : Exception
    {
        public DataStreamException(string message)
            : base(message)
        {
        }
    }

    public static class DataStreamFactory
    {
        public class DataStreamOptions
        {
            public string Name { get; set; }
            public int WcSize { get; set; }
            public long? MaxDataAvailableSize { get; set; }
            public long BackingStoreThreshold { get; set; }
        }

        public static IDataStream Create(DataStreamOptions options)
        {
            return new DataStream(options);
        }

        public static IDataStream Create(string name)
        {
            return new DataStream(new DataStreamOptions { Name = name });
        }

        private class DataStream : IDataStream
        {
            // A reader that finds nothing waits this long before it gets null.
            private const int READ_WAIT_MS = 5;
            private readonly DataStreamOptions _options;
            private readonly Queue<uint[]> _blocks = new Queue<uint[]>();
            private long _availableWords;
            private bool _doneWriting;
            private bool _terminated;

            public DataStream(DataStreamOptions options)
            {
                _options = options;
            }

            public bool IsEndOfStream
            {
                get
                {
                    lock (_blocks)
                    {
                        return _terminated || (_doneWriting && _blocks.Count == 0);
                    }
                }
            }

            public long DataAvailableSize
            {
                get
                {
                    lock (_blocks)
                    {
                        return _availableWords * sizeof(uint);
                    }
                }
            }

            public uint[] Read()
            {
                lock (_blocks)
                {
                    if (_blocks.Count == 0 && !_doneWriting && !_terminated)
                    {
                        Monitor.Wait(_blocks, READ_WAIT_MS);
                    }
                    if (_blocks.Count == 0 || _terminated)
                    {
                        return null;
                    }
                    uint[] block = _blocks.Dequeue();
                    _availableWords -= block.Length;
                    return block;
                }
            }

            public void Write(uint[] data)
            {
                Write(data, data.Length, 0);
            }

            public void Write(uint[] data, int count)
            {
                Write(data, count, 0);
            }

            public void Write(uint[] data, int count, int offset)
            {
                if (count <= 0)
                {
                    return;
                }
                uint[] block = new uint[count];
                Array.Copy(data, offset, block, 0, count);
                lock (_blocks)
                {
                    if (_terminated || _doneWriting)
                    {
                        throw new DataStreamException(string.Format("Stream {0} is closed for writing", _options.Name));
                    }
                    if (_options.MaxDataAvailableSize.HasValue && (_availableWords + count) * sizeof(uint) > _options.MaxDataAvailableSize.Value)
                    {
                        throw new DataStreamException(string.Format("Stream {0} holds more than {1} bytes", _options.Name, _options.MaxDataAvailableSize.Value));
                    }
                    _blocks.Enqueue(block);
                    _availableWords += count;
                    Monitor.PulseAll(_blocks);
                }
            }

            public void DoneWriting()
            {
                lock (_blocks)
                {
                    _doneWriting = true;
                    Monitor.PulseAll(_blocks);
                }
            }

            public void Terminate()
            {
                lock (_blocks)
                {
                    _terminated = true;
                    _blocks.Clear();
                    _availableWords = 0;
                    Monitor.PulseAll(_blocks);
                }
            }
        }
    }
}
