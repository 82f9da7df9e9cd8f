/*
 * Tests RunCTAP2Command with a scripted card reader. Commands longer than one APDU are sent with
 * ISO 7816-4 command chaining, and a 61xx status makes it fetch the rest with GET RESPONSE. The
 * final data is split into a CTAP status byte and a body. ScriptedCardReader records each APDU and
 * returns queued answers in order; sending more APDUs than there are answers makes Dequeue throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PCSC;
using TelveTec.Fido.Smartcard;
using Xunit;

namespace TelveTec.Tests
{
    public class SmartcardIso7816Tests
    {
        /// <summary>A card reader that records each APDU and answers from a script.</summary>
        private class ScriptedCardReader : ICardReader
        {
            private readonly Queue<byte[]> answers;
            public List<byte[]> Sent { get; } = new List<byte[]>();

            public ScriptedCardReader(params byte[][] answers)
            {
                this.answers = new Queue<byte[]>(answers);
            }

            public int Transmit(byte[] sendBuffer, byte[] receiveBuffer)
            {
                Sent.Add(sendBuffer);
                byte[] answer = answers.Dequeue();
                // The answer is copied into the caller's buffer, and the returned length tells how
                // many of its bytes are valid.
                Buffer.BlockCopy(answer, 0, receiveBuffer, 0, answer.Length);
                return answer.Length;
            }

            public void Dispose() { }
        }

        private static readonly byte[] Ok = { 0x90, 0x00 };

        [Fact]
        public void LongCommandIsSentInChainedChunks()
        {
            // 500 bytes are sent as chunks of 240, 240 and 20.
            byte[] command = Enumerable.Range(0, 500).Select(i => (byte)i).ToArray();
            // The two intermediate chunks get a bare 90 00. The last answer is CTAP status 00,
            // body A1, then status word 90 00.
            var reader = new ScriptedCardReader(Ok, Ok, new byte[] { 0x00, 0xA1, 0x90, 0x00 });

            var (success, response) = reader.RunCTAP2Command(command);

            Assert.True(success);
            Assert.Equal(new byte[] { 0xA1 }, response);
            // CLA 0x90 is 0x80 with chaining bit 0x10, marking that more chunks follow; the last
            // chunk uses 0x80.
            Assert.Equal(new byte[] { 0x90, 0x90, 0x80 }, reader.Sent.Select(apdu => apdu[0]));
            Assert.All(reader.Sent, apdu => Assert.Equal(0x10, apdu[1]));
            Assert.Equal(new[] { 240, 240, 20 }, reader.Sent.Select(apdu => (int)apdu[4]));
            // Header and Lc come first, Le last; the data between them rebuilds the command.
            Assert.Equal(command, reader.Sent.SelectMany(apdu => apdu.Skip(5).Take(apdu[4])));
        }

        [Fact]
        public void PendingDataIsFetchedWithGetResponse()
        {
            var reader = new ScriptedCardReader(
                new byte[] { 0x00, 0xAA, 0xBB, 0x61, 0x03 },
                new byte[] { 0xCC, 0xDD, 0xEE, 0x90, 0x00 });

            var (success, response) = reader.RunCTAP2Command(new byte[] { 0x04 });

            Assert.True(success);
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE }, response);
            // GET RESPONSE asks for exactly the three pending bytes. The body then joins both
            // parts after dropping the CTAP status byte 00.
            Assert.Equal(new byte[] { 0x00, 0xC0, 0x00, 0x00, 0x03 }, reader.Sent[1]);

            // 61 00 leaves 256 bytes pending, asked for with Le 00.
            byte[] pending = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            reader = new ScriptedCardReader(new byte[] { 0x00, 0x61, 0x00 }, pending.Concat(Ok).ToArray());

            (success, response) = reader.RunCTAP2Command(new byte[] { 0x04 });

            Assert.True(success);
            Assert.Equal(pending, response);
            Assert.Equal(new byte[] { 0x00, 0xC0, 0x00, 0x00, 0x00 }, reader.Sent[1]);
        }

        [Fact]
        public void CtapErrorReturnsOnlyTheStatusAndCardErrorsThrow()
        {
            // A non-zero CTAP status (0x31) with 90 00 gives success false and only that status
            // byte as the response.
            var (success, response) = new ScriptedCardReader(new byte[] { 0x31, 0x90, 0x00 }).RunCTAP2Command(new byte[] { 0x06 });

            Assert.False(success);
            Assert.Equal(new byte[] { 0x31 }, response);
            // A status word other than 90 00 or 61xx throws instead of returning.
            Assert.Throws<SmartcardIso7816_4.ApduResponseStatusException>(() => new ScriptedCardReader(new byte[] { 0x6A, 0x82 }).RunCTAP2Command(new byte[] { 0x06 }));
            // The reader has no answers, so this exception must come before anything is
            // transmitted.
            Assert.Throws<SmartcardIso7816_4.ApduCommandException>(() => new ScriptedCardReader().RunCTAP2Command(new byte[0]));
        }
    }
}
