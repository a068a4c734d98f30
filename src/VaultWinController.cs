/*
 * Runs the vault window, in which the player puts one resource, food or gold, into an entity's
 * vault and takes it back out after a wait. Init wires the three buttons once, and Show must then
 * bind the entity before any click, refresh or timer tick, because each of them reads ec. Deposits
 * always fill the vault to capacity, and the vault may hold only one kind at a time. Withdrawal is
 * free once the timer has run out; before that it costs gems. Update keeps the countdown ticking
 * while the label is visible, and OnEnable and OnDisable register the window with WinMgr.
 */
using UnityEngine;

public class VaultWinController : MonoBehaviour
{		
	public GameObject closeButton;
	public GameObject depositFoodButton;
	public GameObject depositGoldButton;
	public GameObject withdrawButton;
	public UILabel vaultFullLabel;
	public UILabel foodDepositValueLabel;
	public UILabel foodDepositTitleLabel;
	public UILabel goldDepositValueLabel;
	public UILabel goldDepositTitleLabel;
	public UILabel contentsLabel;
	public UISprite withdrawBackSprite;
	public UILabel withdrawAvailableLabel;
	public UILabel withdrawTitleLabel;
	public UILabel titleLabel;
	public UILabel vaultBodyLabel;
	public UILabel contentsTitleLabel;

	/// <summary>
	/// Set only by Show. Every handler and refresh dereferences it.
	/// </summary>
	private EntityController ec;

