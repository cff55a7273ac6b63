using System;
using System.Collections.Generic;
using System.IO;
using NetCommunicationLibrary;
using StandIns;
using Xunit;

namespace NetCommunicationLibrary.Tests
{
    public class ValueTests : IDisposable
    {
        /// <summary>
        /// srv polls this address.
        /// </summary>
        readonly S7ControllerStandIn plc = new S7ControllerStandIn("127.0.0.41");
        readonly S7Server srv = new S7Server("PLC1", "127.0.0.41", 0, 2);

        public ValueTests()
        {
            // DB 1 is 64 bytes long, and T covers bytes 4 to 43.
            plc.AddBlock(1, 64);
            plc.Start();
            srv.AddRawTag("T", "S", 1, 4, 40, true);
            // Offsets are relative to T's start 4, so flag's word is bytes 4-5.
            srv.AddParse("T", "flag", 0, TagType.typeBool, 0, "1;0");
            srv.AddParse("T", "b", 2, TagType.typeByte, 0, "1;0");
            srv.AddParse("T", "c", 4, TagType.typeChar, 0, "0");
            srv.AddParse("T", "w", 6, TagType.typeWord, 0, "1;0");
            srv.AddParse("T", "i", 8, TagType.typeInt, 0, "1;0");
            srv.AddParse("T", "di", 10, TagType.typeDint, 0, "3;2;1;0");
            srv.AddParse("T", "dw", 14, TagType.typeDword, 0, "3;2;1;0");
            srv.AddParse("T", "r", 18, TagType.typeReal, 0, "3;2;1;0");
            // s holds 6 bytes, bytes 26 to 31.
            srv.AddParse("T", "s", 22, TagType.typeString, 6, "");
            srv.AddParse("T", "d", 28, TagType.typeDouble, 0, "7;6;5;4;3;2;1;0");
            // arr element 0 is bytes 40-41 and element 1 is bytes 42-43, the last two bytes of T.
            srv.AddParse("T", "arr", 36, TagType.typeInt, 0, "1;0");
            // flag becomes a single bit: bit 3 of the word at bytes 4-5, value 0x0008.
            srv.CyclicTag[0].Parse[0].bit = 3;
        }

        public void Dispose()
        {
            plc.Stop();
        }

        /// <summary>
        /// Runs count polling passes on srv and ends polling when the using block exits; the
        /// default is two passes.
        /// </summary>
        void Pass(int count = 2)
        {
            using (var polling = new TestSupport.Polling(srv))
                polling.Passes(count);
        }

        // J5 and J4: each type written with SetValue reaches the controller and reads back
        [Fact]
        public void WrittenValuesOfEachTypeReadBack()
        {
            Pass();
            var values = new Dictionary<string, string> {
                { "flag", "1" }, { "b", "200" }, { "c", "Z" }, { "w", "65000" }, { "i", "-1234" }, { "di", "123456789" },
                { "dw", "4000000000" }, { "r", "1.5" }, { "s", "hello" }, { "d", "2.25" } };
            // all queued before the next pass
            foreach (var item in values)
                Assert.True(srv.SetValue("T", item.Key, item.Value, 0), item.Key);
            // Writes arr element 1 and leaves element 0 at zero.
            Assert.True(srv.SetValue("T", "arr", "77", 1));
            Pass();

            foreach (var item in values)
                Assert.Equal(item.Key == "s" ? "hello\0" : item.Value, srv.GetValue("T", item.Key, 0, ""));
            Assert.Equal("77", srv.GetValue("T", "arr", 1, ""));
            Assert.Equal("0", srv.GetValue("T", "arr", 0, ""));
            // The flag word is 00 08, b is the word 00 C8 (200) at bytes 6-7, and c is 'Z' at byte
            // 8.
            Assert.Equal(new byte[] { 0x00, 0x08, 0x00, 200, (byte)'Z' }, plc.Read(1, 4, 5));
            // di 123456789 = 0x075BCD15 at bytes 14-17.
            Assert.Equal(new byte[] { 0x07, 0x5B, 0xCD, 0x15 }, plc.Read(1, 14, 4));
            // r 1.5f = 0x3FC00000 at bytes 22-25.
            Assert.Equal(new byte[] { 0x3F, 0xC0, 0x00, 0x00 }, plc.Read(1, 22, 4));
            // arr element 1 at bytes 42-43: 77 = 0x004D.
            Assert.Equal(new byte[] { 0x00, 0x4D }, plc.Read(1, 42, 2));

            // GetObjectValue returns each parse in its own CLR type, not as a string.
            Assert.Equal(true, srv.GetObjectValue("T", "flag", 0));
            Assert.Equal((byte)200, srv.GetObjectValue("T", "b", 0));
            Assert.Equal('Z', srv.GetObjectValue("T", "c", 0));
            Assert.Equal((ushort)65000, srv.GetObjectValue("T", "w", 0));
            Assert.Equal((short)-1234, srv.GetObjectValue("T", "i", 0));
            Assert.Equal(123456789, srv.GetObjectValue("T", "di", 0));
            Assert.Equal(4000000000u, srv.GetObjectValue("T", "dw", 0));
            Assert.Equal(1.5f, srv.GetObjectValue("T", "r", 0));
            Assert.Equal("hello\0", srv.GetObjectValue("T", "s", 0));
            Assert.Equal(2.25, srv.GetObjectValue("T", "d", 0));
            Assert.Equal((short)77, srv.GetObjectValue("T", "arr", 1));

            // clearing the bit keeps the rest of the word
            plc.Write(1, 4, new byte[] { 0x80, 0x09 });
            Pass();
            Assert.True(srv.SetValue("T", "flag", "0", 0));
            Pass();
            // The word was 0x8009; clearing bit 3 gives 0x8001, and bits 15 and 0 stay set.
            Assert.Equal(new byte[] { 0x80, 0x01 }, plc.Read(1, 4, 2));
            Assert.Equal(false, srv.GetObjectValue("T", "flag", 0));

            // a bit of the second element keeps the rest of that element's word
            plc.Write(1, 6, new byte[] { 0x40, 0x00 });
            Pass();
            Assert.True(srv.SetValue("T", "flag", "1", 1));
            Pass();
            // Element 1 is the next word, bytes 6-7: 0x4000 with bit 3 set becomes 0x4008, while
            // element 0 keeps 0x8001.
            Assert.Equal(new byte[] { 0x80, 0x01, 0x40, 0x08 }, plc.Read(1, 4, 4));
        }

