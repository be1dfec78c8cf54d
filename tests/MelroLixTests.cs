/*
 * Runs three MelroLix checks against fixed inputs. The first covers phone-number cleaning and
 * matching in Utilities. The second saves a DeviceAuthenticationTable to a file and reloads it.
 * The third has ProtocolMessageDecoder split a byte stream into length-prefixed frames. The tests
 * share no state; the only outside resource is the temp file the table test creates and deletes
 * itself.
 */
using System.Collections.Generic;
using System.IO;
using BribeRen;
using MelroLix;
using MelroLix.ProtocolMessages;
using Xunit;

namespace Tests
{
    public class MelroLixTests
    {
        [Fact]
        public void PhoneNumbersCompareByTheirLastDigits()
        {
            // Spaces, brackets and dashes are expected to go, while the plus sign and the trailing
            // dot stay: "+(555) 12-34." becomes "+5551234.".
            Assert.Equal("+5551234.", Utilities.GetPhoneNumberOnly("+(555) 12-34."));
            // With minDigits 4, only the last four digits need to agree, so the extra country code
            // "1" on the left does not matter: both end in 1234.
            Assert.True(Utilities.ComparePhoneNumbers("+1 (555) 12-34", "5551234", 4));
            // Here the last four digits are 1234 against 1235, so the numbers differ.
            Assert.False(Utilities.ComparePhoneNumbers("+15551234", "5551235", 4));
            // Numbers of minDigits or fewer must match whole.
            Assert.True(Utilities.ComparePhoneNumbers("12-34", "1234", 4));
            // "1234" has only four digits, so it must equal "91234" whole and does not.
            Assert.False(Utilities.ComparePhoneNumbers("1234", "91234", 4));
            // Empty and null inputs never match, not even each other.
            Assert.False(Utilities.ComparePhoneNumbers("", "", 4));
            Assert.False(Utilities.ComparePhoneNumbers(null, "1234", 4));
            Assert.True(Utilities.IsNumeric("0123"));
            Assert.False(Utilities.IsNumeric("12a"));
        }

        [Fact]
        public void AuthenticationTableSavesAndLoads()
        {
            string file = Path.GetTempFileName();
            // GetTempFileName creates the file, so deleting it makes the table start from a
            // missing file.
            File.Delete(file);
            var table = new DeviceAuthenticationTable(file);

            table.AddAuthentication(new KeyValuePair<byte, string>(0, "zero"));
            table.AddAuthentication(new KeyValuePair<byte, string>(2, "two"));
            // The lowest unused key, 1, is expected with a non-empty value. Count stays 2
            // afterwards, so obtaining an entry does not add it to the table.
            KeyValuePair<byte, string> next = table.ObtainAuthentication();
            Assert.Equal(1, next.Key);
            Assert.False(string.IsNullOrEmpty(next.Value));
            Assert.Equal(2, table.Count);
            table.Save();

            // A fresh table on the same path reads back what Save wrote.
            var loaded = new DeviceAuthenticationTable(file);
            Assert.Equal("zero", loaded[0]);
            Assert.Equal("two", loaded[2]);
            Assert.Equal(2, loaded.Count);

            // With every entry removed, the file is emptied too.
            loaded.Clear();
            loaded.Save();
            Assert.Empty(new DeviceAuthenticationTable(file));
            File.Delete(file);
        }

        [Fact]
        public void DecoderRaisesOneMessagePerFrame()
        {
            var frames = new List<byte>();
            // Each frame is a four-byte big-endian length followed by that many bytes. This one
            // holds 2 bytes, the type and 7; the next holds 3.
            frames.AddRange(ByteConverter.GetBigEndianBytes(2));
            frames.AddRange(new byte[] { (byte)MessageType.SynchronizeEnd, 7 });
            frames.AddRange(ByteConverter.GetBigEndianBytes(3));
            frames.AddRange(new byte[] { (byte)MessageType.SmsSentStatus, 7, 1 });
            // length marks where the two real frames end and the trailer begins, 4+2+4+3 = 13.
            int length = frames.Count;
            // A zero length prefix ends decoding.
            frames.AddRange(new byte[] { 0, 0, 0, 0, 0, 0, 0, 1, 5 });

            // Because decoding stops at the zero prefix, the bytes after it, which would otherwise
            // read as a one-byte frame holding 5, raise nothing.
            var decoded = new List<ProtocolMessage>();
            var decoder = new ProtocolMessageDecoder();
            decoder.OnProtocolMessageDecoded += decoded.Add;
            decoder.DecodeBytes(frames.ToArray(), frames.Count);

            Assert.Equal(2, decoded.Count);
            Assert.Equal(MessageType.SynchronizeEnd, decoded[0].Type);
            // Bytes holds the frame body without its length prefix.
            Assert.Equal(new byte[] { (byte)MessageType.SmsSentStatus, 7, 1 }, decoded[1].Bytes);
            // When the second argument is length, the position where the zero prefix starts, the
            // test expects null.
            Assert.Null(ProtocolMessageDecoder.GetProtocolMessage(frames.ToArray(), length));
            // A prefix announcing 9 bytes with only one following is expected to throw.
            Assert.Throws<System.Exception>(() => ProtocolMessageDecoder.GetProtocolMessage(new byte[] { 0, 0, 0, 9, 1 }, 0));
        }
    }
}