	public void Init()
	{
		WinMgr.ModalInitHelper(gameObject, closeButton);
		
		// AddComponent adds a new InputHandler on every call, so Init is meant to run once per
		// window.
		InputHandler depositFoodInputHandler = depositFoodButton.AddComponent("InputHandler") as InputHandler;
		depositFoodInputHandler.OnClickEventCallback += delegate()
		{
			// Check Available Amount For Deposit
			int storedAmount = ec.GetStoredAmount(TagEnum.FOOD);
			int capacity = ec.GetStats().Get(TagEnum.vault_capacity);
			// A deposit always tops the vault up to capacity. With capacity 1000 and 300 stored,
			// 700 is required.
			int availableFoodToDeposit = capacity - storedAmount;

			if(CanDepositFood() && ec.pm.GetTotalStat(TagEnum.FOOD) >= availableFoodToDeposit)
			{
				DepositFood();
			}
			else if(CanDepositFood() && ec.pm.GetTotalStat(TagEnum.FOOD) < availableFoodToDeposit)
			{
				// A shortfall is offered for purchase. For example, holding 500 of the 700 needed
				// offers 200. DepositFood runs only from the popup's completion callback, and it
				// recomputes the amount at that time.
				int neededResourceForDeposit = availableFoodToDeposit - ec.pm.GetTotalStat(TagEnum.FOOD);
				
				WinMgr.GetInstance().ShowResourceBuyPopup(neededResourceForDeposit, TagEnum.FOOD, "vault", ec.name, ec.GetLevel()+1, () =>
				{
					DepositFood();
				});
			}
		};

		InputHandler depositGoldInputHandler = depositGoldButton.AddComponent("InputHandler") as InputHandler;
		depositGoldInputHandler.OnClickEventCallback += delegate()
		{
			// Check Available Amount For Deposit
			int storedAmount = ec.GetStoredAmount(TagEnum.GOLD);
			
			int capacity = ec.GetStats().Get(TagEnum.vault_capacity);
			int availableGoldToDeposit = capacity - storedAmount;

			// Gold follows the same rules as food. When CanDepositGold is false, the click does
			// nothing.
			if(CanDepositGold() && ec.pm.GetTotalStat(TagEnum.GOLD) >= availableGoldToDeposit)
			{
				DepositGold();
			}
			else if(CanDepositGold() && ec.pm.GetTotalStat(TagEnum.GOLD) < availableGoldToDeposit)
			{
				int neededResourceForDeposit = availableGoldToDeposit - ec.pm.GetTotalStat(TagEnum.GOLD);
				
				WinMgr.GetInstance().ShowResourceBuyPopup(neededResourceForDeposit, TagEnum.GOLD, "vault", ec.name, ec.GetLevel ()+1, () =>
				{
					DepositGold();
				});
			}
		};

		InputHandler withdrawInputHandler = withdrawButton.AddComponent("InputHandler") as InputHandler;
		withdrawInputHandler.OnClickEventCallback += delegate()
		{
			// At most one kind is stored, so summing both gives the vault's contents.
			int storedAmount = ec.GetStoredAmount(TagEnum.FOOD) + ec.GetStoredAmount(TagEnum.GOLD);
			if(storedAmount > 0)
			{
				double depositTime = ec.GetDepositTime();
				double waitTime = ec.GetStats().Get(TagEnum.vault_withdrawal_time);
				// Deposit time plus wait time gives the unlock moment. With deposit at 100, a 3600
				// wait and now at 1000, 2700 is left.
				double timeLeft = (depositTime + waitTime) - Main.getTime();
				
				int gemsToBuyout = BuyoutCalculator.ConvertTimeToGems(timeLeft, true);
				
				// Withdrawal is free when the timer has elapsed or the buyout rounds to less than
				// one gem.
				if(timeLeft <= 0 || gemsToBuyout < 1)	
				{
					ec.Withdraw();

					UpdateUI();
				}
				else
				{
					string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_withdraw_now");
					string body = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_withdraw_task"), NumericFormatter.ToDelimitedString(gemsToBuyout), UIMarkup.gemsIcon);
					
					// On confirmation, EarlyWithdrawal recomputes the price, so the charge
					// reflects the time of the click, not the time the popup opened.
					WinMgr.GetInstance().ShowYesNoPopup(title, body, () => 
                    {
                        EarlyWithdrawal();
                    });
				}
			}
			else
			{
				GlobalMessage.Add(Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_empty_message"));
			}
		};
		
		// Fixed localized titles. UpdateUI later overwrites withdrawTitleLabel with the gem price
		// or the plain title.
		titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_vault");
		contentsTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_contents_title");
		withdrawTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_withdraw_button");
		
		vaultFullLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_full_label");
	}

	/// <summary>
	/// Does not check the player's food itself. Callers either verified the amount or completed a
	/// purchase first.
	/// </summary>
	void DepositFood()
	{
		int storedAmount = ec.GetStoredAmount(TagEnum.FOOD);
		
		int capacity = ec.GetStats().Get(TagEnum.vault_capacity);
		int amountToDeposit = capacity - storedAmount;
		
		ec.Deposit(TagEnum.FOOD, amountToDeposit);
		
		UpdateUI();
	}

	void DepositGold()
	{
		int storedAmount = ec.GetStoredAmount(TagEnum.GOLD);
		
		int capacity = ec.GetStats().Get(TagEnum.vault_capacity);
		int amountToDeposit = capacity - storedAmount;
		
		ec.Deposit(TagEnum.GOLD, amountToDeposit);
		
		UpdateUI();
	}

	/// <summary>
	/// Confirms a paid early withdrawal. It recomputes the gem price and compares it with the
	/// player's gems, and shows NotEnoughCrowns if the player is short. Otherwise it logs the
	/// spend, subtracts the gems, withdraws and refreshes. The analytics event receives the gem
	/// balance from before the subtraction.
	/// </summary>
	void EarlyWithdrawal()
	{
		double depositTime = ec.GetDepositTime();
		double waitTime = ec.GetStats().Get(TagEnum.vault_withdrawal_time);
		double timeLeft = (depositTime + waitTime) - Main.getTime();
		
		int gemsToBuyout = BuyoutCalculator.ConvertTimeToGems(timeLeft, true);
		int gems = ec.pm.GetTotalStat(TagEnum.GEMS);
		
		if(gemsToBuyout > gems)
		{
			WinMgr.GetInstance().NotEnoughCrowns();
		}
		else
		{
			int storedAmount = ec.GetStoredAmount(TagEnum.FOOD) + ec.GetStoredAmount(TagEnum.GOLD);
			TagEnum key = ec.GetStoredKey();
			Analytics.Platform.SpendEvent("withdraw", "vault", Tag.GetStringFromTag(key), TagEnum.GEMS, gemsToBuyout, Tag.GetStringFromTag(ec.entityId), ec.GetLevel(), storedAmount, gems, 0);
			
			ec.pm.SimSubtract(TagEnum.GEMS, gemsToBuyout);
			
			ec.Withdraw();
			
			UpdateUI();
		}
	}

	/// <summary>
	/// Must be called before UpdateUI, Update or any button click, because all of them read ec.
	/// </summary>
	public void Show(EntityController ec)
	{
		this.ec = ec;

		UpdateUI();
	}

	/// <summary>
	/// Runs every frame, but only while UpdateUI has left the countdown label active.
	/// </summary>
	public void Update()
	{
		if(withdrawAvailableLabel.gameObject.activeSelf)
		{
			UpdateWithdrawTimer();
		}
	}

	/// <summary>
	/// Rebuilds the whole window from the entity's stored amounts, capacity and deposit time.
	/// Deposit actions and withdrawals call it after each change.
	/// </summary>
	public void UpdateUI()
	{
		// Values
		int food = ec.GetStoredAmount(TagEnum.FOOD);
		int gold = ec.GetStoredAmount(TagEnum.GOLD);
		
		int capacity = ec.GetStats().Get(TagEnum.vault_capacity);
		int foodToDeposit = capacity - food;
		int goldToDeposit = capacity - gold;

		double depositTime = ec.GetDepositTime();
		double waitTime = ec.GetStats().Get(TagEnum.vault_withdrawal_time);

		// Body Text
		vaultBodyLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_body"), UIMarkup.GetTimeString(waitTime));

		// Left Box

		if(!CanDepositFood() && !CanDepositGold())
		{
			// Both checks fail when the single stored kind is already at capacity, so only the
			// full label shows.
			depositFoodButton.SetActive(false);
			depositGoldButton.SetActive(false);
			vaultFullLabel.gameObject.SetActive(true);
		}
		else
		{
			// Food
			depositFoodButton.SetActive(false);
			depositGoldButton.SetActive(false);
			
			if(CanDepositFood())
			{
				depositFoodButton.SetActive(true);
				
				// Deposit Value
				string foodValueString = string.Empty;
				
				// Check if player have enought food or gold
				if(ec.pm.GetTotalStat(TagEnum.FOOD) < foodToDeposit)
				{ 
					// Red means the player cannot cover the amount, and clicking will open the buy
					// popup.
					foodValueString = UIMarkup.errorColor + NumericFormatter.ToDelimitedString(foodToDeposit) + UIMarkup.endMarkup + UIMarkup.foodIcon;
				}
				else
				{
					foodValueString = NumericFormatter.ToDelimitedString(foodToDeposit) + UIMarkup.foodIcon;
				}
				
				foodDepositTitleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_deposit"), string.Empty);
				foodDepositValueLabel.text = foodValueString;
			}
			
			// Gold
			if(CanDepositGold())
			{
				depositGoldButton.SetActive(true);
				
				// Deposit Value
				string goldValueString = string.Empty;
				
				// Check if player have enought food or gold
				if(ec.pm.GetTotalStat(TagEnum.GOLD) < goldToDeposit)
				{
					goldValueString = UIMarkup.errorColor + NumericFormatter.ToDelimitedString(goldToDeposit) + UIMarkup.endMarkup + UIMarkup.goldIcon;
				}
				else
				{
					goldValueString = NumericFormatter.ToDelimitedString(goldToDeposit) + UIMarkup.goldIcon;
				}
				
				goldDepositTitleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_deposit"), string.Empty);
				goldDepositValueLabel.text = goldValueString;
			}
			
			vaultFullLabel.gameObject.SetActive(false);
		}
		
		// Right Box
		// Vault Contents Label
		if(food > 0)
		{
			// Food is checked first. The deposit rules keep at most one of the two above zero.
			contentsLabel.text = NumericFormatter.ToDelimitedString(food) + UIMarkup.foodIcon;
		}
		else if(gold > 0)
		{
			contentsLabel.text = NumericFormatter.ToDelimitedString(gold) + UIMarkup.goldIcon;
		}
		else
		{
			contentsLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_empty");
		}

		// Withdraw Button
		if(food > 0 || gold > 0)
		{
			// Available Box
			double timeLeft = (depositTime + waitTime) - Main.getTime();
			
			int gemsToBuyout = BuyoutCalculator.ConvertTimeToGems(timeLeft, true);

			// Same condition as the withdraw click uses: the gem price shows only when a paid
			// buyout would be asked for.
			if(timeLeft > 0 && gemsToBuyout > 0)
			{
				withdrawTitleLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_withdraw_now_button"),
				                                        NumericFormatter.ToDelimitedString(gemsToBuyout), UIMarkup.gemsIcon);

				withdrawAvailableLabel.gameObject.SetActive(true);

				withdrawAvailableLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_withdraw"), UIMarkup.GetTimeString(timeLeft));
			}
			else
			{
				withdrawTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_withdraw_button");

				withdrawAvailableLabel.gameObject.SetActive(false);
			}

			// Button Sprite
			withdrawBackSprite.spriteName = "ButtonGreen";

			withdrawButton.GetComponent<UIButton>().normalSprite = "ButtonGreen";
			withdrawButton.GetComponent<UIButton>().pressedSprite = "ButtonGreenDOWN";
			
			// Button Title
			withdrawTitleLabel.color = new Color(1, 1, 1);
		}
		else
		{
			// An empty vault gets the greyed, dead-looking button. Clicking it only posts the
			// empty message.
			withdrawTitleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_withdraw_button");
			
			withdrawBackSprite.spriteName = "ButtonDEAD";

			withdrawButton.GetComponent<UIButton>().normalSprite = "ButtonDEAD";
			withdrawButton.GetComponent<UIButton>().pressedSprite = "ButtonDEAD";

			withdrawTitleLabel.color = new Color(.75f, .75f, .75f);
		}
	}