        // J5: hex and bin input formats
        [Fact]
        public void HexAndBinaryInputIsConverted()
        {
            Pass();
            // Hex 1F = 31.
            Assert.True(srv.SetValue("T", "w", "hex", "1F", 0));
            // Binary 101 = 5.
            Assert.True(srv.SetValue("T", "i", "bin", "101", 0));
            // 0x3F800000 is 1.0f, shown as "1".
            Assert.True(srv.SetValue("T", "r", "hex", "3F800000", 0));
            // 0x4002000000000000 is the double 2.25.
            Assert.True(srv.SetValue("T", "d", "hex", "4002000000000000", 0));
            Pass();
            Assert.Equal("31", srv.GetValue("T", "w", 0, ""));
            Assert.Equal("5", srv.GetValue("T", "i", 0, ""));
            Assert.Equal("1", srv.GetValue("T", "r", 0, ""));
            Assert.Equal("2.25", srv.GetValue("T", "d", 0, ""));
            // These 63 binary digits read as 0x4008000000000000, the double 3.0.
            Assert.True(srv.SetValue("T", "d", "bin", "100000000001000" + new string('0', 48), 0));
            Pass();
            Assert.Equal("3", srv.GetValue("T", "d", 0, ""));
        }

        // J5: harmless mistakes change nothing
        [Fact]
        public void BadInputGivesFalseAndQueuesNothing()
        {
            Pass();
            // Every call here returns false: empty text, unknown parse, unknown tag, non-numeric
            // text, invalid hex, and arr index 2, whose offset 36 + 2 × 2 = 40 lies past T's 40
            // bytes.
            Assert.False(srv.SetValue("T", "i", "", 0));
            Assert.False(srv.SetValue("T", "nope", "1", 0));
            Assert.False(srv.SetValue("Nope", "i", "1", 0));
            Assert.False(srv.SetValue("T", "i", "abc", 0));
            Assert.False(srv.SetValue("T", "i", "hex", "xyz", 0));
            Assert.False(srv.SetValue("T", "arr", "1", 2));
            // None of the rejected calls leaves a write in the queue.
            Assert.Empty(srv.QueueTag);
        }

        // J5: a write the controller refuses
        [Fact]
        public void WriteOutsideTheBlockEndsInWriteError()
        {
            // Far spans bytes 60 to 67 of a 64-byte block, and x at offset 4 is bytes 64-65,
            // outside the block.
            srv.AddRawTag("Far", "", 1, 60, 8, false);
            srv.AddParse("Far", "x", 4, TagType.typeInt, 0, "1;0");
            Pass();

            // The write is accepted and queued; the refusal only shows after the next pass.
            Assert.True(srv.SetValue("Far", "x", "1", 0));
            Pass();

            // Far is the second entry in CyclicTag, and its state records the failed write.
            Assert.Equal(TagState.WriteError, srv.CyclicTag[1].lastReadState);
            Assert.True(srv.CyclicTag[1].lastError);
            // Bytes 60-63, which lie inside the block, stay zero.
            Assert.Equal(new byte[4], plc.Read(1, 60, 4));
        }

