/*
 * Side wraps one CEZNetPlusLib and records what its callbacks deliver. Net starts linked pairs,
 * polls for conditions, and writes and reads raw HSMS frames so a test can play the peer itself.
 * Frames come back without their 4-byte length, so index 2 is the stream, 3 the function and 5 the
 * SType.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using EZNetPlusCS;
using Xunit;

namespace EZNetPlusCS.Tests
{
    // One CEZNetPlusLib on 127.0.0.1 with the events and message ids it was handed.
    internal sealed class Side
    {
        public readonly CEZNetPlusLib Lib = new CEZNetPlusLib();
        /// <summary>
        /// The queues are concurrent because the library's callbacks enqueue from its own threads
        /// while the test thread reads.
        /// </summary>
        public readonly ConcurrentQueue<(short Id, int Param)> Events = new ConcurrentQueue<(short, int)>();
        public readonly ConcurrentQueue<int> Msgs = new ConcurrentQueue<int>();

        public Side(short nPort, short nPassive)
        {
            Lib.SetIP("127.0.0.1");
            Lib.Port = nPort;
            Lib.PassiveMode = nPassive;
            Lib.OnEZNetEvent += (p, nEventId, lParam) => Events.Enqueue((nEventId, lParam));
            Lib.OnEZNetMsg += (p, lMsgId) => Msgs.Enqueue(lMsgId);
        }

        public int Count(short nEventId) => Events.Count(e => e.Id == nEventId);

        public bool Saw(short nEventId) => Count(nEventId) > 0;

        public void Close()
        {
            Lib.Stop();
            Lib.Dispose();
        }
    }

    internal static class Net
    {
        /// <summary>
        /// Polls every 20 ms. With the default 5000 ms it gives up and answers false about five
        /// seconds after the first check fails.
        /// </summary>
        public static bool Until(Func<bool> condition, int nMilliseconds = 5000)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(nMilliseconds); !condition(); Thread.Sleep(20))
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
            }
            return true;
        }

        // A passive and an active side on nPort, both selected.
        public static (Side Passive, Side Active) Pair(short nPort, Action<CEZNetPlusLib> setup = null)
        {
            Side passive = new Side(nPort, 1), active = new Side(nPort, 0);
            // Setup runs on both libraries before either starts, so settings such as timeouts
            // apply from the first connection.
            setup?.Invoke(passive.Lib);
            setup?.Invoke(active.Lib);
            // The passive side starts first so it is listening when the active side connects.
            // Event 2 on both sides means selected.
            Assert.Equal(0, passive.Lib.Start());
            Assert.Equal(0, active.Lib.Start());
            Assert.True(Until(() => passive.Saw(2) && active.Saw(2)));
            return (passive, active);
        }

        // An HSMS frame: length, session id, W-bit | stream, function, PType 0, SType, system bytes, body.
        public static byte[] Frame(ushort session, int nStreamW, int nFunction, int nSType, uint sys, params byte[] body)
        {
            // The first 14 bytes are the 4-byte length plus the 10-byte header, and the length
            // counts only the header and body. Byte 8, PType, stays 0.
            byte[] frame = new byte[14 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, 10 + body.Length);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), session);
            frame[6] = (byte)nStreamW;
            frame[7] = (byte)nFunction;
            frame[9] = (byte)nSType;
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(10), sys);
            body.CopyTo(frame, 14);
            return frame;
        }

        // The next frame's header and body, or null once the other side has closed.
        public static byte[] Read(NetworkStream stream)
        {
            byte[] length = new byte[4];
            // Fewer than 4 bytes arrive only when the stream ends, so a closed connection answers
            // null instead of throwing.
            if (stream.ReadAtLeast(length, 4, false) < 4)
            {
                return null;
            }
            byte[] frame = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
            stream.ReadExactly(frame);
            return frame;
        }

        // A raw peer connected to a passive side on nPort and selected.
        public static NetworkStream Select(short nPort)
        {
            TcpClient client = new TcpClient("127.0.0.1", nPort) { ReceiveTimeout = 5000 };
            NetworkStream stream = client.GetStream();
            // Session 0xFFFF and SType 1 make a select request with system bytes 1. SType 2 in the
            // answer means selected.
            stream.Write(Frame(0xFFFF, 0, 0, 1, 1));
            Assert.Equal(2, Read(stream)[5]);
            return stream;
        }
    }
}
