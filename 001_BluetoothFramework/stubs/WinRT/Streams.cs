// Stand-in for Windows.Storage.Streams and Windows.Security.Cryptography: buffers, and readers and
// writers over a stand-in socket (see StandIn.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Networking.Sockets;
using WinRTStandIn;

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions
    {
        None,
        Partial
    }

    public interface IBuffer
    {
        uint Length { get; }
    }

    public interface IInputStream : IDisposable
    {
    }

    public interface IOutputStream : IDisposable
    {
    }

    public sealed class DataReader : IDisposable
    {
        private readonly SocketStream _stream;
        /// <summary>
        /// LoadAsync appends bytes here and ReadBytes takes them from the front, so loaded bytes
        /// stay in arrival order.
        /// </summary>
        private readonly List<byte> _loaded = new List<byte>();

        public DataReader(IInputStream inputStream)
        {
            _stream = (SocketStream)inputStream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            // A reader built from a buffer has no stream and serves only the bytes copied in here.
            var reader = new DataReader(null);
            reader._loaded.AddRange(((WinRTStandIn.Buffer)buffer).Data);
            return reader;
        }

        /// <summary>
        /// Partial completes with what the first read brings, None once count bytes are in; zero
        /// bytes means the peer closed the link.
        /// </summary>
        public IAsyncOperation<uint> LoadAsync(uint count) => Async.Run(async () =>
        {
            var buffer = new byte[count];
            int total = 0, read;
            do
            {
                // With None, the loop reads until count bytes arrive or the peer closes; with
                // Partial, one read is enough. For example, with count 10 and the peer sending 4
                // then 6, None returns 10 while Partial returns 4.
                read = await _stream.Socket.Stream.ReadAsync(buffer, total, (int)count - total);
                total += read;
            } while (InputStreamOptions == InputStreamOptions.None && read > 0 && total < count);
            // A zero-byte read means the peer closed the link, so the socket is marked dropped.
            // Bytes gathered before it are still kept; for example, 4 bytes then 0 returns 4.
            if (read == 0)
            {
                _stream.Socket.Dropped();
            }
            // The lock is needed because LoadAsync finishes on a pool thread while ReadBytes may
            // run on another thread.
            lock (_loaded)
            {
                _loaded.AddRange(buffer.Take(total));
            }
            return (uint)total;
        });

        public void ReadBytes(byte[] value)
        {
            lock (_loaded)
            {
                // Asking for more bytes than are loaded throws and leaves the loaded bytes
                // untouched.
                if (value.Length > _loaded.Count)
                {
                    throw new InvalidOperationException("Fewer bytes are loaded than asked for.");
                }
                _loaded.CopyTo(0, value, 0, value.Length);
                _loaded.RemoveRange(0, value.Length);
            }
        }

        public void Dispose()
        {
            // The reader and writer of a socket share one SocketStream, so disposing either one
            // closes the socket for both.
            _stream?.Dispose();
        }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly SocketStream _stream;
        /// <summary>
        /// WriteBytes only queues bytes here, and nothing is sent until StoreAsync.
        /// </summary>
        private readonly List<byte> _pending = new List<byte>();

        public DataWriter()
        {
        }

        public DataWriter(IOutputStream outputStream)
        {
            _stream = (SocketStream)outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            lock (_pending)
            {
                _pending.AddRange(value);
            }
        }

        public IAsyncOperation<uint> StoreAsync() => Async.Run(async () =>
        {
            byte[] data;
            lock (_pending)
            {
                // The bytes are copied and cleared under the lock, so bytes queued while a send is
                // in progress go out with the next StoreAsync. With nothing pending, the result is
                // 0.
                data = _pending.ToArray();
                _pending.Clear();
            }
            // Only a writer built on a socket's output stream has a stream to send to here.
            await _stream.Socket.Stream.WriteAsync(data, 0, data.Length);
            return (uint)data.Length;
        });

        public void Dispose()
        {
            _stream?.Dispose();
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        /// <summary>
        /// The array is cloned, so later changes to the caller's array do not alter the buffer that
        /// writes and readers see.
        /// </summary>
        public static IBuffer CreateFromByteArray(byte[] value) => new WinRTStandIn.Buffer((byte[])value.Clone());
    }
}

namespace WinRTStandIn
{
    internal sealed class Buffer : Windows.Storage.Streams.IBuffer
    {
        public Buffer(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }

        public uint Length => (uint)Data.Length;
    }
}