        // J4: output formats and state
        [Fact]
        public void GetValueFormatsKnownBytes()
        {
            // Bytes 10-11 are w (0x1234) and bytes 12-13 are i (0xFFFE).
            plc.Write(1, 10, new byte[] { 0x12, 0x34, 0xFF, 0xFE });
            plc.Write(1, 22, new byte[] { 0x3F, 0xC0, 0x00, 0x00 });
            // The state is seeded with ReadError to show that the call overwrites it.
            TagState state = TagState.ReadError;
            srv.GetValue("T", "w", 0, "", ref state);
            // Before any pass the parse reports InitState.
            Assert.Equal(TagState.InitState, state);
            Pass();

            // 0x1234 = 4660, and the empty and "dec" formats agree.
            Assert.Equal("4660", srv.GetValue("T", "w", 0, ""));
            Assert.Equal("4660", srv.GetValue("T", "w", 0, "dec"));
            Assert.Equal("1234", srv.GetValue("T", "w", 0, "hex"));
            // The binary output has no leading zeros.
            Assert.Equal("1001000110100", srv.GetValue("T", "w", 0, "bin"));
            // Hex shows the raw 16 bits, so -2 appears as fffe.
            Assert.Equal("fffe", srv.GetValue("T", "i", 0, "hex"));
            // r in hex lists its bytes low-order first, each with a leading space.
            Assert.Equal(" 00 00 c0 3f", srv.GetValue("T", "r", 0, "hex"));
            // After a pass the state becomes ReadOk.
            Assert.Equal("-2", srv.GetValue("T", "i", 0, "", ref state));
            Assert.Equal(TagState.ReadOk, state);
        }

        // J6: change events through polling
        [Fact]
        public void OnChangesFiresOncePerChangeAfterTheFirstGoodRead()
        {
            var events = new List<string[]>();
            // sender is a string array of server, tag, parse, old value and new value.
            srv.CyclicTag[0].Parse.Find(x => x.Name == "i").OnChanges += (sender, e) => events.Add((string[])sender);
            plc.Write(1, 12, new byte[] { 0x00, 0x05 });
            // The first good read of 5 sets the baseline and raises no event.
            Pass(3);
            Assert.Empty(events);

            plc.Write(1, 12, new byte[] { 0x00, 0x06 });
            // The change from 5 to 6 raises one event, and the later passes with 6 unchanged raise
            // none.
            Pass(3);

            Assert.Single(events);
            Assert.Equal(new[] { "PLC1", "T", "i", "5", "6" }, events[0]);
        }

        // J11
        [Fact]
        public void TagValuesSavedToAFileGoBackToTheController()
        {
            // U covers bytes 48-53: x is int 0x0100 = 256 and y is real 0x40200000 = 2.5 at bytes
            // 50-53.
            srv.AddRawTag("U", "S2", 1, 48, 6, true);
            srv.AddParse("U", "x", 0, TagType.typeInt, 0, "1;0");
            srv.AddParse("U", "y", 2, TagType.typeReal, 0, "3;2;1;0");
            // V covers bytes 56-63: z is 0xFFFFFFF9 = -7, t is the string "Kap" at 60-62 and ch is
            // 'M' at 63. Bytes 54-55 belong to no tag.
            srv.AddRawTag("V", "S3", 1, 56, 8, true);
            srv.AddParse("V", "z", 0, TagType.typeDint, 0, "3;2;1;0");
            srv.AddParse("V", "t", 4, TagType.typeString, 3, "");
            srv.AddParse("V", "ch", 7, TagType.typeChar, 0, "0");
            plc.Write(1, 48, new byte[] { 0x01, 0x00, 0x40, 0x20, 0x00, 0x00, 0, 0, 0xFF, 0xFF, 0xFF, 0xF9, (byte)'K', (byte)'a', (byte)'p', (byte)'M' });
            Pass();
            byte[] before = plc.Read(1, 48, 16);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            var tools = new S7Tools();

            // Saves only U and V, one line per tag with its values separated by "; ".
            tools.SaveTagListToFile(file, srv.CyclicTag.FindAll(x => x.Name != "T"));
            // Empties the controller memory, so the final check can only pass if loading writes
            // the values back.
            plc.Clear();
            S7Server server = srv;
            // Loads the saved values onto srv by ref; after the next pass the controller bytes
            // match what was saved.
            tools.LoadTagListFromFile(ref server, file);
            Pass();

            Assert.Contains("U; 256; 2.5", File.ReadAllLines(file));
            Assert.Contains("V; -7; Kap; M", File.ReadAllLines(file));
            Assert.Equal(before, plc.Read(1, 48, 16));
        }
    }
}
