/*
 * Checks the timers and connection retries: the T3 reply timeout, the T7 not-selected timeout, the
 * T8 intercharacter timeout, the link test with its T6 control timeout, and the active side's
 * retry count after T5. Each test sets one timer to 1 and then plays or withholds the peer's part.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EZNetPlusCS;
using Xunit;

namespace EZNetPlusCS.Tests
{
    public class TimerTests
    {
        [Fact]
        public void T3_UnansweredPrimaryRaises103_AnsweredOneNothing()
        {
            (Side passive, Side active) = Net.Pair(26021, lib => lib.ReplyTimeout = 1);
            int lost = active.Lib.CreateMsg(1, 1, 1), answered = active.Lib.CreateMsg(1, 3, 1);
            // Side's own handler runs first and has already queued the message, so a count of 2
            // means the second primary, which gets answered. The first is left to time out.
            passive.Lib.OnEZNetMsg += (p, lMsgId) =>
            {
                if (passive.Msgs.Count == 2)
                {
                    passive.Lib.SendMsg(passive.Lib.CreateReplyMsg(lMsgId));
                }
            };
            active.Lib.SendMsg(lost);
            active.Lib.SendMsg(answered);
            Assert.True(Net.Until(() => active.Saw(103)));
            // Waits past the answered message's timeout, so a wrong 103 for it would show up in
            // Single below.
            Thread.Sleep(1500);
            Assert.Equal(lost, active.Events.Single(e => e.Id == 103).Param);
            passive.Close();
            active.Close();
        }

        [Fact]
        public void T7_ConnectedButNotSelectedIsClosed()
        {
            Side passive = new Side(26022, 1);
            passive.Lib.ConnectTimeout = 1;
            passive.Lib.Start();
            TcpClient peer = new TcpClient("127.0.0.1", 26022) { ReceiveTimeout = 5000 };
            // The raw client never selects, so after T7 the passive side closes the connection and
            // Read answers null.
            Assert.Null(Net.Read(peer.GetStream()));
            Assert.True(passive.Saw(107));
            passive.Close();
        }

        [Fact]
        public void T8_HalfAMessageIsClosed()
        {
            Side passive = new Side(26023, 1);
            passive.Lib.IntercharTimeout = 1;
            passive.Lib.Start();
            NetworkStream peer = Net.Select(26023);
            // Nine bytes are the length and five header bytes, which leaves the message unfinished
            // for T8.
            peer.Write(Net.Frame(0, 1, 1, 0, 2, 1, 2, 3).Take(9).ToArray());
            Assert.Null(Net.Read(peer));
            Assert.True(passive.Saw(108));
            passive.Close();
        }

        [Fact]
        public void LinkTestGoesOut_AndWithNoAnswerT6Closes()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 26024);
            listener.Start();
            Side active = new Side(26024, 0);
            active.Lib.LinkTestInterval = 1;
            active.Lib.ControlTimeout = 1;
            active.Lib.Start();
            TcpClient client = listener.AcceptTcpClient();
            client.ReceiveTimeout = 5000;
            NetworkStream peer = client.GetStream();
            byte[] select = Net.Read(peer);
            Assert.Equal(1, select[5]);
            // Answers the select with SType 2 and the same system bytes. The link test (SType 5)
            // that follows is never answered.
            peer.Write(Net.Frame(0xFFFF, 0, 0, 2, BinaryPrimitives.ReadUInt32BigEndian(select.AsSpan(6))));
            Assert.Equal(5, Net.Read(peer)[5]);
            Assert.Null(Net.Read(peer));
            Assert.True(active.Saw(106));
            active.Close();
            listener.Stop();
        }

        [Fact]
        public void ActiveGivesUpAfterRetryCountRetries()
        {
            Side active = new Side(26025, 0);
            active.Lib.ConnectSeparationTimeout = 1;
            active.Lib.RetryCount = 1;
            active.Lib.Start();
            // With T5 of 1 and one retry, both tries fail because nothing is listening. A listener
            // opened afterwards must see no connection.
            Thread.Sleep(2500);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 26025);
            listener.Start();
            Thread.Sleep(2000);
            Assert.False(listener.Pending());
            listener.Stop();
            active.Close();
        }

        [Fact]
        public void ActiveReconnectsAfterItsPeerRestarts_WhileRetriesRemain()
        {
            (Side passive, Side active) = Net.Pair(26026, lib => lib.ConnectSeparationTimeout = 1);
            passive.Lib.Stop();
            Assert.True(Net.Until(() => active.Saw(3)));
            // The first try, T5 after the separation, fails; a retry finds the restarted peer.
            Thread.Sleep(1500);
            passive.Lib.Start();
            // A second event 2 means the active side selected again.
            Assert.True(Net.Until(() => active.Count(2) == 2));
            passive.Close();
            active.Close();
        }
    }
}
