/*
 * Checks how a TagParse item raises and clears discrete and analog alarms as CheckChanges is fed
 * new values, and how AlarmConvert maps alarm letters. Each test builds its own item and asserts
 * D, L, LL, H, HH and their i and o flags after each value in turn, so the order of the calls is
 * the scenario being tested.
 */
using NetCommunicationLibrary;
using Xunit;

namespace NetCommunicationLibrary.Tests
{
    // J6: alarms checked on each change of a parsed value
    public class AlarmTests
    {
        /// <summary>
        /// Feeds a first good reading of 50, which lies between every limit the analog tests use,
        /// so each test starts from a value with no alarm.
        /// </summary>
        static TagParse Item()
        {
            var item = new TagParse("level", 0, TagType.typeInt, "1;0");
            item.CheckChanges("50", "PLC1", "T", TagState.ReadOk);
            return item;
        }

        [Fact]
        public void DiscreteAlarmSetsOnItsValueAndClearsWhenItLeaves()
        {
            var item = new TagParse("state", 0, TagType.typeInt, "1;0");
            item.AlarmD = new PlcAlarmD { Value = "3" };
            // A first value of 3 on a fresh item is expected to raise nothing; only returning to 3
            // from 1 sets D.
            item.CheckChanges("3", "PLC1", "T", TagState.ReadOk);
            Assert.False(item.D);

            item.CheckChanges("1", "PLC1", "T", TagState.ReadOk);
            item.CheckChanges("3", "PLC1", "T", TagState.ReadOk);
            Assert.True(item.D && item.iD);
            Assert.False(item.oD);

            item.CheckChanges("2", "PLC1", "T", TagState.ReadOk);
            Assert.False(item.D);
            Assert.True(item.oD);
        }

        [Fact]
        public void AnalogAlarmSetsEachLevelAcrossItsLimits()
        {
            var item = Item();
            item.AlarmA = new PlcAlarmA { enLL = true, enL = true, enH = true, enHH = true, LL = 10, L = 20, H = 80, HH = 90 };

            // 15 lies under L (20) but over LL (10), so only L is set; 5 then sets LL while L
            // stays set.
            item.CheckChanges("15", "PLC1", "T", TagState.ReadOk);
            Assert.True(item.L && item.iL);
            Assert.False(item.LL);
            item.CheckChanges("5", "PLC1", "T", TagState.ReadOk);
            Assert.True(item.LL && item.iLL && item.L);
            item.CheckChanges("50", "PLC1", "T", TagState.ReadOk);
            Assert.False(item.LL || item.L);
            Assert.True(item.oLL && item.oL);

            item.CheckChanges("85", "PLC1", "T", TagState.ReadOk);
            Assert.True(item.H && item.iH);
            Assert.False(item.HH);
            // 90 equals HH and still sets it, so the high limits are expected to be reached at
            // equality.
            item.CheckChanges("90", "PLC1", "T", TagState.ReadOk);
            Assert.True(item.HH && item.iHH && item.H);
            item.CheckChanges("50", "PLC1", "T", TagState.ReadOk);
            Assert.False(item.H || item.HH);
            Assert.True(item.oH && item.oHH);
        }

        [Fact]
        public void DisabledLevelsAndChangesAfterABadReadRaiseNothing()
        {
            var item = Item();
            item.AlarmA = new PlcAlarmA { enH = true, H = 80, LL = 10 };
            // Only H is enabled, so LL (10) stays off at 5, a reading that also comes with
            // ReadError. The next good value, 95, raises nothing either, and H is set only by 96.
            item.CheckChanges("5", "PLC1", "T", TagState.ReadError);
            Assert.False(item.LL || item.iLL);

            item.CheckChanges("95", "PLC1", "T", TagState.ReadOk);
            Assert.False(item.H);
            item.CheckChanges("96", "PLC1", "T", TagState.ReadOk);
            Assert.True(item.H);
        }

        [Fact]
        public void AlarmConvertMapsLettersAndFallsBackToS()
        {
            var convert = new AlarmConvert();
            Assert.Equal(TypeAlarmMsg.A, convert.StrToTypeAlarmMsg("A"));
            Assert.Equal(TypeAlarmMsg.W, convert.StrToTypeAlarmMsg("W"));
            Assert.Equal(TypeAlarmMsg.F, convert.StrToTypeAlarmMsg("F"));
            Assert.Equal(TypeAlarmMsg.S, convert.StrToTypeAlarmMsg("a"));
            Assert.Equal(TypeAlarmMsg.S, convert.StrToTypeAlarmMsg(null));
        }
    }
}
