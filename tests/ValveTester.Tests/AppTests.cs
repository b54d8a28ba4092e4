/*
 * Round-trips the program's session and options files through Store, reads the injector database
 * from a small CSV, and checks the language tables. Each file test writes the objects to a store,
 * saves and reloads it, and rebuilds the objects from the root node. It then compares every value
 * and checks that edits mark the loaded data dirty again.
 */
using System;
using System.IO;
using System.Linq;
using PrileVel;
using ValveTesterApp;
using Xunit;
using static PrileVel.Devices.ValveTester;

namespace ValveTester.Tests
{
	/// <summary>
	/// The program's files, written and read as MainWindow does it.
	/// </summary>
	public class AppTests
	{
		/// <summary>
		/// Saves to a temporary file and reads it back; finally deletes the file even when saving
		/// or loading throws.
		/// </summary>
		private static Store.Node SaveAndLoad(Store store)
		{
			string file = Path.GetTempFileName();
			try
			{
				store.Save(file);
				return Store.Load(file).Root;
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void SessionFileReadsBackClean()
		{
			var date = new DateTime(2026, 12, 14, 10, 30, 0);
			var session = new SessionData(null) { InjectorNumber = "0445110183", InjectorType = InjectorTypeEnum.CRI2_18, CustomerInfo = "Garage 7" };
			session.Injectors.Add(new InjectorData(null)
			{
				Position = "1", Info = "left bank",
				LRTestResult = new LRTestResult { L = 0.000215, R = 0.52, Date = date, Success = true },
			});
			session.Injectors.Add(new InjectorData(null)
			{
				Position = "2",
				OnOffTestResult = new OnOffTestResult { OnCurrent = 1.2, OffCurrent = 0.8, Gap = 41.5, Date = date, Success = false },
			});
			var store = new Store("ValveTester.Session");
			session.ToStore(store.Root);

			Store.Node root = SaveAndLoad(store);
			Assert.Equal("ValveTester.Session", root.Name);
			var loaded = new SessionData(root);
			Assert.False(loaded.IsDirty);
			Assert.Equal(("0445110183", InjectorTypeEnum.CRI2_18, "Garage 7"), (loaded.InjectorNumber, loaded.InjectorType, loaded.CustomerInfo));
			Assert.Equal(2, loaded.Injectors.Count);
			var first = loaded.Injectors[0];
			Assert.Equal(("1", "left bank"), (first.Position, first.Info));
			Assert.Equal((0.000215, 0.52, date, true), (first.LRTestResult.L, first.LRTestResult.R, first.LRTestResult.Date, first.LRTestResult.Success));
			// The first injector has no gap result stored, yet the test expects a result object
			// with a null date rather than null.
			Assert.Null(first.OnOffTestResult.Date);
			var gap = loaded.Injectors[1].OnOffTestResult;
			Assert.Equal((1.2, 0.8, 41.5, date, false), (gap.OnCurrent, gap.OffCurrent, gap.Gap, gap.Date, gap.Success));
			Assert.Null(loaded.Injectors[1].Info);

			// Adding an injector and editing one already in the list must each mark the session
			// dirty again.
			loaded.Injectors.Add(new InjectorData(null) { Position = "3" });
			Assert.True(loaded.IsDirty);
			loaded.IsDirty = false;
			loaded.Injectors[0].Info = "right bank";
			Assert.True(loaded.IsDirty);
		}

		[Fact]
		public void OptionsFileReadsBackClean()
		{
			var options = new Options(null) { SerialPort = "COM4", Language = "UA", AutoConnect = false };
			options.Update.Period = UpdateOptions.PeriodEnum.Monthly;
			options.Report.ServiceLogoPath = @"C:\logo.png";
			var store = new Store(App.Name);
			options.ToStore(store.Root);
			// Clearing the options' flag must also clear the nested update options' flag, which
			// the next assert checks.
			options.IsDirty = false;
			Assert.False(options.Update.IsDirty);

			Store.Node root = SaveAndLoad(store);
			Assert.Equal(App.Name, root.Name);
			var loaded = new Options(root);
			Assert.False(loaded.IsDirty);
			Assert.Equal(("COM4", "UA", false, UpdateOptions.PeriodEnum.Monthly, null, @"C:\logo.png"),
				(loaded.SerialPort, loaded.Language, loaded.AutoConnect, loaded.Update.Period, loaded.Update.LastCheck, loaded.Report.ServiceLogoPath));
			Assert.Equal(UpdateOptions.PeriodEnum.Weekly, new Options(null).Update.Period);

			// A change inside the nested update options marks the whole options object dirty.
			loaded.Update.LastCheck = DateTime.Now;
			Assert.True(loaded.IsDirty);
		}

		[Fact]
		public void DBReadsRowsAsItsCommentsSay()
		{
			string file = Path.GetTempFileName();
			File.WriteAllLines(file, new[]
			{
				"Number;Type;L;R;OnCurrent;OffCurrent;Gap;GapTolerance",
				"0445110183;6;250;0.45;1.2;0.8;40;5",
				"a1;;x;;2.5",
				"big;300",
			});
			var db = new DB(file);
			File.Delete(file);

			// The header line gives no entry, so four lines yield three injectors.
			Assert.Equal(3, db.Injectors.Length);
			var full = db.Search("0445110183");
			Assert.Equal((InjectorTypeEnum?)InjectorTypeEnum.CRI2_18, full.Type);
			// The L column's 250 comes back as 0.25, a thousandth of the figure in the file.
			Assert.Equal((0.25, 0.45, 1.2, 0.8, 40.0, 5.0), (full.L.Value, full.R.Value, full.OnCurrent.Value, full.OffCurrent.Value, full.Gap.Value, full.GapTolerance.Value));
			Assert.Equal("CRI2-18", full.TypeString);

			// Search matches numbers without regard to case, and returns the same object that
			// Injectors holds.
			var blanks = db.Search("A1");
			Assert.Same(db.Injectors[1], blanks);
			// Empty and unparsable fields become null, and so do the short row's missing trailing
			// fields.
			Assert.Equal(new double?[] { null, null, 2.5, null, null, null }, new[] { blanks.L, blanks.R, blanks.OnCurrent, blanks.OffCurrent, blanks.Gap, blanks.GapTolerance });
			Assert.Null(blanks.Type);
			Assert.Null(blanks.TypeString);

			// 300 keeps its low byte, 44.
			Assert.Equal((InjectorTypeEnum?)44, db.Search("BIG").Type);
			// An unknown number returns null rather than throwing.
			Assert.Null(db.Search("none"));
		}

		[Fact]
		public void LanguageTablesHoldTheSameKeys()
		{
			var lang = new ValveTesterApp.Lang();
			Assert.Equal("EN", lang.Current);
			var keys = lang.Words.Keys.OrderBy(k => k).ToList();
			// Every other table, including the one named *, must carry exactly the English keys.
			foreach (string name in new[] { "UA", "RU", "*" })
			{
				lang.Current = name;
				Assert.Equal(keys, lang.Words.Keys.OrderBy(k => k));
			}
			Assert.Matches(@"^\d{4}$", lang.Words["Culture"]);
		}
	}
}
