/*
 * Checks that S7Tools builds controllers, tags and parses from semicolon- and slash-separated text
 * files, and that an S7Server writes its cyclic tags to a file that another server reads back the
 * same. The list tests write their input through TestSupport.WriteFile and read the result off the
 * returned objects. Tags are loaded into the controller list before parses, as the Example program
 * does.
 */
using System.Collections.Generic;
using System.IO;
using NetCommunicationLibrary;
using Xunit;

namespace NetCommunicationLibrary.Tests
{
    public class ConfigurationTests
    {
        // J1
        [Fact]
        public void ControllerListSkipsShortLinesAndMissingFileGivesNull()
        {
            var tools = new S7Tools();
            // Fields are name;ip;rack;slot;id. The line starting with -- and the BAD line with
            // only three fields are expected to give no controller.
            string file = TestSupport.WriteFile("-- name;ip;rack;slot;id\nPLC1;127.0.0.21;0;2;7\nPLC2;127.0.0.22;0;1;8\nBAD;127.0.0.23;0\n");

            List<S7Server> list = tools.GreatePlcListFromFile(file);

            Assert.Equal(new[] { "PLC1", "PLC2" }, list.ConvertAll(x => x.Name));
            Assert.Equal(7, list[0].PLC_ID);
            Assert.Equal(8, list[1].PLC_ID);
            Assert.Equal("127.0.0.22", list[1].S7Comm.IpAddr.ToString());
            Assert.Equal(1, list[1].S7Comm.Slot);
            // A missing file gives null, not an empty list.
            Assert.Null(tools.GreatePlcListFromFile(file + ".missing"));
        }

        // J2
        [Fact]
        public void TagAndParseListsGiveEachTagItsParses()
        {
            var tools = new S7Tools();
            var plcs = tools.GreatePlcListFromFile(TestSupport.WriteFile("PLC1;127.0.0.21;0;2;1\n"));
            // Fields are controller;structure;cyclic flag;name;block;offset;size, as the asserts
            // on M2 show. The PLCX line is dropped because no controller has that name.
            tools.LoadTagListFromFile(ref plcs, TestSupport.WriteFile(
                "PLC1;Motor;1;M1;5;0;12\nPLC1;Motor;0;M2;5;12;12\nPLCX;Motor;1;M3;5;24;12\nPLC1;Valve;1;V1;6;0;2\n"));
            // Each parse line gives controller/structure/item/offset/type/string size/order and
            // goes to every tag of that structure. typeUnknown is expected to load as typeBool,
            // and the PLCX/Valve line reaches no tag, leaving V1 without parses.
            tools.LoadParseListFromFile(ref plcs, TestSupport.WriteFile(
                "-- comment\nPLC1/Motor/Speed/0/typeInt/0/1;0\nPLC1/Motor/Name/2/typeString/8/\nPLC1/Motor/Odd/10/typeUnknown/0/\nPLCX/Valve/Open/0/typeBool/0/\n"));

            var srv = plcs[0];
            Assert.Equal(new[] { "M1", "M2", "V1" }, srv.CyclicTag.ConvertAll(x => x.Name));
            var m2 = srv.CyclicTag[1];
            Assert.False(m2.needCyclicUpdate);
            Assert.Equal("Motor", m2.NameParseStruct);
            var props = (S7TagProperties)m2.Properties;
            Assert.Equal(5, props.DataBlockNumber);
            Assert.Equal(12, props.Offset);
            Assert.Equal(12, m2.size);
            foreach (var tag in new[] { srv.CyclicTag[0], m2 })
            {
                Assert.Equal(new[] { "Speed", "Name", "Odd" }, tag.Parse.ConvertAll(x => x.Name));
                Assert.Equal(TagType.typeInt, tag.Parse[0].Type);
                Assert.Equal("1;0", tag.Parse[0].order);
                Assert.Equal(2, tag.Parse[1].Offset);
                Assert.Equal(TagType.typeString, tag.Parse[1].Type);
                Assert.Equal(8, tag.Parse[1].TagTypeStringSize);
                Assert.Equal(TagType.typeBool, tag.Parse[2].Type);
            }
            Assert.Empty(srv.CyclicTag[2].Parse);
        }

        // J7
        [Fact]
        public void SavedCyclicTagsLoadIntoANewServer()
        {
            var srv = new S7Server("PLC1", "127.0.0.21", 0, 2);
            srv.AddRawTag("T1", "S", 3, 4, 10, true);
            srv.AddParse("T1", "a", 0, TagType.typeReal, 0, "3;2;1;0");
            srv.AddParse("T1", "b", 4, TagType.typeString, 6, "");
            srv.AddRawTag("T2", "S", 3, 20, 2, false);
            srv.AddParse("T2", "c", 0, TagType.typeWord, 0, "1;0");
            string file = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".cfg");

            srv.SaveCyclicTag(file);
            var loaded = new S7Server("PLC1", "127.0.0.21", 0, 2);
            loaded.LoadCyclicTag(file);

            Assert.Equal(2, loaded.CyclicTag.Count);
            for (int i = 0; i < 2; i++)
            {
                RawTag a = srv.CyclicTag[i], b = loaded.CyclicTag[i];
                Assert.Equal(a.Name, b.Name);
                Assert.Equal(a.size, b.size);
                // Assert.Equal on the cast properties passes only if S7TagProperties compares by
                // value, since the loaded tag holds properties read from the file.
                Assert.Equal((S7TagProperties)a.Properties, (S7TagProperties)b.Properties);
                Assert.Equal(a.Parse.Count, b.Parse.Count);
                for (int j = 0; j < a.Parse.Count; j++)
                {
                    Assert.Equal(a.Parse[j].Name, b.Parse[j].Name);
                    Assert.Equal(a.Parse[j].Offset, b.Parse[j].Offset);
                    Assert.Equal(a.Parse[j].Type, b.Parse[j].Type);
                    Assert.Equal(a.Parse[j].TagTypeStringSize, b.Parse[j].TagTypeStringSize);
                    Assert.Equal(a.Parse[j].order, b.Parse[j].order);
                }
            }
        }
    }
}
