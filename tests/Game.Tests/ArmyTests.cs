using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using LocalServer;
using Xunit;

// The army and economy jobs, each driven as a user drives it from the logged-in start.
public class ArmyTests : GameTest
{
	// The only player's saved world object of that entity, as the server stand-in keeps it.
	string SavedObject(string entity)
	{
		// Single throws unless exactly one such object is stored, so a duplicated building fails
		// here instead of the wrong copy being read.
		return StoredObjects(1, entity).Single().ToJsonString();
	}

	[Fact]
	public void TrainingFillsTheBarracksAndARemovedTroopLeavesTheQueue()
	{
		using (GameRun game = NewPlayer())
		{
			game.Tap("barracks");
			game.Do("click action_train", "wait 1", "click soldier_slot/soldier", "click archer_slot/archer", "wait 0.5");
			string queued = game.Screen();
			Assert.Contains("After training: 7/20", queued);
			// Two remove buttons, one per queued troop: the soldier and the archer.
			Assert.Equal(2, Regex.Matches(queued, "QueueSlot\\(Clone\\)/RemoveButton").Count);
			// The archer is the second in the queue: its slot is the first in the grid.
			game.Do("click QueueSlot(Clone)/RemoveButton#1", "wait 0.5");
			// Removing the archer lowers the count from 7 to 6, so an archer takes one housing
			// space.
			Assert.Contains("After training: 6/20", game.Screen());
			game.WaitFor(s => Regex.IsMatch(s, "DisplayTroopsSlot\\(Clone\\)/CountLabel#1 \"\\[x\\]4\""), 20);
			game.Do("click TrainTroopsWin/CloseButton", "wait 2");
			// An error the game logs can leave the screen as expected, so each run also checks the
			// log.
			Assert.DoesNotContain("Exception:", game.Log);
		}
		// The soldier finished training and is kept with count 1, while the removed archer leaves
		// no bucket behind.
		Assert.Contains("\"troopContainerHelper\":[{\"type\":\"soldier\",\"count\":\"1\"}]", SavedObject("barracks"));
		Assert.Contains("\"m_troopBuckets\":[]", SavedObject("barracks"));
	}

