/*
 * Checks how messages are built and read, over a live pair or a raw HSMS peer. It covers nested
 * lists keeping their structure, replies reusing the primary's system bytes, abort and S9 replies
 * carrying the right headers, and device-id and body checks rejecting bad frames. It also covers
 * the received-message count and the codes returned for unsent, closed and unknown ids.
 */
using System.Linq;
using System.Net.Sockets;
using EZNetPlusCS;
using Xunit;

namespace EZNetPlusCS.Tests
{
    public class MessageTests
    {
        [Fact]
        public void NestedListArrivesWithItsStructure()
        {
            (Side passive, Side active) = Net.Pair(26011);
            CEZNetPlusLib lib = active.Lib;
            // L[3] { L[2] { L[0], L[1] { L[0] } }, L[0], L[0] }
            int msg = lib.CreateMsg(1, 3, 0);
            // Open/Close lists take their count from the items added before the close.
            // AddListItem(msg, 2) writes L[2], whose two items are the next L[0] and the opened
            // list that closes as L[1].
            lib.OpenListItem(msg);
            lib.AddListItem(msg, 2);
            lib.AddListItem(msg, 0);
            lib.OpenListItem(msg);
            lib.AddListItem(msg, 0);
            lib.CloseListItem(msg);
            lib.AddListItem(msg, 0);
            lib.OpenListItem(msg);
            lib.CloseListItem(msg);
            Assert.Equal(0, lib.CloseListItem(msg));
            Assert.Equal(0, lib.SendMsg(msg));
            Assert.True(Net.Until(() => passive.Msgs.Count == 1));
            lib = passive.Lib;
            int got = passive.Msgs.Single();
            // Reading answers counts as the tree is walked: 3 and 2 for the lists entered, 0 for
            // the L[0] read, and 1 for the L[1] ahead. It answers -3 once nothing is left after
            // the outer list closes.
            Assert.Equal(3, lib.GetListItemOpen(got));
            Assert.Equal(0, lib.GetSubItemFormat(got));
            Assert.Equal(0, lib.GetSubItemCount(got));
            Assert.Equal(2, lib.GetListItemOpen(got));
            Assert.Equal(0, lib.GetListItem(got));
            Assert.Equal(1, lib.GetNextItemCount(got));
            Assert.Equal(0, lib.GetListItemClose(got));
            Assert.Equal(0, lib.GetNextItemFormat(got));
            Assert.Equal(0, lib.GetNextItemCount(got));
            Assert.Equal(0, lib.GetListItemClose(got));
            Assert.Equal(-3, lib.GetNextItemFormat(got));
            passive.Close();
            active.Close();
        }

        [Fact]
        public void ReplyCarriesThePrimarysSystemBytes()
        {
            (Side passive, Side active) = Net.Pair(26012);
            // Every primary the passive side gets is answered at once with its reply.
            passive.Lib.OnEZNetMsg += (p, lMsgId) => passive.Lib.SendMsg(passive.Lib.CreateReplyMsg(lMsgId));
            active.Lib.SetSystemByteBase(1000);
            // With the base set to 1000, the first primary goes out with system bytes 1000, which
            // both key 7 and the reply must report.
            Assert.Equal(0, active.Lib.SendMsgEx(active.Lib.CreateMsg(1, 1, 1), 7));
            Assert.True(Net.Until(() => active.Msgs.Count == 1));
            Assert.Equal(1000, active.Lib.GetSysByteEx(7));
            Assert.Equal(1000, active.Lib.GetSysByte(active.Msgs.Single()));
            passive.Close();
            active.Close();
        }

        [Fact]
        public void AbortAndS9RepliesReachThePeer()
        {
            Side passive = new Side(26013, 1);
            passive.Lib.OnEZNetMsg += (p, lMsgId) =>
            {
                passive.Lib.AbortMsg(lMsgId);
                passive.Lib.SendS9F5(lMsgId);
            };
            passive.Lib.Start();
            NetworkStream peer = Net.Select(26013);
            // Header byte 0x81 is the W-bit with stream 1, so this S1F1 expects a reply. Its
            // system bytes are 77.
            byte[] primary = Net.Frame(0, 0x81, 1, 0, 77);
            peer.Write(primary);
            // The abort reply is S1F0 with the primary's session and system bytes.
            Assert.Equal(new byte[] { 0, 0, 1, 0, 0, 0, 0, 0, 0, 77 }, Net.Read(peer));
            byte[] s9 = Net.Read(peer);
            Assert.Equal(new byte[] { 9, 5 }, s9[2..4]);
            // The S9F5 body is a binary item of 10 bytes (0x21, 10) holding the primary's header,
            // which is the frame after its length.
            Assert.Equal(new byte[] { 0x21, 10 }.Concat(primary.Skip(4)), s9.Skip(10));
            passive.Close();
        }

        [Fact]
        public void WrongDeviceIdGetsS9F1_MalformedBodyGetsS9F7WithFormatCheckOnly()
        {
            Side passive = new Side(26014, 1);
            passive.Lib.DeviceID = 3;
            passive.Lib.SetFormatCheck(true);
            passive.Lib.Start();
            NetworkStream peer = Net.Select(26014);
            // Session 4 doesn't match DeviceID 3, so the peer gets S9F1.
            peer.Write(Net.Frame(4, 1, 1, 0, 1));
            Assert.Equal(new byte[] { 9, 1 }, Net.Read(peer)[2..4]);
            // L[5] with no items
            peer.Write(Net.Frame(3, 1, 1, 0, 2, 0x01, 0x05));
            Assert.Equal(new byte[] { 9, 7 }, Net.Read(peer)[2..4]);
            Assert.Empty(passive.Msgs);
            // Turning the check off lets the same malformed body through to OnEZNetMsg.
            passive.Lib.SetFormatCheck(false);
            peer.Write(Net.Frame(3, 1, 1, 0, 3, 0x01, 0x05));
            Assert.True(Net.Until(() => passive.Msgs.Count == 1));
            passive.Close();
        }

        [Fact]
        public void MsgQueSizeCountsReceivedMessagesUntilClosed()
        {
            (Side passive, Side active) = Net.Pair(26015);
            active.Lib.SendMsg(active.Lib.CreateMsg(1, 1, 0));
            active.Lib.SendMsg(active.Lib.CreateMsg(1, 1, 0));
            Assert.True(Net.Until(() => passive.Msgs.Count == 2));
            Assert.Equal(2, passive.Lib.GetMsgQueSize());
            // Messages the active side created and sent don't count toward its size.
            Assert.Equal(0, active.Lib.GetMsgQueSize());
            passive.Lib.CloseMsg(passive.Msgs.First());
            Assert.Equal(1, passive.Lib.GetMsgQueSize());
            passive.Close();
            active.Close();
        }

        [Fact]
        public void NotSelectedUnknownIdAndNoList_AnswerTheirCodes()
        {
            CEZNetPlusLib lib = new CEZNetPlusLib();
            int msg = lib.CreateMsg(1, 1, 0);
            // -2 means the library was never started, and -3 means the message holds no list.
            // After CloseMsg the id is unknown, so calls answer -1.
            Assert.Equal(-2, lib.SendMsg(msg));
            Assert.Equal(-3, lib.GetListItem(msg));
            Assert.Equal(-3, lib.GetListItemClose(msg));
            Assert.Equal(0, lib.CloseMsg(msg));
            Assert.Equal(-1, lib.SendMsg(msg));
            Assert.Equal(-1, lib.GetListItem(msg));
            Assert.Equal(-1, lib.CreateReplyMsg(999));
            lib.Dispose();
        }
    }
}
