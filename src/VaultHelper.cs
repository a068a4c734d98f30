/*
 * Stores one resource type and an amount for a single vault entity, moving resources between the
 * player model and the vault. Deposit subtracts from the player and adds to the stored amount, and
 * Withdraw adds back as much as the player can take, keeping any remainder. The amount and deposit
 * time live in FuzzedInt and FuzzedLong values, read and written only through the shared static
 * coefficients. GetSaveObject and LoadObject persist all three fields as strings.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class VaultHelper
{
	private const int FAKE_RANDOM = 123456789;
	private const uint VAULT_XOR1 = 2733945814u;
	private const uint VAULT_XOR2 = 3923162021u;

	private EntityController ec;
	/// <summary>
	/// Every Get, Set and Add must pass vaultAmountCoefficients; the static coefficient fields are
	/// shared by all vault instances.
	/// </summary>
	private FuzzedInt m_storedAmount; //Amount of resource stored
	private TagEnum m_storedKey; // Type of resource stored
	private FuzzedLong m_depositTime; // timestamp for beginning of harvest;
	private GuitarPickController m_guitarPick;
	private bool m_hideDisabledPick;
	private bool m_hideGuitarPick;
	public VaultHelper(EntityController ec)
	{
		this.ec = ec;
		// The coefficient fields are declared below this constructor, but static initializers run
		// before any instance is built, so they are already set here.
		m_storedAmount = FuzzedInt.Create(ref vaultAmountCoefficients, 0);
		m_depositTime = FuzzedLong.Create(ref vaultTimeCoefficients, 0L);
	}

	private static FuzzingCoefficients vaultAmountCoefficients = new FuzzingCoefficients() { random = FAKE_RANDOM, xor1 = VAULT_XOR1, xor2 = VAULT_XOR2 };
	private static FuzzingCoefficients vaultTimeCoefficients = new FuzzingCoefficients() { random = FAKE_RANDOM, xor1 = VAULT_XOR1, xor2 = VAULT_XOR2 };

	public void Reset()
	{
		m_storedAmount.Set(ref vaultAmountCoefficients, 0);
		m_storedKey = TagEnum.NULL;
		m_hideDisabledPick = false;
		m_hideGuitarPick = false;
	}

	public void Deposit(TagEnum resourceKey, int resourceAmount)
	{
		// Totals are read before SimSubtract so the analytics event records the player's
		// pre-deposit amount.
		int oldResourceAmount = Main.GetInstance().pm.GetTotalStat(resourceKey);
		int maxResourceAmount = Main.GetInstance().pm.GetTotalMaxStat(resourceKey);
		Analytics.GetEvent<SpendEvent>(null).Deposit(ec, resourceKey, resourceAmount, oldResourceAmount, maxResourceAmount);
		
		// The key is overwritten on each deposit, while the amount accumulates through Add.
		m_storedKey = resourceKey;
		m_storedAmount.Add(ref vaultAmountCoefficients, resourceAmount);
		m_depositTime.Set(ref vaultTimeCoefficients, Convert.ToInt64(Main.getTime()));
		// The stored fields are updated first; the entity update and the player-state save follow.
		ec.pm.SimSubtract(resourceKey, resourceAmount);
		
		Main.GetInstance().UpdateEntity(ec);
		Main.GetInstance().SavePlayerState();
	}

	public void DoDoubleTapAction()
	{
		if (ec.IsUpgrading()) return;
		if (ec.IsResearching()) return;
		if (ec.GetLevel() < 1) return;
		WinMgr.GetInstance().ShowVaultWin(ec);
	}

	public void Withdraw()
	{
		// SimAdd returns what could not be added. Stored 1000 with remainder 200 logs 800
		// withdrawn and leaves 200 in the vault under the same key; a remainder below 1 empties
		// the vault and clears the key.
		int remainder = ec.pm.SimAdd(m_storedKey, m_storedAmount.Get(ref vaultAmountCoefficients));
		int totalResourceAmount = Main.GetInstance().pm.GetTotalStat(m_storedKey);
		int maxResourceAmount = Main.GetInstance().pm.GetTotalMaxStat(m_storedKey);
		Analytics.GetEvent<EarnEvent>(null).Withdraw(ec, m_storedKey, m_storedAmount.Get(ref vaultAmountCoefficients) - remainder, totalResourceAmount, maxResourceAmount);
		
		if (remainder < 1)
		{
			m_storedAmount.Set(ref vaultAmountCoefficients, 0);
			m_storedKey = TagEnum.NULL;
		}
		else
		{
			m_storedAmount.Set(ref vaultAmountCoefficients, remainder);
		}
		// The deposit time is cleared on every withdrawal, even a partial one.
		m_depositTime.Set(ref vaultTimeCoefficients, 0L);
		Main.GetInstance().UpdateEntity(ec);
		Main.GetInstance().SavePlayerState();
	}

	public TagEnum GetStoredKey()
	{
		return m_storedKey;
	}

	/// <summary>
	/// Any resource other than the stored one reads as 0, including when the vault is empty and the
	/// key is NULL.
	/// </summary>
	public int GetStoredAmount(TagEnum resourceKey)
	{
		if (resourceKey == m_storedKey)
			return m_storedAmount.Get(ref vaultAmountCoefficients);

		return 0;
	}
	
	public double GetDepositTime()
	{
		return Convert.ToDouble(m_depositTime.Get(ref vaultTimeCoefficients));
	}

	public void FillActionIconDataList(List<ActionIconData> actionIconDataList)
	{
		if (!ec.IsUpgrading())
		{
			ActionIconData data = new ActionIconData();
			data.id = "action_vault";
			data.title = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_vault");
			data.icon = "vaulticon";
			data.action = delegate {
				WinMgr.GetInstance().ShowVaultWin(ec);
			};

			actionIconDataList.Add(data);
		}
	}
	
	public void FillInfoBarDataList(List<InfoBarData> infoBarDataList)
	{
		string msg = "";
		// An amount below 1 shows the localized empty message; otherwise the delimited amount is
		// followed by the stored resource's text icon.
		if (m_storedAmount.Get(ref vaultAmountCoefficients) < 1)
		{
			msg = Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_empty");
		}
		else
		{
			msg = NumericFormatter.ToDelimitedString(m_storedAmount.Get(ref vaultAmountCoefficients)) + UIMarkup.GetResourceTextIcon(m_storedKey);
		}

		var data = new InfoBarData();
		data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_vault");
		data.title = msg;
		data.spriteId = "icon_action_vault";
		infoBarDataList.Add(data);
	}
	
	public void FillNextLevelDataList(List<InfoBarData> infoBarDataList)
	{
		int curAmount = ec.GetCurrentLevelAmount(TagEnum.vault_capacity);
		int nextAmount = ec.GetNextLevelAmount(TagEnum.vault_capacity);
		int maxAmount = ec.GetMaxLevelAmount(TagEnum.vault_capacity);

		InfoBarData data = new InfoBarData();
		data.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_vault");
		data.current = curAmount;
		data.max = maxAmount;
		data.title = NumericFormatter.ToDelimitedString(curAmount);
		// changedAmount stays unset when there is no next-level amount, so only current and max
		// are shown.
		if (nextAmount > 0)
			data.changedAmount = NumericFormatter.ToDelimitedString(nextAmount);
		data.spriteId = "icon_action_vault";
		
		infoBarDataList.Add(data);
	}

	public void FixedUpdate()
	{
	}

	private void EnsureGuitarPick()
	{
		return;
	}

	public void SetHideGuitarPick( bool yesno )
	{
		return;
	}
	
	public void SetHideDisabledPick(bool active)
	{
		return;
	}

	public bool CanHarvest()
	{
		return false;
	}
	
	public bool ShouldHarvestOnTap()
	{
		return false;
	}
	
	public void DoHarvest()
	{
		return;
	}
	/// <summary>
	/// Values are saved as strings, the key through Tag's string form; LoadObject expects exactly
	/// these keys and string types.
	/// </summary>
	public object GetSaveObject()
	{
		Dictionary<string, object> retDict = new Dictionary<string, object>();
		retDict["m_storedAmount"] = m_storedAmount.Get(ref vaultAmountCoefficients).ToString();
		retDict["m_storedKey"] = Tag.GetStringFromTag(m_storedKey);
		retDict["m_depositTime"] = m_depositTime.Get(ref vaultTimeCoefficients).ToString();
		
		return retDict;
	}
	
	public void LoadObject(object obj)
	{
		Dictionary<string, object> loadObj = obj as Dictionary<string, object>;
		m_storedAmount.Set(ref vaultAmountCoefficients, Int32.Parse((string)loadObj["m_storedAmount"]));
		m_storedKey = Tag.GetTagFromString((string)loadObj["m_storedKey"]);
		// The time is parsed as a double and converted with Convert.ToInt64, which rounds any
		// fractional seconds to the nearest whole number.
		double timeInSeconds = Convert.ToDouble((string)loadObj["m_depositTime"]);
		m_depositTime.Set(ref vaultTimeCoefficients, Convert.ToInt64(timeInSeconds));
	}
}