	[Fact]
	public void TheInfoWindowOfATroopShowsItsStats()
	{
		using (GameRun game = NewPlayer())
		{
			game.Tap("barracks");
			game.Do("click action_train", "wait 1", "click archer_slot/InfoButton", "wait 1");
			string info = game.Screen();
			Assert.Contains("InfoWin/TitleLabel \"Archer\"", info);
			Assert.Contains("InfoWin/DescriptionLabel \"Archers shoot from behind the lines.\"", info);
			Assert.Contains("\"Housing space\"", info);
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void TheArmoryResearchesOneTroopAtATimeAndRaisesItsLevel()
	{
		using (GameRun game = NewPlayer())
		{
			game.Tap("armory");
			game.Do("click action_research", "wait 1", "click ScrollView/Grid/soldier", "wait 1", "click UpgradeWin/ButtonGrid/UpgradeButton", "wait 0.5");
			Assert.Contains("Researching Soldier", game.Screen());
			// A second research while the soldier's runs is refused with the Busy window.
			game.Do("click ScrollView/Grid/archer", "wait 1", "click UpgradeWin/ButtonGrid/UpgradeButton", "wait 0.5");
			Assert.Contains("OkCloseWin/TitleLabel \"Busy\"", game.Screen());
			game.WaitFor(s => s.Contains("InfoWin/TitleLabel \"Soldier\""), 20);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		string model = Stored(1, "Model");
		// Only the soldier research ran, so the soldier reached level 2 and the archer stays at 1.
		Assert.Contains("\"soldier_level\":2", model);
		Assert.Contains("\"archer_level\":1", model);
	}

	[Fact]
	public void TheTempleBrewsSpellsUpToItsCapacity()
	{
		using (GameRun game = NewPlayer())
		{
			game.Tap("spell_factory");
			// The spells icon has no id, so its button has an empty name.
			game.Do("click ActionIconWin/Grid/", "wait 1", "click trade_heal/trade_heal", "click trade_heal/trade_heal", "click trade_heal/trade_heal", "wait 0.3");
			string full = game.Screen();
			// The third heal hits the limit: the queue holds two, the capacity.
			Assert.Contains("You have reached the limit.", full);
			Assert.Contains("QueueSlot(Clone)/AmountLabel \"x2\"", full);
			game.Do("click QueueSlot(Clone)/RemoveButton", "wait 0.3");
			// Removing one queued spell frees a place: 1 of 2.
			Assert.Contains("Spell capacity: 1/2", game.Screen());
			game.WaitFor(s => s.Contains("DisplayTroopsSlot(Clone)/CountLabel#3 \"[x]1\""), 15);
			game.Do("click TrainSpellsWin/CloseButton", "wait 1");
			Assert.DoesNotContain("Exception:", game.Log);
		}
		string model = Stored(1, "Model");
		// One heal was brewed; the removed one never reaches the inventory.
		Assert.Contains("\"m_spellInventory\":{\"trade_heal\":1}", model);
	}

	[Fact]
	public void TheCastleTrainsAndActivatesAnUnlockedGeneral()
	{
		using (GameRun game = NewPlayer())
		{
			game.Tap("fort");
			game.Do("click action_generals", "wait 1");
			// Cleopatra is locked behind a level-2 Castle, so Alexander is the general bought.
			Assert.Contains("general_cleopatra/ReqLabel \"Needs level 2 Castle\"", game.Screen());
			game.Do("click general_alexander/Animation/BuyButton");
			game.WaitFor(s => s.Contains("SubTitleLabel \"Alexander is active\""), 15);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		// The general is kept as a troop of the fort, count 1.
		Assert.Contains("\"troopContainerHelper\":[{\"type\":\"general_alexander\",\"count\":\"1\"}]", SavedObject("fort"));
	}

	[Fact]
	public void TheLibraryResearchesATechAndOpensItsNextLevel()
	{
		using (GameRun game = NewPlayer())
		{
			game.Tap("library");
			game.Do("click action_research", "wait 1", "click m_toughness/ResearchButton", "wait 0.5", "click OkPurchaseWin/PurchaseButton", "wait 0.5");
			string researching = game.Screen();
			Assert.Contains("Researching [fffcd5]Toughness I", researching);
			// One research at a time: the other track offers no research button meanwhile.
			Assert.DoesNotContain("e_drill/ResearchButton", researching);
			// The finish button ends the research at once, and the track then offers its next
			// level.
			game.Do("click m_toughness/FinishButton", "wait 1");
			Assert.Contains("m_toughness/TitleLabel \"Toughness II\"", game.Screen());
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Assert.Contains("\"m_researchedTechs\":[{\"id\":\"m_toughness\"}]", SavedObject("library"));
	}

	[Fact]
	public void TheTradingPostTradesGoodsThePlayerHolds()
	{
		using (GameRun game = NewPlayer())
		{
			game.Do("click InventoryButton", "wait 1");
			Assert.Contains("ItemCell(Clone)/AmountLabel#1 \"4\"", game.Screen());
			// A second click on the inventory button closes it, so the tap on the temple reaches
			// the world.
			game.Do("click InventoryButton");
			game.Tap("temple");
			game.Do("click action_blessings", "wait 1", "click TradeInButton#2", "wait 1");
			// Trade #2 needs more goods than the player holds; #1 is the one that goes through.
			Assert.Contains("OkCancelWin/TitleLabel \"Not enough goods\"", game.Screen());
			game.Do("click OkCancelWin/CancelButton", "click TradeInButton#1", "wait 1");
			Assert.Contains("CurGoldAmount \"3,500\"", game.Screen());
			Assert.DoesNotContain("Exception:", game.Log);
		}
		string model = Stored(1, "Model");
		Assert.Contains("\"collectible_type1\":2", model);
	}

	[Fact]
	public void TheMercenaryCampHiresMercenariesUpToItsCap()
	{
		using (GameRun game = NewPlayer())
		{
			game.Tap("mercenary_camp");
			game.Do("click action_recruit", "wait 1", "click mr_soldiers/TradeInButton", "wait 1");
			// The hired soldiers fill 2 of the cap of 4, and the archers need more room than the 2
			// left.
			Assert.Contains("CapLabel \"Mercenary army cap: 2/4\"", game.Screen());
			game.Do("click mr_archers/TradeInButton", "wait 0.5");
			Assert.Contains("No room for Hired archers.", game.Screen());
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Assert.Contains("\"troopContainerHelper\":[{\"type\":\"merc_bronze_soldier\",\"count\":\"2\"}]", SavedObject("mercenary_camp"));
	}

	[Fact]
	public void InALaterAgeTheInfoWindowsOfTheTownOpen()
	{
		int id = CreatePlayer();
		// The age is stored before the run starts, so the town loads already in age 3.
		SetStoredAge(id, 3);
		using (GameRun game = HomeInThirdAge(id))
		{
			game.Tap("town_hall");
			game.Do("click action_info", "wait 1");
			Assert.Contains("InfoWin/TitleLabel \"Town Hall\"", game.Screen());
			game.Do("click InfoWin/CloseButton", "wait 1");
			game.Tap("GoldMine");
			game.Do("click action_info", "wait 1");
			Assert.Contains("InfoWin/TitleLabel \"Gold mine\"", game.Screen());
			game.Do("click InfoWin/CloseButton", "wait 1");
			game.Tap("barracks");
			game.Do("click action_info", "wait 1");
			Assert.Contains("InfoWin/TroopsWin/TroopScroll/Grid/TroopSlot(Clone)/AmountLabel#1 \"3\"", game.Screen());
			Assert.DoesNotContain("Exception:", game.Log);
		}
	}

	[Fact]
	public void ABlessingFromTheTradingPostIsPlacedInTheTownOnceAtATime()
	{
		int id;
		using (GameRun game = NewPlayer(out id))
		{
			game.Tap("temple");
			game.Do("click action_blessings", "wait 1", "click TradeInButton#3", "wait 1", "click ConfirmButton", "wait 1");
			Assert.Contains("You received Blessing of harvest.", game.Screen());
			game.Tap("temple");
			game.Do("click action_blessings", "wait 1");
			string active = game.Screen();
			Assert.Contains("Grid/1/ReqLabel#3 \"Active\"", active);
			// The blessing lasts an hour: its timer starts at 59 minutes and some seconds.
			Assert.Contains("DisplayBlessingsWin/Grid/BlessingSlot(Clone)/TimerLabel \"59m", active);
			game.Do("click TradeInButton#3", "wait 0.5");
			Assert.Contains("Blessing of harvest is already active.", game.Screen());
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Assert.Contains("\"boostHelper\":{\"m_startTime\"", SavedObject("boost_harvest_time"));
		Assert.Contains("\"collectible_type1\":3", Stored(id, "Model"));
		// In a fresh run the town still holds exactly one blessing: it outlives a reload, and the
		// refused second trade placed none.
		using (GameRun game = Home(id))
			Assert.Equal(1, GameRun.InWorld(game.Screen(), "boost_harvest_time"));
	}

	[Fact]
	public void AStorehouseOfTheIronAgeListsTheGoodsItHoldsRoomFor()
	{
		int id = CreatePlayer();
		SetStoredAge(id, 3);
		using (GameRun game = HomeInThirdAge(id))
		{
			game.Do("click MarketButton", "wait 1", "click CategoriesWin/economy", "wait 1", "click UIGrid/trade_good_storage", "wait 1", "click ConfirmButton", "wait 8");
			game.Tap("trade_good_storage");
			game.Do("click action_info", "wait 1");
			string info = game.Screen();
			Assert.Contains("SoloInfoBar(Clone)/SubtitleLabel#2 \"Spices\"", info);
			Assert.Contains("SoloInfoBar(Clone)/TitleLabel#2 \"4 / 50\"", info);
			Assert.DoesNotContain("Exception:", game.Log);
		}
		Assert.Contains("\"level\":1", StoredObjects(id, "trade_good_storage").Single().ToJsonString());
		// A new run shows the storehouse raised the inventory cap to 50 and offers an upgrade.
		using (GameRun game = Home(id))
		{
			game.Do("click InventoryButton", "wait 1");
			string inventory = game.Screen();
			Assert.Contains("\"Max: 50\"", inventory);
			Assert.Contains("InventoryWin/IncreaseLabel \"Upgrade\"", inventory);
		}
	}
}
