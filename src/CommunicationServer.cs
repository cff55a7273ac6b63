/*
 * Converts between tag byte buffers and typed values or text, and runs a worker loop that
 * exchanges those buffers through overridable methods. Each tag's parse entries give an item's
 * type, offset, size, byte order and bit. Reads copy an item's bytes out with getRowData, reorder
 * them with SortByOrder and marshal them into the requested type, which GetValue then formats
 * through ValueToString. Writes run the other way: SetValue parses text, SetItemValue marshals the
 * value, patches the tag's write buffer and queues a WriteTag. CommServerTread feeds that queue to
 * LoadTag, polls tags through UploadTag, then runs change handlers and callbacks.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;

using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NetCommunicationLibrary
{
	/// <summary>
	/// Base for a protocol driver that holds no connection itself: the three virtual methods near
	/// the end are the only points where bytes leave or enter, and a subclass overrides them.
	/// Shared state is the CyclicTag list and the two concurrent queues, which callers fill and
	/// CommServerTread drains. CommServerTread loops until OnlineStop is set, so whoever calls it
	/// blocks for the whole run.
	/// </summary>
	public class CommunicationServer
	{
		/// <summary>
		/// Milliseconds to sleep after each LoadTag, LoadRawData or UploadTag call, still inside
		/// lock(this). Zero or the default -1 adds no pause.
		/// </summary>
		public int DelayBetweenRequest = -1;
		/// <summary>
		/// Milliseconds the worker sleeps at the end of every pass, after the callbacks. Together
		/// with the time the uploads take, it sets the polling period.
		/// </summary>
		public int ThreadSleepTime = 250;
		
		/// <summary>
		/// Passed as the server name to each parse entry's CheckChanges in
		/// InternalCheckParseChanges.
		/// </summary>
		public string Name;
		
		/// <summary>
		/// Tags polled by the worker and searched by name in every read and write. List.Find
		/// returns the first match, so a later tag with a duplicate name is never reached by name.
		/// The whole list is handed to each callback.
		/// </summary>
		public List<RawTag> CyclicTag = new List<RawTag>();
		/// <summary>
		/// Filled by the SetItemValue methods, one WriteTag per accepted write. The worker empties
		/// it in order, handing each entry to LoadTag before it polls any tag.
		/// </summary>
		public ConcurrentQueue<WriteTag> QueueTag = new ConcurrentQueue<WriteTag>(); // Thread safe queue
		/// <summary>
		/// Objects handed one by one to LoadRawData on each worker pass, after the write queue has
		/// been drained.
		/// </summary>
		public ConcurrentQueue<object> RawQueueData = new ConcurrentQueue<object>();

		/// <summary>
		/// Set to true by a caller to end CommServerTread. The loop checks it between passes and
		/// between tag uploads, and the thread resets it to false as it leaves.
		/// </summary>
		public bool OnlineStop;
		/// <summary>
		/// True from the start of CommServerTread until its loop has exited.
		/// </summary>
		public bool OnlineRun;
		/// <summary>
		/// While true the worker skips every UploadTag call but still drains both queues and runs
		/// the callbacks, so queued writes keep flowing while polling is paused.
		/// </summary>
		public bool ThreadBlocking;
		/// <summary>
		/// When true, formUpdate is also called after each single tag upload, not only once per
		/// pass.
		/// </summary>
		public bool NeedUpdateUponchange = false;

		/// <summary>
		/// Called with CyclicTag once per worker pass, and also after every upload when
		/// NeedUpdateUponchange is set. Left null, it is skipped.
		/// </summary>
		public formUpdate formUpdate = null;
		/// <summary>
		/// Called with CyclicTag on a slower cadence than formUpdate; the pass counter in
		/// CommServerTread decides when.
		/// </summary>
		public archUpdate archUpdate = null;
		/// <summary>
		/// Called with CyclicTag once per pass, right after formUpdate.
		/// </summary>
		public alarmUpdate alarmUpdate = null;

		public CommunicationServer()
		{
		}
		/// <summary>
		/// Moves byte i to res[order[i]], where order is a list of indices separated by ';'.
		/// Example: x = {0x12, 0x34} with order "1;0" gives {0x34, 0x12}. A target that no valid
		/// entry names stays zero, and a target named twice keeps the later byte. Entries or bytes
		/// beyond the shorter of the two lists are ignored. A null order returns x itself rather
		/// than a copy.
		/// </summary>
		private byte[] SortByOrder(byte[] x, string order)
		{
			// Null means the item is already in the order the marshaler reads; the caller gets the
			// same array back.
			if (order == null)
				return x;

			var res = new byte[x.Count()];
			var or = order.Split(';');
			for (int i = 0; i < x.Length && i < or.Length; i++)
			{
				try
				{
					// An empty or non-numeric entry throws FormatException. The exception is
					// swallowed, so only this byte is dropped.
					var s = Convert.ToInt32(or[i]);
					// Negative or too-large targets are skipped rather than indexing out of range.
					if (s > -1 && s < x.Length)
					{
						res[s] = x[i];
					}
				}
				catch (FormatException)
				{
				}
			}

			return res;
		}
		/// <summary>
		/// Returns the bytes of item arrayId of a parse entry, reordered by order. They come from
		/// WriteRawData when write is true and from ReadRawData otherwise. Array items sit back to
		/// back, so item k starts at Offset + k * size. When the item would run past Tag.size, the
		/// result is a zero-filled array of the item's size, and callers read zero instead of
		/// failing.
		/// </summary>
		public byte[] getRowData(RawTag Tag, TagParse Parse, int arrayId, Boolean write, String order)
		{
			byte[] res = new byte[Parse.GetSize()];
			byte[] source_arr = new byte[res.Count()];

			// The check covers the item's end. Example: Offset 3, size 4 and arrayId 1 give 3 + 2
			// * 4 = 11, so Tag.size must be at least 11.
			if (Parse.Offset + ((arrayId + 1) * Parse.GetSize()) <= Tag.size)
			{
				if (write)
				{
					// The copy starts at Offset plus the item stride. Example: Offset 3, size
					// 4 and arrayId 1 give 3 + 4 = 7.
					Array.Copy(Tag.WriteRawData, Parse.Offset + arrayId * Parse.GetSize(), source_arr, 0, res.Count());
				}
				else
				{
					Array.Copy(Tag.ReadRawData, Parse.Offset + arrayId * Parse.GetSize(), source_arr, 0, res.Count());			
				}
				// source_arr holds the bytes as stored in the tag, and res holds them rearranged
				// by the entry's order. With a null order both names refer to the same array.
				res = SortByOrder(source_arr, order);
			}

			return res;
		}
		
		/// <summary>
		/// Formats an unsigned byte. "hex" gives lowercase digits without padding (255 gives "ff",
		/// 10 gives "a"), and "bin" gives no leading zeros (5 gives "101"). "dec" or any other
		/// text, including an empty or null format, gives the plain decimal.
		/// </summary>
		private string ValueToString(byte value, string format)
		{
			string result = value.ToString();
			switch(format)
			{
			case "hex":
				result = Convert.ToString(value, 16);
				break;
			case "dec":
				result = Convert.ToString(value, 10);
				break;
			case "bin":
				result = Convert.ToString(value, 2);
				break;
			}
			return result;
		}
		/// <summary>
		/// Always yields a digit, never "True" or "False". The bool first becomes 1 or 0, and every
		/// format, including the default, prints that digit, so the result is "0" or "1" in hex,
		/// dec and bin alike.
		/// </summary>
		private string ValueToString(bool value, string format)
		{
			string result = value.ToString();
			switch(format)
			{
			case "hex":
				result = Convert.ToString(Convert.ToInt16(value), 16);
				break;
			case "dec":
				result = Convert.ToString(Convert.ToInt16(value), 10);
				break;
			case "bin":
				result = Convert.ToString(Convert.ToInt16(value), 2);
				break;
			default:
				result = Convert.ToString(Convert.ToInt16(value), 10);
				break;
			}
			return result;
		}
		/// <summary>
		/// Hex and bin show the 16-bit two's complement of a negative value: -1 gives "ffff" and
		/// sixteen ones. Other formats give the signed decimal "-1".
		/// </summary>
		private string ValueToString(short value, string format)
		{
			string result = value.ToString();
			switch(format)
			{
			case "hex":
				result = Convert.ToString(value, 16);
				break;
			case "dec":
				result = Convert.ToString(value, 10);
				break;
			case "bin":
				result = Convert.ToString(value, 2);
				break;
			}
			return result;
		}
		/// <summary>
		/// Same as the short overload but 32 bits wide, so -1 gives "ffffffff" in hex. GetValue
		/// also routes word items here: C# prefers the int overload for a ushort argument, so a
		/// word of 65535 gives "ffff".
		/// </summary>
		private string ValueToString(int value, string format)
		{
			string result = value.ToString();
			switch(format)
			{
			case "hex":
				result = Convert.ToString(value, 16);
				break;
			case "dec":
				result = Convert.ToString(value, 10);
				break;
			case "bin":
				result = Convert.ToString(value, 2);
				break;
			}
			return result;
		}
		/// <summary>
		/// Convert.ToString has no uint overload that takes a base, so the value widens to long and
		/// stays positive. 4294967295 gives "ffffffff" in hex and "4294967295" in dec.
		/// </summary>
		private string ValueToString(uint value, string format)
		{
			string result = value.ToString();
			switch(format)
			{
			case "hex":
				result = Convert.ToString(value, 16);
				break;
			case "dec":
				result = Convert.ToString(value, 10);
				break;
			case "bin":
				result = Convert.ToString(value, 2);
				break;
			}
			return result;
		}
		/// <summary>
		/// Hex, dec and bin print the item's raw bytes instead of the number. Each byte is preceded
		/// by a space, in the order getRowData returned them after reordering. Example: bytes
		/// {0x0A, 0xFF} give " 0a ff" in hex, " 10 255" in dec and " 1010 11111111" in bin. Any
		/// other format gives float.ToString under the current culture.
		/// </summary>
		private string ValueToString(float value, byte[] rawdata, string format)
		{
			string result = value.ToString();
			switch(format)
			{
			case "hex":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + rawdata[i].ToString("x2");
				break;
			case "dec":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + rawdata[i].ToString("d2");
				break;
			case "bin":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + Convert.ToString(rawdata[i],2);
				break;
			}
			return result;
		}
		/// <summary>
		/// Same byte dump as the float overload, over whatever bytes the item holds. Only the
		/// fallback text comes from the double.
		/// </summary>
		private string ValueToString(double value, byte[] rawdata, string format)
		{
			string result = value.ToString();
			switch(format)
			{
			case "hex":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + rawdata[i].ToString("x2");
				break;
			case "dec":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + rawdata[i].ToString("d2");
				break;
			case "bin":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + Convert.ToString(rawdata[i],2);
				break;
			}
			return result;
		}
		/// <summary>
		/// Byte dump as for float. The fallback returns the decoded string unchanged, including any
		/// NUL characters the decoding kept.
		/// </summary>
		private string ValueToString(string value, byte[] rawdata, string format)
		{
			string result = value.ToString();
			switch(format)
			{
			case "hex":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + rawdata[i].ToString("x2");
				break;
			case "dec":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + rawdata[i].ToString("d2");
				break;
			case "bin":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + Convert.ToString(rawdata[i],2);
				break;
			}
			return result;
		}
		/// <summary>
		/// Same byte dump. The fallback is the single decoded character.
		/// </summary>
		private string ValueToString(char value, byte[] rawdata, string format)
		{
			string result = value.ToString();
			switch(format)
			{
			case "hex":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + rawdata[i].ToString("x2");
				break;
			case "dec":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + rawdata[i].ToString("d2");
				break;
			case "bin":
				result = "";
				for(int i = 0; i < rawdata.Length; i++)
					result += " " + Convert.ToString(rawdata[i],2);
				break;
			}
			return result;
		}

		
		// Get values
		// All StaticTypes
		///<summary>
		///Gets value as object
		///Needs static types!!!!!
		///</summary>
		public object GetObjectValue(string TagName, string ParseTagName, int arrayId)
		{
			// Returns the item boxed in the type its parse entry names. A missing tag or parse
			// name, or a type with no case, yields a bare object instance rather than null. A
			// failed read leaves the default of each case: false, 0, a space or "". The name-based
			// GetItemValue overloads repeat both lookups.
			object result = new object();
			
			// Exact, case-sensitive name match, unlike the parse-name match in SetValue.
			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;
			
			switch (SubTag.Type)
			{
				// Bit items are read as a two-byte word and tested at the entry's bit; see the
				// bool GetItemValue.
				case TagType.typeBool:
					var BoolRes = false;
					GetItemValue(TagName, ParseTagName, ref BoolRes, arrayId);
					result = BoolRes;
					break;
				case TagType.typeByte:
					var ByteRes = new byte();
					GetItemValue(TagName, ParseTagName, ref ByteRes, arrayId);
					result = ByteRes;
					break;
				case TagType.typeChar:
					var CharRes = ' ';
					GetItemValue(TagName, ParseTagName, ref CharRes, arrayId);
					result = CharRes;
					break;
				case TagType.typeInt:
					Int16 IntRes = 0;
					GetItemValue(TagName, ParseTagName, ref IntRes, arrayId);
					result = IntRes;
					break;
				case TagType.typeDint:
					Int32 DintRes = 0;
					GetItemValue(TagName, ParseTagName, ref DintRes, arrayId);
					result = DintRes;
					break;
				case TagType.typeDword:
					uint DwordRes = 0;
					GetItemValue(TagName, ParseTagName, ref DwordRes, arrayId);
					result = DwordRes;
					break;
				case TagType.typeWord:
					UInt16 WordRes = 0;
					GetItemValue(TagName, ParseTagName, ref WordRes, arrayId);
					result = WordRes;
					break;
				case TagType.typeReal:
					float RealRes = 0;
					GetItemValue(TagName, ParseTagName, ref RealRes, arrayId);
					result = RealRes;
					break;
				case TagType.typeString:
					var StringRes = "";
					GetItemValue(TagName, ParseTagName, ref StringRes, arrayId);
					result = StringRes;
					break;
				case TagType.typeDouble:
					double DoubleRes = 0.0;
					GetItemValue(TagName, ParseTagName, ref DoubleRes, arrayId);
					result = DoubleRes;
					break;
			}

			return result;
		}
		///<summary>
		///Gets value as a string
		///</summary>
		public string GetValue(string TagName, string ParseTagName, int arrayId, string format)
		{
			// Formats one item as text according to its type. Integers and bools go through the
			// numeric ValueToString overloads. Char, real, string and double items also pass their
			// raw bytes, so that hex, dec and bin can dump them. A missing tag or parse entry
			// gives "". The found objects are passed on, so the GetItemValue calls do not search
			// again.
			string result = "";
			
			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;
            switch (SubTag.Type)
            {
                case TagType.typeBool:
					bool BoolRes = false;
					GetItemValue(Tag, SubTag, ref BoolRes, arrayId);
					result = ValueToString(BoolRes, format);
                    break;
                case TagType.typeByte:
					var ByteRes = new byte();
					GetItemValue(Tag, SubTag, ref ByteRes, arrayId);
					result = ValueToString(ByteRes, format);
                    break;
                case TagType.typeChar:
                    var CharRes = ' ';
					byte[] rawChar = GetItemValue(Tag, SubTag, ref CharRes, arrayId);
					result = ValueToString(CharRes, rawChar, format);
                    break;
                case TagType.typeInt:
                    Int16 IntRes = 0;
					GetItemValue(Tag, SubTag, ref IntRes, arrayId);
					result = ValueToString(IntRes, format);
                    break;
                case TagType.typeDint:
					Int32 DintRes = 0;
					GetItemValue(Tag, SubTag, ref DintRes, arrayId);
					result = ValueToString(DintRes, format);
					break;
				case TagType.typeDword:
					uint DwordRes = 0;
					GetItemValue(Tag, SubTag, ref DwordRes, arrayId);
					result = ValueToString(DwordRes, format);
					break;
				case TagType.typeWord:
					UInt16 WordRes = 0;
					// The UInt16 binds to the int overload of ValueToString.
					GetItemValue(Tag, SubTag, ref WordRes, arrayId);
					result = ValueToString(WordRes, format);
					break;
				case TagType.typeReal:
					float RealRes = 0;
					byte[] rawReal = GetItemValue(Tag, SubTag, ref RealRes, arrayId);
					result = ValueToString(RealRes, rawReal, format);
					break;
				case TagType.typeString:
					var StringRes = "";
					byte[] rawString = GetItemValue(Tag, SubTag, ref StringRes, arrayId);
					result = ValueToString(StringRes, rawString, format);
					break;
				case TagType.typeDouble:
					double DoubleRes = 0.0;
					byte[] rawDouble = GetItemValue(Tag, SubTag, ref DoubleRes, arrayId);
					result = ValueToString(DoubleRes, rawDouble, format);
					break;
			}
			
			return result;
		}
		///<summary>
		///Gets value as a string
		///</summary>
		public string GetValue(RawTag Tag, string ParseTagName, int arrayId, string format)
		{
			// Same as the name-based overload, for a caller that already holds the RawTag. Only
			// the parse entry is searched, by exact name, and a null tag gives "".
			string result = "";
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;
            switch (SubTag.Type)
            {
                case TagType.typeBool:
					bool BoolRes = false;
					GetItemValue(Tag, SubTag, ref BoolRes, arrayId);
					result = ValueToString(BoolRes, format);
                    break;
                case TagType.typeByte:
					var ByteRes = new byte();
					GetItemValue(Tag, SubTag, ref ByteRes, arrayId);
					result = ValueToString(ByteRes, format);
                    break;
                case TagType.typeChar:
                    var CharRes = ' ';
					byte[] rawChar = GetItemValue(Tag, SubTag, ref CharRes, arrayId);
					result = ValueToString(CharRes, rawChar, format);
                    break;
                case TagType.typeInt:
                    Int16 IntRes = 0;
					GetItemValue(Tag, SubTag, ref IntRes, arrayId);
					result = ValueToString(IntRes, format);
                    break;
                case TagType.typeDint:
					Int32 DintRes = 0;
					GetItemValue(Tag, SubTag, ref DintRes, arrayId);
					result = ValueToString(DintRes, format);
					break;
				case TagType.typeDword:
					uint DwordRes = 0;
					GetItemValue(Tag, SubTag, ref DwordRes, arrayId);
					result = ValueToString(DwordRes, format);
					break;
				case TagType.typeWord:
					UInt16 WordRes = 0;
					GetItemValue(Tag, SubTag, ref WordRes, arrayId);
					result = ValueToString(WordRes, format);
					break;
				case TagType.typeReal:
					float RealRes = 0;
					byte[] rawReal = GetItemValue(Tag, SubTag, ref RealRes, arrayId);
					result = ValueToString(RealRes, rawReal, format);
					break;
				case TagType.typeString:
					var StringRes = "";
					byte[] rawString = GetItemValue(Tag, SubTag, ref StringRes, arrayId);
					result = ValueToString(StringRes, rawString, format);
					break;
				case TagType.typeDouble:
					double DoubleRes = 0.0;
					byte[] rawDouble = GetItemValue(Tag, SubTag, ref DoubleRes, arrayId);
					result = ValueToString(DoubleRes, rawDouble, format);
					break;
			}
			
			return result;
		}
		///<summary>
		///Gets value as a string
		///Gets state
		///</summary>
		public string GetValue(string TagName, string ParseTagName, int arrayId, string format, ref TagState state)
		{
			// Same text as GetValue by names, and it also copies the tag's lastReadState into
			// state. State is written only when both lookups succeed; on a miss it keeps the
			// caller's value.
			string result = "";
			
			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;
            switch (SubTag.Type)
            {
                case TagType.typeBool:
					bool BoolRes = false;
					GetItemValue(Tag, SubTag, ref BoolRes, arrayId);
					result = ValueToString(BoolRes, format);
                    break;
                case TagType.typeByte:
					var ByteRes = new byte();
					GetItemValue(Tag, SubTag, ref ByteRes, arrayId);
					result = ValueToString(ByteRes, format);
                    break;
                case TagType.typeChar:
                    var CharRes = ' ';
					byte[] rawChar = GetItemValue(Tag, SubTag, ref CharRes, arrayId);
					result = ValueToString(CharRes, rawChar, format);
                    break;
                case TagType.typeInt:
                    Int16 IntRes = 0;
					GetItemValue(Tag, SubTag, ref IntRes, arrayId);
					result = ValueToString(IntRes, format);
                    break;
                case TagType.typeDint:
					Int32 DintRes = 0;
					GetItemValue(Tag, SubTag, ref DintRes, arrayId);
					result = ValueToString(DintRes, format);
					break;
				case TagType.typeDword:
					uint DwordRes = 0;
					GetItemValue(Tag, SubTag, ref DwordRes, arrayId);
					result = ValueToString(DwordRes, format);
					break;
				case TagType.typeWord:
					UInt16 WordRes = 0;
					GetItemValue(Tag, SubTag, ref WordRes, arrayId);
					result = ValueToString(WordRes, format);
					break;
				case TagType.typeReal:
					float RealRes = 0;
					byte[] rawReal = GetItemValue(Tag, SubTag, ref RealRes, arrayId);
					result = ValueToString(RealRes, rawReal, format);
					break;
				case TagType.typeString:
					var StringRes = "";
					byte[] rawString = GetItemValue(Tag, SubTag, ref StringRes, arrayId);
					result = ValueToString(StringRes, rawString, format);
					break;
				case TagType.typeDouble:
					double DoubleRes = 0.0;
					byte[] rawDouble = GetItemValue(Tag, SubTag, ref DoubleRes, arrayId);
					result = ValueToString(DoubleRes, rawDouble, format);
					break;
			}
			// The state belongs to the tag, so every parse entry and array item of that tag
			// reports the same one.
			state = Tag.lastReadState;
			return result;
		}
		///<summary>
		///Gets value as a string
		///</summary>
		public string GetValue(RawTag Tag, TagParse SubTag, int arrayId, string format)
		{
			// Takes both objects directly, so no name search runs. Either one being null gives "".
			string result = "";
			if (Tag == null) return result;
			if (SubTag == null) return result;
            switch (SubTag.Type)
            {
                case TagType.typeBool:
					bool BoolRes = false;
					GetItemValue(Tag, SubTag, ref BoolRes, arrayId);
					result = ValueToString(BoolRes, format);
                    break;
                case TagType.typeByte:
					var ByteRes = new byte();
					GetItemValue(Tag, SubTag, ref ByteRes, arrayId);
					result = ValueToString(ByteRes, format);
                    break;
                case TagType.typeChar:
                    var CharRes = ' ';
					byte[] rawChar = GetItemValue(Tag, SubTag, ref CharRes, arrayId);
					result = ValueToString(CharRes, rawChar, format);
                    break;
                case TagType.typeInt:
                    Int16 IntRes = 0;
					GetItemValue(Tag, SubTag, ref IntRes, arrayId);
					result = ValueToString(IntRes, format);
                    break;
                case TagType.typeDint:
					Int32 DintRes = 0;
					GetItemValue(Tag, SubTag, ref DintRes, arrayId);
					result = ValueToString(DintRes, format);
					break;
				case TagType.typeDword:
					uint DwordRes = 0;
					GetItemValue(Tag, SubTag, ref DwordRes, arrayId);
					result = ValueToString(DwordRes, format);
					break;
				case TagType.typeWord:
					UInt16 WordRes = 0;
					GetItemValue(Tag, SubTag, ref WordRes, arrayId);
					result = ValueToString(WordRes, format);
					break;
				case TagType.typeReal:
					float RealRes = 0;
					byte[] rawReal = GetItemValue(Tag, SubTag, ref RealRes, arrayId);
					result = ValueToString(RealRes, rawReal, format);
					break;
				case TagType.typeString:
					var StringRes = "";
					byte[] rawString = GetItemValue(Tag, SubTag, ref StringRes, arrayId);
					result = ValueToString(StringRes, rawString, format);
					break;
				case TagType.typeDouble:
					double DoubleRes = 0.0;
					byte[] rawDouble = GetItemValue(Tag, SubTag, ref DoubleRes, arrayId);
					result = ValueToString(DoubleRes, rawDouble, format);
					break;
			}

			return result;
		}
		///<summary>
		///Gets value as a string
		///Gets state
		///</summary>
		public string GetValue(RawTag Tag, TagParse SubTag, int arrayId, string format, ref TagState state)
		{
			// Object-based form that also copies lastReadState. As with the name-based one, state
			// is left untouched when either argument is null.
			string result = "";
			if (Tag == null) return result;
			if (SubTag == null) return result;
            switch (SubTag.Type)
            {
                case TagType.typeBool:
					bool BoolRes = false;
					GetItemValue(Tag, SubTag, ref BoolRes, arrayId);
					result = ValueToString(BoolRes, format);
                    break;
                case TagType.typeByte:
					var ByteRes = new byte();
					GetItemValue(Tag, SubTag, ref ByteRes, arrayId);
					result = ValueToString(ByteRes, format);
                    break;
                case TagType.typeChar:
                    var CharRes = ' ';
					byte[] rawChar = GetItemValue(Tag, SubTag, ref CharRes, arrayId);
					result = ValueToString(CharRes, rawChar, format);
                    break;
                case TagType.typeInt:
                    Int16 IntRes = 0;
					GetItemValue(Tag, SubTag, ref IntRes, arrayId);
					result = ValueToString(IntRes, format);
                    break;
                case TagType.typeDint:
					Int32 DintRes = 0;
					GetItemValue(Tag, SubTag, ref DintRes, arrayId);
					result = ValueToString(DintRes, format);
					break;
				case TagType.typeDword:
					uint DwordRes = 0;
					GetItemValue(Tag, SubTag, ref DwordRes, arrayId);
					result = ValueToString(DwordRes, format);
					break;
				case TagType.typeWord:
					UInt16 WordRes = 0;
					GetItemValue(Tag, SubTag, ref WordRes, arrayId);
					result = ValueToString(WordRes, format);
					break;
				case TagType.typeReal:
					float RealRes = 0;
					byte[] rawReal = GetItemValue(Tag, SubTag, ref RealRes, arrayId);
					result = ValueToString(RealRes, rawReal, format);
					break;
				case TagType.typeString:
					var StringRes = "";
					byte[] rawString = GetItemValue(Tag, SubTag, ref StringRes, arrayId);
					result = ValueToString(StringRes, rawString, format);
					break;
				case TagType.typeDouble:
					double DoubleRes = 0.0;
					byte[] rawDouble = GetItemValue(Tag, SubTag, ref DoubleRes, arrayId);
					result = ValueToString(DoubleRes, rawDouble, format);
					break;
			}
			state = Tag.lastReadState;
			return result;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(string TagName, string ParseTagName, ref byte res, int arrayId)
		{
			// Reads one item into res and returns the item bytes after reordering. The bytes are
			// copied into unmanaged memory of the entry's size and read back with
			// Marshal.PtrToStructure, which takes them in machine order; this is why SortByOrder
			// runs first. If the entry is larger than the type, only the leading bytes count. A
			// missing tag or entry, or any exception, leaves res unchanged and returns an empty
			// array. An item past the tag's end reads as zero.
			byte[] resp = new byte[0];

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return resp;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				// Passing false makes getRowData read from ReadRawData.
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (byte)Marshal.PtrToStructure(pnt, typeof(byte) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(RawTag Tag, TagParse SubTag, ref byte res, int arrayId)
		{
			// Same read for a caller that holds the RawTag and the entry. A null for either
			// returns an empty array.
			byte[] resp = new byte[0];

			if (Tag == null) return resp;
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (byte)Marshal.PtrToStructure(pnt, typeof(byte) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(string TagName, string ParseTagName, ref char res, int arrayId)
		{
			// Reads a char through Marshal.PtrToStructure from the reordered item bytes. Otherwise
			// it follows the byte overload: empty array and unchanged res on a miss or an
			// exception.
			byte[] resp = new byte[0];

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return resp;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (char)Marshal.PtrToStructure(pnt, typeof(char) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(RawTag Tag, TagParse SubTag, ref char res, int arrayId)
		{
			// Object-based char read with the same rules.
			byte[] resp = new byte[0];

			if (Tag == null) return resp;
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (char)Marshal.PtrToStructure(pnt, typeof(char) );
				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(string TagName, string ParseTagName, ref ushort res, int arrayId)
		{
			// Reads an unsigned 16-bit word. Example on a little-endian machine: stored bytes
			// {0x12, 0x34} with order "1;0" are swapped to {0x34, 0x12} and read as 0x1234, which
			// is 4660. With a null order they would read as 0x3412.
			byte[] resp = new byte[0];

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return resp;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (UInt16)Marshal.PtrToStructure(pnt, typeof(ushort) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(RawTag Tag, TagParse SubTag, ref ushort res, int arrayId)
		{
			// Object-based word read with the same rules.
			byte[] resp = new byte[0];

			if (Tag == null) return resp;
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (UInt16)Marshal.PtrToStructure(pnt, typeof(ushort) );
				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(string TagName, string ParseTagName, ref short res, int arrayId)
		{
			// Signed 16-bit read on the same path as the word read. Stored bytes {0xFF, 0xFF} give
			// -1 in either order.
			byte[] resp = new byte[0];

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return resp;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (Int16)Marshal.PtrToStructure(pnt, typeof(Int16) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(RawTag Tag, TagParse SubTag, ref short res, int arrayId)
		{
			// Object-based signed 16-bit read with the same rules.
			byte[] resp = new byte[0];

			if (Tag == null) return resp;
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (short)Marshal.PtrToStructure(pnt, typeof(short));
				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(string TagName, string ParseTagName, ref bool res, int arrayId)
		{
			// Reads the item as a 16-bit word, whatever the entry size, and tests one bit of it.
			// Unlike the other reads, it returns null rather than an empty array when the tag or
			// entry is missing or the read throws.
			ushort tmpres = 0;
			byte[] resp = null;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return resp;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
                tmpres = (UInt16)Marshal.PtrToStructure(pnt, typeof(ushort) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
				// The bit number is clamped to 0..15 and written back into the shared parse entry.
				// The stored configuration itself changes: 20 becomes 15 and -1 becomes 0 for
				// every later read and write.
				if (SubTag.bit < 0)
					SubTag.bit = 0;
				else if (SubTag.bit > 15)
					SubTag.bit = 15;
				// Example: a word of 0x0008 gives true for bit 3 and false for bit 2.
				res = ((tmpres & (1 << SubTag.bit)) != 0);
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(RawTag Tag, TagParse SubTag, ref bool res, int arrayId)
		{
			// Object-based bit read. The same clamping changes the entry that was passed in.
			ushort tmpres = 0;
			byte[] resp = null;

			if (Tag == null) return resp;
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
                tmpres = (UInt16)Marshal.PtrToStructure(pnt, typeof(ushort) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
				if (SubTag.bit < 0)
					SubTag.bit = 0;
				else if (SubTag.bit > 15)
					SubTag.bit = 15;
				res = ((tmpres & (1 << SubTag.bit)) != 0);
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(string TagName, string ParseTagName, ref uint res, int arrayId)
		{
			// Unsigned 32-bit read on the same path. Four stored bytes of 0xFF give 4294967295.
			byte[] resp = new byte[0];

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return resp;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (uint)Marshal.PtrToStructure(pnt, typeof(uint) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(RawTag Tag, TagParse SubTag, ref uint res, int arrayId)
		{
			// Object-based dword read with the same rules.
			byte[] resp = new byte[0];

			if (Tag == null) return resp;
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (uint)Marshal.PtrToStructure(pnt, typeof(uint) );
				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(string TagName, string ParseTagName, ref int res, int arrayId)
		{
			// Signed 32-bit read. The same four bytes of 0xFF give -1 here.
			byte[] resp = new byte[0];

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return resp;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (int)Marshal.PtrToStructure(pnt, typeof(int) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(RawTag Tag, TagParse SubTag, ref int res, int arrayId)
		{
			// Object-based signed 32-bit read with the same rules.
			byte[] resp = new byte[0];

			if (Tag == null) return resp;
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (int)Marshal.PtrToStructure(pnt, typeof(int) );
				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(string TagName, string ParseTagName, ref float res, int arrayId)
		{
			// Reads a single-precision float from the reordered bytes in machine order. GetValue
			// shows these same returned bytes when hex, dec or bin is asked for.
			byte[] resp = new byte[0];

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return resp;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (float)Marshal.PtrToStructure(pnt, typeof(float) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(RawTag Tag, TagParse SubTag, ref float res, int arrayId)
		{
			// Object-based float read with the same rules.
			byte[] resp = new byte[0];

			if (Tag == null) return resp;
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (float)Marshal.PtrToStructure(pnt, typeof(float) );
				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(string TagName, string ParseTagName, ref string res, int arrayId)
		{
			// Decodes the whole item with Encoding.Default. The entry's order is not applied,
			// because order stays null, so the bytes are taken as stored. Trailing zero bytes
			// decode to NUL characters and stay in res. The returned array is the one that was
			// decoded.
			byte[] resp = new byte[0];
			string order = null;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return resp;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return resp;
			

			Encoding enc = Encoding.Default;
			try
			{
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, order);

				res = enc.GetString(source_arr);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(RawTag Tag, TagParse SubTag, ref string res, int arrayId)
		{
			// Object-based string read. The entry's order is ignored here too.
			byte[] resp = new byte[0];
			string order = null;

			if (Tag == null) return resp;
			if (SubTag == null) return resp;
			

			Encoding enc = Encoding.Default;
			try
			{
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, order);

				res = enc.GetString(source_arr);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(string TagName, string ParseTagName, ref double res, int arrayId)
		{
			// Reads a double from the reordered bytes on the same path as the float read.
			byte[] resp = new byte[0];

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return resp;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (double)Marshal.PtrToStructure(pnt, typeof(double) );

				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}
		///<summary>
		///Gets item of value as an array of bytes
		///</summary>
		public byte[] GetItemValue(RawTag Tag, TagParse SubTag, ref double res, int arrayId)
		{
			// Object-based double read with the same rules.
			byte[] resp = new byte[0];

			if (Tag == null) return resp;
			if (SubTag == null) return resp;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = getRowData(Tag, SubTag, arrayId, false, SubTag.order);

                Marshal.Copy(source_arr, 0, pnt, SubTag.GetSize());
				res = (double)Marshal.PtrToStructure(pnt, typeof(double) );
				Marshal.FreeHGlobal(pnt);
				resp = source_arr;
			}
			catch (Exception) { }

			return resp;
		}

		// Set value
		///<summary>
		///Parses value and queues it for writing
		///all static types only
		///</summary>
		public bool SetValue(string TagName, string ParseTagName, string NewValue, int arrayId)
		{
			// Parses decimal text for the entry's type and hands it to the matching SetItemValue.
			// Returns whether a write was queued. The tag name must match exactly, but the parse
			// name is matched ignoring case. An empty string is refused up front. Any parse error,
			// overflow or exception inside the write returns false.
			var result = false;
			if (NewValue == "")
                return result;

            try
            {
                var Tag = CyclicTag.Find(x => x.Name == TagName);
                if (Tag == null)
                    return result;

                // The match ignores case, so text such as "speed" finds an entry named "Speed".
                var SubTag = Tag.Parse.Find(x => string.Compare(x.Name, ParseTagName, StringComparison.OrdinalIgnoreCase) == 0);
                if (SubTag == null)
                    return result;

                // The SetItemValue methods search by exact name, so the entry's own spelling
                // replaces the caller's.
                ParseTagName = SubTag.Name;

				switch (SubTag.Type)
				{
					case TagType.typeBool:
						// Bits take a number, not a word. Any non-zero integer sets the bit, so
						// "2" writes true, while "true" throws and the call returns false.
						var boolValue = Convert.ToBoolean(Convert.ToInt32(NewValue));
						result = SetItemValue(TagName, ParseTagName, ref boolValue, arrayId);
						break;
					case TagType.typeByte:
						var byteValue = Convert.ToByte(NewValue);
						result = SetItemValue(TagName, ParseTagName, ref byteValue, arrayId);
						break;
					case TagType.typeChar:
						// Convert.ToChar needs exactly one character; "ab" throws and the call
						// returns false.
						var charValue = Convert.ToChar(NewValue);
						result = SetItemValue(TagName, ParseTagName, ref charValue, arrayId);
						break;
					case TagType.typeInt:
						var intValue = Convert.ToInt16(NewValue);
						result = SetItemValue(TagName, ParseTagName, ref intValue, arrayId);
						break;
					case TagType.typeDint:
						var dintValue = Convert.ToInt32(NewValue);
						result = SetItemValue(TagName, ParseTagName, ref dintValue, arrayId);
						break;
					case TagType.typeDword:
						var dwordValue = Convert.ToUInt32(NewValue);
						result = SetItemValue(TagName, ParseTagName, ref dwordValue, arrayId);
						break;
					case TagType.typeWord:
						var wordValue = Convert.ToUInt16(NewValue);
						result = SetItemValue(TagName, ParseTagName, ref wordValue, arrayId);
						break;
					case TagType.typeReal:
						// Real and double text is parsed with the current culture's decimal
						// separator.
						var realValue = Convert.ToSingle(NewValue);
						result = SetItemValue(TagName, ParseTagName, ref realValue, arrayId);
						break;
					case TagType.typeString:
						var strValue = NewValue;
						result = SetItemValue(TagName, ParseTagName, ref strValue, arrayId);
						break;
					case TagType.typeDouble:
						double doubleValue = Convert.ToDouble(NewValue);
						result = SetItemValue(TagName, ParseTagName, ref doubleValue, arrayId);
						break;
				}
			}
			catch (Exception) { }

			return result;
		}
		/// <summary>
		/// Turns hex or bin text into decimal text that the conversions in SetValue can parse,
		/// depending on the entry type. Other formats, and char or string entries, return the text
		/// unchanged. Real and double input is taken as the number's bit pattern, not its value.
		/// When a conversion throws, the original text comes back and is then tried as decimal, so
		/// bin "12" fails base 2 and is written as twelve.
		/// </summary>
		private string GetFormatValue(RawTag Tag, TagParse SubTag, string format, string NewValue)
		{
			string strValue = NewValue;
			switch(format)
			{
			case "hex":
				switch(SubTag.Type)
				{
					case TagType.typeBool:
					case TagType.typeByte:
					case TagType.typeWord:
					case TagType.typeInt:
					case TagType.typeDword:
					case TagType.typeDint:
						try
						{
							// Example: "FF" becomes "255". Parsing as Int32 means "FFFFFFFF"
							// becomes "-1" for every integer type but a dword, which takes the
							// same 32 bits unsigned; the later conversion then decides whether
							// the value fits.
							int dintValue = Convert.ToInt32(NewValue, 16);
							strValue = SubTag.Type == TagType.typeDword ? ((uint)dintValue).ToString() : dintValue.ToString();
						}
						catch (Exception) { strValue = NewValue; }
					break;
					case TagType.typeReal:
						try
						{
							 // Example: "3F800000" is the bit pattern of 1.0, so the text becomes
							 // "1".
							 UInt32 uintValue = UInt32.Parse (NewValue, NumberStyles.HexNumber);
							 // GetBytes and ToSingle both use machine order, so the bit pattern
							 // comes through whatever the platform's endianness.
							 byte[] byteValue = BitConverter.GetBytes(uintValue);
							 float floatValue= BitConverter.ToSingle(byteValue, 0);
							strValue = floatValue.ToString();
						}
						catch (Exception) { strValue = NewValue; }
					break;
					case TagType.typeDouble:
						try
						{
							 // Same for double with a 64-bit pattern: "3FF0000000000000" becomes
							 // "1".
							 UInt64 uintValue = UInt64.Parse (NewValue, NumberStyles.HexNumber);
							 byte[] byteValue = BitConverter.GetBytes(uintValue);
							 double doubleValue= BitConverter.ToDouble(byteValue, 0);
							strValue = doubleValue.ToString();
						}
						catch (Exception) { strValue = NewValue; }
					break;
				}
				break;
			case "bin":
				switch(SubTag.Type)
				{
					case TagType.typeBool:
					case TagType.typeByte:
					case TagType.typeWord:
					case TagType.typeInt:
					case TagType.typeDword:
					case TagType.typeDint:
						try
						{
							// Example: "101" becomes "5". A dword takes all 32 bits unsigned, as
							// for hex.
							int dintValue = Convert.ToInt32(NewValue, 2);
							strValue = SubTag.Type == TagType.typeDword ? ((uint)dintValue).ToString() : dintValue.ToString();
						}
						catch (Exception) { strValue = NewValue; }
					break;
					case TagType.typeReal:
						try
						{
							// Binary goes through a signed Int32 and back to hex. Convert.ToString
							// prints the two's complement, so a 32-digit pattern with the top bit
							// set reaches the UInt32 parse unchanged.
							string strHex = Convert.ToString(Convert.ToInt32(NewValue, 2), 16);
							UInt32 uintValue = UInt32.Parse (strHex, NumberStyles.HexNumber);
							 byte[] byteValue = BitConverter.GetBytes(uintValue);
							 float floatValue= BitConverter.ToSingle(byteValue, 0);
							strValue = floatValue.ToString();
						}
						catch (Exception) { strValue = NewValue; }
					break;
					case TagType.typeDouble:
						try
						{
							// Same route through Int64 for a 64-bit pattern.
							string strHex = Convert.ToString(Convert.ToInt64(NewValue, 2), 16);
							UInt64 uintValue = UInt64.Parse (strHex, NumberStyles.HexNumber);
							 byte[] byteValue = BitConverter.GetBytes(uintValue);
							 double doubleValue = BitConverter.ToDouble(byteValue, 0);
							strValue = doubleValue.ToString();
						}
						catch (Exception) { strValue = NewValue; }
					break;
				}
				break;
			}
			return strValue;
		}
		///<summary>
		///Parses value in the given format and queues it for writing
		///all static types only
		///</summary>
		public bool SetValue(string TagName, string ParseTagName, string format, string NewValue, int arrayId)
		{
			// Same as the decimal SetValue, but the text first goes through GetFormatValue. Format
			// "hex" with "FF" writes 255 to a byte entry, while "dec" or any other format leaves
			// the text as it is.
			var result = false;
			if (NewValue == "")
                return result;

            try
            {
                var Tag = CyclicTag.Find(x => x.Name == TagName);
                if (Tag == null)
                    return result;

                var SubTag = Tag.Parse.Find(x => string.Compare(x.Name, ParseTagName, StringComparison.OrdinalIgnoreCase) == 0);
                if (SubTag == null)
                    return result;

                ParseTagName = SubTag.Name;

				// Strings and chars pass through unconverted in every format.
				string strValue = GetFormatValue(Tag, SubTag, format, NewValue);

				switch (SubTag.Type)
				{
					case TagType.typeBool:
						var boolValue = Convert.ToBoolean(Convert.ToInt32(strValue));
						result = SetItemValue(TagName, ParseTagName, ref boolValue, arrayId);
						break;
					case TagType.typeByte:
						var byteValue = Convert.ToByte(strValue);
						result = SetItemValue(TagName, ParseTagName, ref byteValue, arrayId);
						break;
					case TagType.typeChar:
						var charValue = Convert.ToChar(strValue);
						result = SetItemValue(TagName, ParseTagName, ref charValue, arrayId);
						break;
					case TagType.typeInt:
						var intValue = Convert.ToInt16(strValue);
						result = SetItemValue(TagName, ParseTagName, ref intValue, arrayId);
						break;
					case TagType.typeDint:
						var dintValue = Convert.ToInt32(strValue);
						result = SetItemValue(TagName, ParseTagName, ref dintValue, arrayId);
						break;
					case TagType.typeDword:
						var dwordValue = Convert.ToUInt32(strValue);
						result = SetItemValue(TagName, ParseTagName, ref dwordValue, arrayId);
						break;
					case TagType.typeWord:
						var wordValue = Convert.ToUInt16(strValue);
						result = SetItemValue(TagName, ParseTagName, ref wordValue, arrayId);
						break;
					case TagType.typeReal:
						var realValue = Convert.ToSingle(strValue);
						result = SetItemValue(TagName, ParseTagName, ref realValue, arrayId);
						break;
					case TagType.typeString:
						var strTextValue = strValue;
						result = SetItemValue(TagName, ParseTagName, ref strTextValue, arrayId);
						break;
					case TagType.typeDouble:
						double doubleValue = Convert.ToDouble(strValue);
						result = SetItemValue(TagName, ParseTagName, ref doubleValue, arrayId);
						break;
				}
			}
			catch (Exception) { }

			return result;
		}
		///<summary>
		///Sets boolean to select tag.
		///</summary>
		public bool SetItemValue(string TagName, string ParseTagName, ref bool res, int arrayId)
		{
			// Sets or clears one bit in the item's 16-bit word and queues the item. The word's
			// current bytes are taken from the tag's buffer, reordered for the short read,
			// changed, and reordered again before they are stored.
			bool result = false;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;

			var st = new WriteTag();
			st.Tag = Tag;
			// Both fields now refer to the same array. The copies below therefore also change
			// ReadRawData, and a GetItemValue call sees the new bit at once.
			st.Tag.WriteRawData = st.Tag.ReadRawData;
			st.ParseName = ParseTagName;
			st.arrayId = arrayId;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = new byte[(SubTag.GetSize())];
				// Takes the two bytes of the item's word.
				Array.Copy(st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize(), source_arr, 0, 2);

				// If the item lies past the buffer's end, the copy above throws and the method
				// returns false.
				source_arr = SortByOrder(source_arr, SubTag.order);

				Marshal.Copy(source_arr, 0, pnt, source_arr.Count());
				short tmpData = (short)Marshal.PtrToStructure(pnt, typeof(short));

				// Example: a word of 0x0004 with bit 0 becomes 0x0005 when res is true; with res
				// false and bit 2 it becomes 0x0000. The bit is not clamped here, unlike in the
				// bool read.
				if (res)
				{
					tmpData |= (short)(1 << SubTag.bit);
				}
				else 
				{
					tmpData &= (short)~(1 << SubTag.bit);
				}
				Marshal.StructureToPtr(tmpData, pnt, true); 

				Marshal.Copy(pnt, source_arr, 0, source_arr.Count());
				// The same order is applied a second time to return to the stored layout. For a
				// swap such as "1;0" this restores the layout exactly, because the swap undoes
				// itself.
				source_arr = SortByOrder(source_arr, SubTag.order);

				Marshal.FreeHGlobal(pnt);

				// A call for an item past Tag.size ends here with false and nothing queued.
				if (SubTag.Offset + ((arrayId + 1) * SubTag.GetSize()) <= Tag.size)
				{
					// RawData holds only this item's bytes, and LoadTag receives them together
					// with ParseName and arrayId. The shared WriteRawData is patched as well.
					st.RawData = new byte[SubTag.GetSize()];
					Array.Copy(source_arr, 0, st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize(), st.RawData.Count());
					Array.Copy(source_arr, 0, st.RawData, 0, st.RawData.Count());
					QueueTag.Enqueue(st);
					result = true;
				}
			}
			catch (Exception) { }
			
			return result;
		}
		///<summary>
		///Set byte to array in set Tag.
		///</summary>
		public bool SetItemValue(string TagName, string ParseTagName, ref byte res, int arrayId)
		{
			// Writes a single byte into an item that can be wider, keeping the item's other byte
			// from the current buffer. Which position is kept comes from the second entry of the
			// order string, so a null order or one with a single entry throws and the call returns
			// false.
			bool result = false;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;

			var st = new WriteTag();
			st.Tag = Tag;
			st.Tag.WriteRawData = st.Tag.ReadRawData;
			st.ParseName = ParseTagName;
			st.arrayId = arrayId;
			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = new byte[(SubTag.GetSize())];
				// Only the first byte of source_arr comes from res. SortByOrder then moves it to
				// the index named by the first order entry.
				Marshal.StructureToPtr(res, pnt, true); 
				Marshal.Copy(pnt, source_arr, 0, source_arr.Count());
				Marshal.FreeHGlobal(pnt);
				source_arr = SortByOrder(source_arr, SubTag.order);
				
				// Example with item size 2: order "1;0" moves the new byte to index 1, begin is 0,
				// and index 0 is refilled from the current buffer. With "0;1" the new byte stays
				// at 0 and index 1 is kept. Values outside 0..1 fall back to 0.
				var begin = Convert.ToInt32(SubTag.order.Split(';')[1]);
				if (begin < 0 || begin > 1)
					begin = 0;
				Array.Copy(st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize() + begin, source_arr, begin, 1);

				if (SubTag.Offset + ((arrayId + 1) * SubTag.GetSize()) <= Tag.size)
				{
					st.RawData = new byte[SubTag.GetSize()];
					Array.Copy(source_arr, 0, st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize(), st.RawData.Count());
					Array.Copy(source_arr, 0, st.RawData, 0, st.RawData.Count());
					QueueTag.Enqueue(st);
					result = true;
				}
			}
			catch (Exception) { }
			
			return result;
		}
		///<summary>
		///Set char to array in set Tag.
		///</summary>
		public bool SetItemValue(string TagName, string ParseTagName, ref char res, int arrayId)
		{
			// Marshals the char, reorders its bytes and stores them at the item's place. Unlike
			// the byte overload, every byte of the item is replaced.
			bool result = false;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;

			var st = new WriteTag();
			st.Tag = Tag;
			// Aliases the write buffer to the read buffer, as in the bool overload.
			st.Tag.WriteRawData = st.Tag.ReadRawData;
			st.ParseName = ParseTagName;
			st.arrayId = arrayId;
			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = new byte[(SubTag.GetSize())]; 
				Marshal.StructureToPtr(res, pnt, true);
				Marshal.Copy(pnt, source_arr, 0, source_arr.Count());

				source_arr = SortByOrder(source_arr, SubTag.order);
				Marshal.FreeHGlobal(pnt);

				if (SubTag.Offset + ((arrayId + 1) * SubTag.GetSize()) <= Tag.size)
				{
					st.RawData = new byte[SubTag.GetSize()];
					Array.Copy(source_arr, 0, st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize(), st.RawData.Count());
					Array.Copy(source_arr, 0, st.RawData, 0, st.RawData.Count());
					QueueTag.Enqueue(st);
					result = true;
				}
			}
			catch (Exception) { }
			
			return result;
		}
		///<summary>
		///Set uint to array in set Tag.
		///</summary>
		public bool SetItemValue(string TagName, string ParseTagName, ref ushort res, int arrayId)
		{
			// Writes an unsigned word: marshal into machine order, apply the entry's order, patch
			// the aliased buffer and queue. Example on a little-endian machine: 0x1234 marshals to
			// {0x34, 0x12}, and order "1;0" stores {0x12, 0x34}.
			bool result = false;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;

			var st = new WriteTag();
			st.Tag = Tag;
			st.Tag.WriteRawData = st.Tag.ReadRawData;
			st.ParseName = ParseTagName;
			st.arrayId = arrayId;
			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = new byte[(SubTag.GetSize())];
				Marshal.StructureToPtr(res, pnt, true);
				Marshal.Copy(pnt, source_arr, 0, source_arr.Count());

				source_arr = SortByOrder(source_arr, SubTag.order);
				Marshal.FreeHGlobal(pnt);

				if (SubTag.Offset + ((arrayId + 1) * SubTag.GetSize()) <= Tag.size)
				{
					st.RawData = new byte[SubTag.GetSize()];
					Array.Copy(source_arr, 0, st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize(), st.RawData.Count());
					Array.Copy(source_arr, 0, st.RawData, 0, st.RawData.Count());
					QueueTag.Enqueue(st);
					result = true;
				}
			}
			catch (Exception) { }
			
			return result;
		}
		///<summary>
		///Set int to array in set Tag.
		///</summary>
		public bool SetItemValue(string TagName, string ParseTagName, ref short res, int arrayId)
		{
			// Signed word write on the same path as the word overload, except for the fresh write
			// buffer described below.
			bool result = false;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;

			var st = new WriteTag();
			st.Tag = Tag;

			// Replaces the write buffer with a new zero-filled array of the same length. Only this
			// item's bytes are non-zero in it, and ReadRawData is left untouched.
			st.Tag.WriteRawData = new byte[st.Tag.ReadRawData.Length];
			st.ParseName = ParseTagName;
			st.arrayId = arrayId;

			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = new byte[(SubTag.GetSize())];
				Marshal.StructureToPtr(res, pnt, true);
				Marshal.Copy(pnt, source_arr, 0, source_arr.Count());

				source_arr = SortByOrder(source_arr, SubTag.order);
				Marshal.FreeHGlobal(pnt);

				if (SubTag.Offset + ((arrayId + 1) * SubTag.GetSize()) <= Tag.size)
				{
					st.RawData = new byte[SubTag.GetSize()];
					Array.Copy(source_arr, 0, st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize(), st.RawData.Count());
					Array.Copy(source_arr, 0, st.RawData, 0, st.RawData.Count());
					QueueTag.Enqueue(st);
					result = true;
				}
			}
			catch (Exception) { }
			
			return result;
		}
		///<summary>
		///Set uint to array in set Tag.
		///</summary>
		public bool SetItemValue(string TagName, string ParseTagName, ref uint res, int arrayId)
		{
			// Unsigned 32-bit write. Like the short overload, it starts from a zero-filled
			// WriteRawData of the read buffer's length and leaves ReadRawData alone.
			bool result = false;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;

			var st = new WriteTag();
			st.Tag = Tag;

			st.Tag.WriteRawData = new byte[st.Tag.ReadRawData.Length];
			st.ParseName = ParseTagName;
			st.arrayId = arrayId;
			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = new byte[(SubTag.GetSize())];
				Marshal.StructureToPtr(res, pnt, true);
				Marshal.Copy(pnt, source_arr, 0, source_arr.Count());

				source_arr = SortByOrder(source_arr, SubTag.order);
				Marshal.FreeHGlobal(pnt);

				if (SubTag.Offset + ((arrayId + 1) * SubTag.GetSize()) <= Tag.size)
				{
					st.RawData = new byte[SubTag.GetSize()];
					Array.Copy(source_arr, 0, st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize(), st.RawData.Count());
					Array.Copy(source_arr, 0, st.RawData, 0, st.RawData.Count());
					QueueTag.Enqueue(st);
					result = true;
				}
			}
			catch (Exception) { }
			
			return result;
		}
		///<summary>
		///Set int to array in set Tag.
		///</summary>
		public bool SetItemValue(string TagName, string ParseTagName, ref int res, int arrayId)
		{
			// Signed 32-bit write, built the same way as the uint overload: fresh zero-filled
			// buffer, marshal, reorder, patch and queue.
			bool result = false;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;

			var st = new WriteTag();
			st.Tag = Tag;

			st.Tag.WriteRawData = new byte[st.Tag.ReadRawData.Length];
			st.ParseName = ParseTagName;
			st.arrayId = arrayId;
			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = new byte[(SubTag.GetSize())];
				Marshal.StructureToPtr(res, pnt, true);
				Marshal.Copy(pnt, source_arr, 0, source_arr.Count());

				source_arr = SortByOrder(source_arr, SubTag.order);
				Marshal.FreeHGlobal(pnt);

				if (SubTag.Offset + ((arrayId + 1) * SubTag.GetSize()) <= Tag.size)
				{
					st.RawData = new byte[SubTag.GetSize()];
					Array.Copy(source_arr, 0, st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize(), st.RawData.Count());
					Array.Copy(source_arr, 0, st.RawData, 0, st.RawData.Count());
					QueueTag.Enqueue(st);
					result = true;
				}
			}
			catch (Exception) { }
			
			return result;
		}
		///<summary>
		///Set float to array in set Tag.
		///</summary>
		public bool SetItemValue(string TagName, string ParseTagName, ref float res, int arrayId)
		{
			// Single-precision write. The buffers are aliased as in the bool overload, but the
			// reordered bytes are copied into from_arr, a local array. Neither WriteRawData nor
			// ReadRawData changes, and the new value travels only in RawData.
			bool result = false;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;

			var st = new WriteTag();
			st.Tag = Tag;
			st.Tag.WriteRawData = st.Tag.ReadRawData;
			st.ParseName = ParseTagName;
			st.arrayId = arrayId;
			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr =new byte[(SubTag.GetSize())];
				Marshal.StructureToPtr(res, pnt, true);
				Marshal.Copy(pnt, source_arr, 0, source_arr.Count());

				source_arr = SortByOrder(source_arr, SubTag.order);
				Marshal.FreeHGlobal(pnt);

				if (SubTag.Offset + ((arrayId + 1) * SubTag.GetSize()) <= Tag.size)
				{
					st.RawData = new byte[SubTag.GetSize()];
					var from_arr = new byte[st.Tag.WriteRawData.Length];
					Array.Copy(source_arr, 0, from_arr, SubTag.Offset + arrayId * SubTag.GetSize(), st.RawData.Count());
					Array.Copy(source_arr, 0, st.RawData, 0, st.RawData.Count());
					QueueTag.Enqueue(st);
					result = true;
				}
			}
			catch (Exception) { }
			
			return result;
		}
		///<summary>
		///Set string to array in set Tag.
		///</summary>
		public bool SetItemValue(string TagName, string ParseTagName, ref string res, int arrayId)
		{
			// Encodes res and writes at most the item's size in bytes; the entry's order is not
			// applied. Example with item size 8: "abc" copies 3 bytes, RawData holds them followed
			// by 5 zeros, and the buffer keeps its old bytes in the other 5 places. A 10-byte
			// encoding is cut to 8. An empty string still queues an item of zeros in RawData.
			bool result = false;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;

			var st = new WriteTag();
			st.Tag = Tag;
			st.Tag.WriteRawData = st.Tag.ReadRawData;
			st.ParseName = ParseTagName;
			st.arrayId = arrayId;

			Encoding enc = Encoding.Default;
			try
			{
				// Encodes with the system ANSI code page; the item size limits only the copies below.
				byte[] source_arr = enc.GetBytes(res);

				if (SubTag.Offset + ((arrayId + 1) * SubTag.GetSize()) <= Tag.size)
				{
					st.RawData = new byte[SubTag.GetSize()];
					Array.Copy(source_arr, 0, st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize(), new int[] {st.RawData.Length, source_arr.Length}.Min());
					Array.Copy(source_arr, 0, st.RawData, 0, new int[] {st.RawData.Length, source_arr.Length}.Min());
					QueueTag.Enqueue(st);
					result = true;
				}
			}
			catch (Exception) { }
			
			return result;
		}
		///<summary>
		///Set double to array in set Tag.
		///</summary>
		public bool SetItemValue(string TagName, string ParseTagName, ref double res, int arrayId)
		{
			// Double write on the same path as the word overload. The buffers are aliased, so the
			// new bytes appear in ReadRawData as well.
			bool result = false;

			var Tag = CyclicTag.Find(x => x.Name == TagName);
			if (Tag == null) return result;
			
			var SubTag = Tag.Parse.Find(x => x.Name == ParseTagName);
			if (SubTag == null) return result;

			var st = new WriteTag();
			st.Tag = Tag;
			st.Tag.WriteRawData = st.Tag.ReadRawData;
			st.ParseName = ParseTagName;
			st.arrayId = arrayId;
			try
			{
				IntPtr pnt = Marshal.AllocHGlobal(SubTag.GetSize());
				byte[] source_arr = new byte[(SubTag.GetSize())];
				Marshal.StructureToPtr(res, pnt, true);
				Marshal.Copy(pnt, source_arr, 0, source_arr.Count());

				source_arr = SortByOrder(source_arr, SubTag.order);
				Marshal.FreeHGlobal(pnt);

				if (SubTag.Offset + ((arrayId + 1) * SubTag.GetSize()) <= Tag.size)
				{
					st.RawData = new byte[SubTag.GetSize()];
					Array.Copy(source_arr, 0, st.Tag.WriteRawData, SubTag.Offset + arrayId * SubTag.GetSize(), st.RawData.Count());
					Array.Copy(source_arr, 0, st.RawData, 0, st.RawData.Count());
					QueueTag.Enqueue(st);
					result = true;
				}
			}
			catch (Exception) { }
			
			return result;
		}

		// Virtual communication methods
		public virtual void UploadTag(ref RawTag Tag) { }
		/// <summary>
		/// Called by the worker for each queued WriteTag while it holds lock(this). The base does
		/// nothing, so queued writes go nowhere unless a subclass handles them. UploadTag, just
		/// above, is called the same way for each tag due for polling.
		/// </summary>
		public virtual void LoadTag(ref WriteTag Tag) { }
		/// <summary>
		/// Receives each object from RawQueueData under the same lock. The base does nothing.
		/// </summary>
		public virtual void LoadRawData(ref object RawData) { }
		
		/// <summary>
		/// Maps a type name spelled exactly as the enum member, such as "typeReal", to TagType. The
		/// match is case-sensitive, and anything else, including null or "real", falls back to
		/// typeByte rather than failing.
		/// </summary>
		public TagType GetParseType(string type)
		{
			TagType Res = TagType.typeByte;
			switch(type)
			{
				case "typeBool":
					Res = TagType.typeBool;
					break;
				case "typeByte":
					Res = TagType.typeByte;
					break;
				case "typeChar":
					Res = TagType.typeChar;
					break;
				case "typeWord":
					Res = TagType.typeWord;
					break;
				case "typeInt":
					Res = TagType.typeInt;
					break;
				case "typeDword":
					Res = TagType.typeDword;
					break;
				case "typeDint":
					Res = TagType.typeDint;
					break;
				case "typeReal":
					Res = TagType.typeReal;
					break;
				case "typeString":
					Res = TagType.typeString;
					break;
				case "typeDouble":
					Res = TagType.typeDouble;
					break;
				default :
					Res = TagType.typeByte;
					break;
			}
			
			return Res;
		}
		
		/// <summary>
		/// Communication server thread
		/// </summary>
		public void CommServerTread()
		{
			// Runs until OnlineStop is set. Each pass drains the write queue, then the raw queue,
			// then uploads every tag marked needCyclicUpdate unless ThreadBlocking is set. It then
			// checks the change handlers, calls the callbacks and sleeps ThreadSleepTime. Each
			// device call and its DelayBetweenRequest pause run under lock(this), so other code
			// locking the same server waits for the whole request.
			RawTag locTag;
			WriteTag Tag;
			object RawDataObject;

			// Counts passes for archUpdate; see the check near the end of the loop.
			int formUpdateCount = 0;

			OnlineRun = true;
			// Main network service loop

			while (!OnlineStop)
			{
				// Writes are drained completely before any tag is polled, so a value queued by
				// SetItemValue reaches LoadTag ahead of the next upload.
				while (QueueTag.TryDequeue(out Tag))
				{
					lock (this)
					{
						LoadTag(ref Tag);
						if (DelayBetweenRequest > 0) Thread.Sleep(DelayBetweenRequest);
					}
				}

				while (RawQueueData.TryDequeue(out RawDataObject))
				{
					lock (this)
					{
						LoadRawData(ref RawDataObject);
						if (DelayBetweenRequest > 0) Thread.Sleep(DelayBetweenRequest);
					}
				}
				
				Thread.Sleep(1);

				for (int CurrTag = 0; CurrTag < CyclicTag.Count(); CurrTag++)
				{
					if (CyclicTag[CurrTag].needCyclicUpdate)
					{
						// The local copy exists because UploadTag takes a ref. An override that
						// replaces the reference changes only locTag, not the list entry.
						locTag = CyclicTag[CurrTag];
						if (!ThreadBlocking)
						{
							lock (this)
							{
								UploadTag(ref locTag);
								if (DelayBetweenRequest > 0) Thread.Sleep(DelayBetweenRequest);
							}
							if (NeedUpdateUponchange) {
								if (formUpdate != null)
									formUpdate(CyclicTag);
							}
						}
						// Stopping here only leaves the polling loop. The handlers, callbacks and
						// final sleep of this pass still run before the while condition ends the
						// thread.
						if (OnlineStop)
							break;
					}
				}

				// Runs on every pass, whether or not uploads took place.
				InternalCheckParseChanges();

				if (formUpdate != null)
					formUpdate(CyclicTag);
				if (alarmUpdate != null)
					alarmUpdate(CyclicTag);
				
				// Example: the count is 0 on the first pass and rises by one per pass, so
				// archUpdate first fires on the fifth pass, when the count is 4. It then resets to
				// 0 and is 1 after the increment, so later calls come every fourth pass.
				if (formUpdateCount > 3) {
					if (archUpdate != null)
						archUpdate(CyclicTag);
					formUpdateCount = 0;
				}
				formUpdateCount++;
				
				Thread.Sleep(ThreadSleepTime);
			}
			// Clearing OnlineStop here lets the loop be started again without the caller resetting
			// it.
			OnlineRun = false;
			OnlineStop = false;
		}
		/// <summary>
		/// For every entry with a change handler, formats item 0 with the default format. It hands
		/// that text, the server Name, the tag name and the tag's lastReadState to CheckChanges.
		/// Only the first array item is checked, and bool items arrive as "0" or "1".
		/// </summary>
		private void InternalCheckParseChanges()
		{
			foreach(var Tag in CyclicTag)
			{
				foreach(var tparse in Tag.Parse)
				{
					if (tparse.HasHandlerOnChanges())
					{
						tparse.CheckChanges(GetValue(Tag.Name, tparse.Name, 0, ""), Name, Tag.Name, Tag.lastReadState);
					}
				}
			}
		}
	}
}