	/// <summary>
	/// Updates the countdown text each frame. At zero it hides the label, which stops Update
	/// calling this method. The title keeps the gem price until the next UpdateUI.
	/// </summary>
	public void UpdateWithdrawTimer()
	{
		double depositTime = ec.GetDepositTime();
		double waitTime = ec.GetStats().Get(TagEnum.vault_withdrawal_time);
		double timeLeft = (depositTime + waitTime) - Main.getTime();
		
		if(timeLeft > 0)
		{
			withdrawAvailableLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("vault_withdraw"), UIMarkup.GetTimeString(timeLeft));
		}
		else
		{
			withdrawAvailableLabel.gameObject.SetActive(false);

			withdrawTitleLabel.alpha = 1f;
			withdrawBackSprite.alpha = 1f;
		}
	}

	/// <summary>
	/// True only when no gold is stored and food is below capacity. With capacity 1000, food at
	/// 1000 gives false, and any gold stored gives false.
	/// </summary>
	bool CanDepositFood()
	{
		// Food Variables
		int storedFoodAmount = ec.GetStoredAmount(TagEnum.FOOD);
		int storedGoldAmount = ec.GetStoredAmount(TagEnum.GOLD);
		
		int currentCapacity = ec.GetStats().Get(TagEnum.vault_capacity);
		int availableCapacity = currentCapacity - storedFoodAmount;
		
		return (storedGoldAmount < 1 && availableCapacity > 0);
	}

	/// <summary>
	/// Mirrors CanDepositFood with the two resources swapped.
	/// </summary>
	bool CanDepositGold()
	{
		// Gold Variables
		int storedFoodAmount = ec.GetStoredAmount(TagEnum.FOOD);
		int storedGoldAmount = ec.GetStoredAmount(TagEnum.GOLD);
		
		int currentCapacity = ec.GetStats().Get(TagEnum.vault_capacity);
		int availableCapacity = currentCapacity - storedGoldAmount;

		return (storedFoodAmount < 1 && availableCapacity > 0);
	}

	/// <summary>
	/// Registers the window with WinMgr while it is enabled. OnDisable removes it again.
	/// </summary>
	void OnEnable()
	{
		WinMgr.GetInstance().AddOpenedWindow(this.gameObject);
	}

	void OnDisable()
	{
		WinMgr.GetInstance().RemoveOpenedWindow(this.gameObject);
	}
}
