/*
 * Tests the PrileVel library pieces the program leans on: the CRC framed protocol, the Store file
 * format, language switching, command line parsing, the Bottleneck throttle and 1-2-5 rounding.
 * Each test builds its object directly and checks edge cases such as corrupt frames, null
 * attributes and repeated arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PrileVel;
using PrileVel.Connection;
using Xunit;

namespace ValveTester.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void ProtocolCRCSurvivesEscapesAndDropsCorruptFrames()
		{
			var protocol = new ProtocolCRC();
			var bodies = new List<byte[]>();
			var decoder = protocol.GetDecoder(bodies.Add);
			// The body holds the frame delimiter and escape byte values, so it only comes back
			// intact if the encoder escapes them and the decoder undoes that.
			byte[] body = { 0x07, 0xC0, 0xDB, 0x01, 0xDC, 0xDD };
			byte[] frame = protocol.GetEncoder().Encode(body).Bytes();
			Assert.Equal(0xC0, frame.First());
			Assert.Equal(0xC0, frame.Last());

			// Feeding one byte per call checks that the decoder keeps its state between calls.
			foreach (byte b in frame)
				decoder.Process(new[] { b });
			Assert.Equal(new[] { body }, bodies);

			byte[] corrupt = (byte[])frame.Clone();
			// Flipping one bit must fail the frame's check so the frame is dropped, while the
			// frame right after it is still decoded.
			corrupt[1] ^= 0x04;
			byte[] next = protocol.GetEncoder().Encode(new byte[] { 0x08, 0x02 }).Bytes();
			decoder.Process(corrupt.Concat(next).ToArray());
			Assert.Equal(2, bodies.Count);
			Assert.Equal(new byte[] { 0x08, 0x02 }, bodies[1]);

			// A bad escape drops its frame, empty frames are skipped, an empty body passes.
			decoder.Process(new byte[] { 0xC0, 0x08, 0xDB, 0x01, 0x02, 0xC0, 0xC0, 0xC0 });
			decoder.Process(protocol.GetEncoder().Encode(new byte[0]).Bytes());
			Assert.Equal(3, bodies.Count);
			Assert.Empty(bodies[2]);
		}

		[Fact]
		public void StoreReadsBackWhatItSaved()
		{
			var date = new DateTime(2026, 12, 14, 9, 47, 12, 345, DateTimeKind.Local);
			var store = new Store("Test.Root");
			var child = store.Root.MakeNode("Child").MakeNode("Grandchild");
			child.TrySetAttribute("Text", "a \"b\" <c>");
			child.TrySetAttribute("Flag", (bool?)true);
			child.TrySetAttribute("Kind", (Enum)DayOfWeek.Friday);
			// 0.1 + 0.2 is not exactly 0.3 in binary, so the equality below checks that every bit
			// of the double survives the file.
			child.TrySetAttribute("Number", (double?)0.1 + 0.2);
			child.TrySetAttribute("Date", (DateTime?)date);
			child.TrySetAttribute("Nothing", null);
			string file = Path.GetTempFileName();
			store.Save(file);

			Store.Node root = Store.Load(file).Root;
			File.Delete(file);
			Assert.Equal("Test.Root", root.Name);
			var node = root.Nodes.Single().Nodes.Single();
			Assert.Equal("Grandchild", node.Name);
			var read = new List<object>();
			node.TryGetAttribute("Text", (string x) => read.Add(x));
			node.TryGetAttribute("Flag", (bool x) => read.Add(x));
			node.TryGetAttribute("Kind", typeof(DayOfWeek), read.Add);
			node.TryGetAttribute("Number", typeof(double?), read.Add);
			node.TryGetAttribute("Date", typeof(DateTime?), read.Add);
			Assert.Equal(new object[] { "a \"b\" <c>", true, DayOfWeek.Friday, 0.1 + 0.2, date }, read);

			// Nothing was set to null, and reading it back reports no attribute; text that is not
			// a number is refused as a double, and neither call reaches its callback.
			Assert.False(node.TryGetAttribute("Nothing", (string x) => read.Add(x)));
			Assert.False(node.TryGetAttribute("Text", typeof(double), read.Add));
			Assert.Equal(5, read.Count);
			// The file was deleted above, so loading it must throw.
			Assert.ThrowsAny<Exception>(() => Store.Load(file));
		}

		[Fact]
		public void LangSwitchesWords()
		{
			var lang = new Lang(new Dictionary<string, Dictionary<string, string>>
			{
				{ "EN", new Dictionary<string, string> { { "Yes", "Yes" } } },
				{ "UA", new Dictionary<string, string> { { "Yes", "Так" } } },
			}, new Dictionary<string, string> { { "Yes", "0001" } });
			var changed = new List<string>();
			lang.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

			lang.Current = "UA";
			Assert.Equal("Так", lang.Words["Yes"]);
			// Current is announced before Words.
			Assert.Equal(new[] { "Current", "Words" }, changed);
			// An unknown language throws and leaves the current one in place.
			Assert.ThrowsAny<Exception>(() => lang.Current = "DE");
			Assert.Equal("UA", lang.Current);
			lang.Current = "*";
			Assert.Equal("0001", lang.Words["Yes"]);
		}

		[Fact]
		public void CommandLineKeepsTheLastValueOfANameAndSkipsBadArguments()
		{
			var args = new CommandLine(new[] { "Engineer", "Open = a.injv", "Open=b.injv ", "9lives", "-x" }).Arguments;
			// Spaces around the name and the value are trimmed, a repeated name keeps its last
			// value, and 9lives and -x are dropped.
			Assert.Equal(new Dictionary<string, string> { { "Engineer", "" }, { "Open", "b.injv" } }, args);
		}

		[Fact]
		public void BottleneckRunsTheFirstJobAtOnceAndOnlyTheNewestLater()
		{
			var ran = new List<int>();
			var done = new ManualResetEventSlim();
			var bottleneck = new Bottleneck(300);
			// The first job runs inside Do; the next two wait, and only the last of them, 3, runs
			// later, while Congested reports that a job is waiting.
			bottleneck.Do(() => ran.Add(1));
			Assert.Equal(new[] { 1 }, ran);
			bottleneck.Do(() => ran.Add(2));
			bottleneck.Do(() => { ran.Add(3); done.Set(); });
			Assert.True(bottleneck.Congested);
			Assert.True(done.Wait(10000));
			Assert.Equal(new[] { 1, 3 }, ran);
		}

		/// <summary>
		/// Rounds up to 1, 2 or 5 times a power of ten: 0.4 becomes 0.5, 0.12 becomes 0.2, 7
		/// becomes 10, and 10 stays 10.
		/// </summary>
		[Theory]
		[InlineData(0.4, 0.5)]
		[InlineData(0.12, 0.2)]
		[InlineData(7, 10)]
		[InlineData(10, 10)]
		public void HumanQuantCeilingRoundsUpTo125(double value, double ceiling)
		{
			Assert.Equal(ceiling, MyMath.HumanQuantCeiling(value), 12);
		}
	}
}
