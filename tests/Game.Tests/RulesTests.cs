/*
 * Unit tests checking that game rule and persistence code gives back what it was given: the battle
 * random stream, player stats, the key-value store, saved timers, replay moves, GZIP and LZMA
 * data, and the terminal's command dispatch. Most tests save an object, pass the result through
 * RoundTrip, load it into a fresh instance and compare it with the original. The culture test
 * restores the previous culture in a finally block.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using JsonFx.Json;
using UnityEngine;
using Xunit;

public class RulesTests
{
	/// <summary>
	/// Writes the save object to JSON text and parses it back, so the loader receives the plain
	/// values JsonFx produces rather than the objects that were saved.
	/// </summary>
	static object RoundTrip(object save)
	{
		return JsonReader.Deserialize(JsonWriter.Serialize(save));
	}

	/// <summary>
	/// Each of the 8 rounds first makes generalDraws calls on the general stream, then records one
	/// integer and one float from the battle stream, giving 16 values that should depend only on
	/// the seed.
	/// </summary>
	static List<double> BattleDraws(int seed, int generalDraws)
	{
		Util.SetGlobalRandomSeedForBattle(seed);
		List<double> draws = new List<double>();
		for (int i = 0; i < 8; i++)
		{
			for (int j = 0; j < generalDraws; j++)
				Util.RandomRange(0, 1000);
			draws.Add(Util.RandomRangeForBattle(0, 1000000));
			draws.Add(Util.RandomFloatBetweenForBattle(-1f, 1f));
		}
		return draws;
	}

	[Fact]
	public void BattleStreamRepeatsForItsSeedWhateverTheGeneralStreamDrew()
	{
		Util.InitPRNG();
		// Seed 7 must give the same values with 0 and 3 general draws per round, while seed 8 must
		// give different ones.
		Assert.Equal(BattleDraws(7, 0), BattleDraws(7, 3));
		Assert.NotEqual(BattleDraws(7, 0), BattleDraws(8, 0));
	}

	[Fact]
	public void PlayerStatsSurviveTheSaveAndTheReplayFormat()
	{
		Tag.StaticInit();
		StatsHelper stats = new StatsHelper(), save = new StatsHelper(), replay = new StatsHelper();
		stats.Set(TagEnum.GOLD, 1234567);
		// FOOD is only set non-persistently, so it reads back as 0 from the plain save and as 42
		// from the full save used for replays.
		stats.AddNonPersistent(TagEnum.FOOD, 42);
		save.LoadObject(RoundTrip(stats.GetSaveObject()));
		replay.LoadObject(RoundTrip(stats.GetFullSaveObject()));
		Assert.Equal((1234567, 0), (save.Get(TagEnum.GOLD), save.Get(TagEnum.FOOD)));
		Assert.Equal((1234567, 42), (replay.Get(TagEnum.GOLD), replay.GetNonPersistent(TagEnum.FOOD)));
	}

	[Fact]
	public void KeyValueStoreComesBackFromItsArrayOfRecords()
	{
		KeyValueStore store = new KeyValueStore(), back = new KeyValueStore();
		store.SetValue("wood", 12.5, true);
		store.SetValue("stone", 3, true);
		back.LoadObject(RoundTrip(store.GetSaveObject()));
		// The 3 stored as an integer must read back as 3.0.
		Assert.Equal((12.5, 3.0), (back.GetValue("wood"), back.GetValue("stone")));
	}

	[Fact]
	public void SavedTimersReadBackUnderACultureWithAnotherDecimalSeparator()
	{
		CultureInfo before = CultureInfo.CurrentCulture;
		try
		{
			CultureInfo.CurrentCulture = new CultureInfo("en-US");
			HuntableSpawnerHelper hunt = new HuntableSpawnerHelper(null), huntBack = new HuntableSpawnerHelper(null);
			hunt.LoadObject(new Dictionary<string, object> { { "m_lastSpawnTime", "1765000000.5" }, { "m_lastStagSpawnTime", "1765000100.25" }, { "m_stagRespawnTime", "1.5" } });
			TendHelper tend = new TendHelper(null), tendBack = new TendHelper(null);
			tend.SetLastSpeedupRequestTime(1765000000.5);
			object huntSave = RoundTrip(hunt.GetSaveObject()), tendSave = RoundTrip(tend.GetSaveObject());
			// The saves were written under en-US, which uses a point as decimal separator, and are
			// read under de-DE, which uses a comma.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			huntBack.LoadObject(huntSave);
			tendBack.LoadObject(tendSave);
			Assert.Equal(5400, huntBack.StagRespawnTime());
			// Saving the loaded helper again must reproduce the first saved form exactly.
			Assert.Equal(huntSave, huntBack.GetSaveObject());
			Assert.Equal(1765000000.5, tendBack.GetLastSpeedupRequestTime());
		}
		finally
		{
			CultureInfo.CurrentCulture = before;
		}
	}

	[Fact]
	public void ReplayMoveKeepsWholeFloatsAsDoubles()
	{
		SelectedObjectMoveReplayCommand move = new SelectedObjectMoveReplayCommand(), back = new SelectedObjectMoveReplayCommand();
		move.movePosition = new Vector3(3f, -2.5f, 7f);
		back.LoadObject(RoundTrip(move.GetSaveObject()));
		// The expected z is 0 rather than 7, so only x and y are carried through the replay save.
		Assert.Equal(new Vector3(3f, -2.5f, 0f), back.movePosition);
	}

	/// <summary>
	/// The numbers 0 to 2999 joined by commas, as UTF-8 bytes.
	/// </summary>
	static readonly byte[] Data = System.Text.Encoding.UTF8.GetBytes(string.Join(",", Enumerable.Range(0, 3000)));

	[Fact]
	public void GzipRoundTripsAndReadsStandardGzip()
	{
		Assert.Equal(Data, Util.DecompressGZIP(Util.CompressGZIP(Data)));
		MemoryStream ms = new MemoryStream();
		// leaveOpen is true so the stream can still be read once disposing the GZipStream has
		// written the end of the data.
		using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
			gz.Write(Data, 0, Data.Length);
		Assert.Equal(Data, Util.DecompressGZIP(ms.ToArray()));
	}

	[Fact]
	public void LzmaFileReadsBackAsFileAndAsBytes()
	{
		string dir = Directory.CreateTempSubdirectory().FullName;
		string raw = Path.Combine(dir, "raw"), packed = Path.Combine(dir, "lzma"), back = Path.Combine(dir, "back");
		File.WriteAllBytes(raw, Data);
		Util.CompressFileLZMA(raw, packed);
		Util.DecompressFileLZMA(packed, back);
		Assert.Equal(Data, File.ReadAllBytes(back));
		// Decompressing the packed file's bytes in memory must give the same data as the
		// file-to-file route.
		Assert.Equal(Data, Util.Decompress(File.ReadAllBytes(packed)));
		Directory.Delete(dir, true);
	}

	[Fact]
	public void TerminalRunsTheNamedHandlerWithItsArgsAndReportsUnknownNames()
	{
		GameObject go = new GameObject();
		Terminal terminal = go.AddComponent<Terminal>();
		go.AddComponent<TaskHelper>();
		terminal.outputLabel = new GameObject().AddComponent<UILabel>();
		terminal.ExecuteCommand("setCampaignResources all gold");
		terminal.ExecuteCommand("nosuch 1");
		// The output shows each command echoed after "> ", followed by its message in red markup.
		Assert.Equal(new[] { "> setCampaignResources all gold", "[FF0000]Incorrect params passed to add[-]", "> nosuch 1", "[FF0000]Unknown command: nosuch[-]" }, terminal.outputLabel.text.Split('\n'));
	}
}
