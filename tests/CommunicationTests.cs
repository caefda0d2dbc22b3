/*
 * Drives Communication.SendAndReceive through ScriptedPort, a fake port. Each Write moves the next
 * scripted reply into the port's input buffer, so counting writes shows how many sends and retries
 * happened. The cases cover a NAK followed by an ACK, a reply with a bad CRC, junk bytes before
 * the header, a reply that repeats the sent command, and no reply at all. Every call uses a 50 ms
 * timeout, so the waits in the no-reply and bad-reply cases stay short.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DP_GARMERIO;
using Xunit;

namespace DP_BRARAZO.Tests
{
    public class CommunicationTests
    {
        /// <summary>
        /// 送信の度に、用意した次の電文を受信バッファに入れるポート
        /// </summary>
        private class ScriptedPort : Communication.ICommunication
        {
            private readonly Queue<byte[]> replies;
            private readonly Queue<byte> inBuffer = new Queue<byte>();
            /// <summary>
            /// Counts every Write, including retries, so tests can check how many times a frame was
            /// sent.
            /// </summary>
            public int Writes = 0;

            public ScriptedPort(params byte[][] pReplies)
            {
                replies = new Queue<byte[]>(pReplies);
            }

            public bool IsOpen { get { return true; } }
            public int BytesToRead { get { return inBuffer.Count; } }
            public void Open() { }
            public Task OpenAsync(string name, Communication.IProgressPopup popup) { return Task.CompletedTask; }
            public void DiscardInBuffer() { inBuffer.Clear(); }
            public void DiscardOutBuffer() { }
            public void Close() { }
            public int ReadByte() { return inBuffer.Dequeue(); }

            public void Write(byte[] data, int offset, int count)
            {
                Writes++;
                // Once the scripted replies run out, writes add nothing to the buffer, and the
                // reader is left to time out.
                if (replies.Count > 0)
                {
                    foreach (byte b in replies.Dequeue())
                    {
                        inBuffer.Enqueue(b);
                    }
                }
            }
        }

        private static readonly byte[] SEND = ClsCommand.GetSendCommand(0x10, new byte[] { 0x01 });
        private static readonly byte[] ACK = ClsCommand.GetSendCommand(ClsCommand.COMMAND_ACK, new byte[] { 0x01 });

        private static byte[] SendAndReceive(ScriptedPort pPort)
        {
            return new Communication(pPort, _ => { }).SendAndReceive(SEND, 50);
        }

        [Fact]
        public void Nak_IsRetriedUntilAck()
        {
            // The NAK causes one resend, and the ACK that follows is returned, which makes two
            // writes in total.
            ScriptedPort port = new ScriptedPort(ClsCommand.GetSendCommand(ClsCommand.COMMAND_NAK, new byte[0]), ACK);
            Assert.Equal(ACK, SendAndReceive(port));
            Assert.Equal(2, port.Writes);
        }

        [Fact]
        public void WrongCrc_GivesNull()
        {
            byte[] broken = (byte[])ACK.Clone();
            // Flipping every bit of the last CRC byte makes the frame fail its check, and the
            // result is expected to be null.
            broken[broken.Length - 1] ^= 0xFF;
            Assert.Null(SendAndReceive(new ScriptedPort(broken)));
        }

        [Fact]
        public void BytesBeforeHeader_AreSkipped()
        {
            // The leading 00 11 must be skipped until the 0xA5 header, and the ACK after it is
            // returned intact.
            Assert.Equal(ACK, SendAndReceive(new ScriptedPort(new byte[] { 0x00, 0x11 }.Concat(ACK).ToArray())));
        }

        [Fact]
        public void ReplyWithSentCommand_IsReturnedAtOnce()
        {
            // A reply that carries the same command 0x10 that was sent is returned as-is after one
            // write, with no retry.
            byte[] reply = ClsCommand.GetSendCommand(0x10, new byte[] { 0xEE });
            ScriptedPort port = new ScriptedPort(reply);
            Assert.Equal(reply, SendAndReceive(port));
            Assert.Equal(1, port.Writes);
        }

        [Fact]
        public void NoReply_GivesNullAfterAllAttempts()
        {
            ScriptedPort port = new ScriptedPort();
            Assert.Null(SendAndReceive(port));
            // With no reply at all, there is the first send plus RETRY_COUNT retries before null
            // is returned.
            Assert.Equal(ClsCommon.RETRY_COUNT + 1, port.Writes);
        }
    }
}
