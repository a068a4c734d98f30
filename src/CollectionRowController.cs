/*
 * Drives one row of a trade or mercenary list. The row shows a recipe's title, reward icon, cost
 * and lock state, and handles its trade-in and info buttons. Either Init overload stores the
 * building, recipe and owning window, then attaches the click handlers. UpdateUI recomputes every
 * visual from the player's stats and active boosts each time it runs. A trade-in click either
 * starts the recipe delivery or explains why it cannot, and may offer to pay GEMS for missing
 * goods through BuyThroughGoods. The info button either opens a mercenary or recipe window, or
 * flips the card to show the description that SetRecipe builds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CollectionRowController : MonoBehaviour
{
		public UILabel titleLabel;
		public UISprite rewardSprite;
		public UILabel tradeInButtonLabel;
		public UIButton tradeInButton;
		public UISprite tradeInButtonSprite;
		public UILabel descriptionLabel;
		public UISprite descriptionSprite;
		public UISprite descriptionCarat;
		public UISprite backgroundSprite;
		public UISprite infoSprite;
		public UILabel reqLabel;
		/// <summary>
		/// Set by UpdateUI to whether the building can create this recipe. It is overridden by the
		/// boost count check when the reward blessing is already owned.
		/// </summary>
		public bool canDo;
		public GameObject infoButton;
		public GameObject infoPanel;
		public string mercCost;
		/// <summary>
		/// Switches the info button to the mercenary/recipe windows and gives locked and unlocked
		/// rows their own styling.
		/// </summary>
		public bool isMerc;

		private string m_recipeName;

		/// <summary>
		/// Localized title filled by UpdateUI and used in the error and popup messages, so it is
		/// empty until UpdateUI has run once.
		/// </summary>
		private string m_displayName;

		/// <summary>
		/// Only one of these two owners is set, depending on which Init overload ran.
		/// BuyThroughGoods checks both when it refreshes.
		/// </summary>
		private CollectionsWinController m_collectionsWinController;
		private MercWinController m_mercWinController;
		List<EntityController> m_blessingList;
		List<EntityController> m_activeBlessingList;
		private EntityController m_trade;
		private RecipeConfig m_recipe;

		/// <summary>
		/// Whether the description side is showing. FlipCard toggles it, ResetFlipCard clears it,
		/// and UpdateUI applies it to the description widgets.
		/// </summary>
		private bool m_isFlipped;

		/// <summary>
		/// Overload used by CollectionsWinController. Unlike the other overload, it adds the
		/// blessingSearch boost-count condition and the silent level checks, and it does not call
		/// UpdateUI itself.
		/// </summary>
		public void Init(EntityController trade, RecipeConfig recipe, CollectionsWinController collectionsWinController)
		{
				gameObject.SetActive(true);
				m_trade = trade;
				m_recipe = recipe;
				m_collectionsWinController = collectionsWinController;
				m_recipeName = recipe.name;
				// Each Init call adds a new InputHandler, so initializing the same row twice
				// registers two click responses.
				InputHandler tradeInHandler = tradeInButton.gameObject.AddComponent("InputHandler") as InputHandler;
				tradeInHandler.OnClickEventCallback+=delegate(){
						DBG.AddEventHistory("collection_row_trade_in_click");
						bool blessingSearch = false;
						// Allows the trade-in when the first output is a boost the player already
						// owns and the boost count check still passes, even if CanCreateRecipe
						// fails.
						if(m_recipe.outputs.Count > 0 && m_recipe.outputs[0].type == TagEnum.BOOST && m_trade.pm.HasBoost(m_recipe.outputs[0].tag) && m_trade.BoostCountCheck(m_recipeName))
						{
								blessingSearch = true;
						}
						if(m_trade.CanCreateRecipe(m_recipeName) || blessingSearch)
						{
								m_trade.StartRecipeDelivery(m_recipeName);
								// Mercenary camps keep the window open and refresh the list; any
								// other building closes the trade window after a delivery starts.
								if(m_trade.GetTagComponent().HasTag(TagEnum.mercenary_camp))
								{
										m_collectionsWinController.UpdateUI();

								}
								else
								{
										WinMgr.GetInstance().HideTradeWin();			
								}
						}
						else
						{
								if(m_trade.GetTagComponent().HasTag(TagEnum.mercenary_camp))
								{
										// The mercenary cap is checked before goods, so a full
										// army reports no space even when goods are also missing.
										if(!m_trade.MercenaryCapCheck(m_recipeName))
										{
												GlobalMessage.Add(UIMarkup.errorColor + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("collection_mercs_no_space"), m_displayName) + UIMarkup.endMarkup);
										}
										else if(!m_trade.RecipeComponentCheck(m_recipeName))
										{
												ShowMissingTradeGoodsMessage();
										}
								}
								else
								{
										// The level checks fail with no message at all; the click
										// just ends.
										if(!m_trade.MinLevelCheck(m_recipeName))
										{
												return;
										}

										if(!m_trade.MaxLevelCheck(m_recipeName))
										{
												return;
										}

										if(!m_trade.BoostCountCheck(m_recipeName))
										{
												GlobalMessage.Add(UIMarkup.errorColor + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("collection_boost_already"), m_displayName) + UIMarkup.endMarkup);
												return;
										}

										
										// Only missing goods lead to the pay-with-GEMS popup.
										if(!m_trade.RecipeComponentCheck(m_recipeName))
										{
												ShowMissingTradeGoodsMessage();
										}
								}
						}

				};
				InputHandler infoHandler = infoButton.AddComponent("InputHandler") as InputHandler;
				infoHandler.OnClickEventCallback+=delegate(){
						DBG.AddEventHistory("collection_row_info_in_click:" + m_recipe.name);
						// Mercenary rows open the troop info for the first output's amount when
						// the building names a mercenary for this recipe, and fall back to the
						// generic recipe window when it returns NULL.
						if(isMerc)
						{
								TagEnum merc = m_trade.GetMercenaryName(m_recipeName);
								if(merc != TagEnum.NULL)
								{
										WinMgr.GetInstance().ShowMercInfoWin(TroopConfig.Get(merc), m_recipe.outputs[0].GetAmount(), 0, TagEnum.NULL);
								}
								else
								{
										WinMgr.GetInstance().ShowRecipeInfoWin(m_recipe);
								}
						}
						else
						{
								// Flipping re-runs UpdateUI to toggle the description widgets,
								// then SetRecipe fills the description text.
								FlipCard();
								SetRecipe(m_recipeName, m_trade);
						}
				};
				
		
		
			
		}


		/// <summary>
		/// Overload used by MercWinController. Here blessingSearch skips the boost count check, the
		/// non-camp branch has no level checks, and UpdateUI runs at the end.
		/// </summary>
		public void Init(EntityController trade, RecipeConfig recipe, MercWinController mercWinController)
		{
				gameObject.SetActive(true);
				m_trade = trade;
				m_recipe = recipe;
				m_mercWinController = mercWinController;
				m_recipeName = recipe.name;
				InputHandler tradeInHandler = tradeInButton.gameObject.AddComponent("InputHandler") as InputHandler;
				tradeInHandler.OnClickEventCallback+=delegate(){
						DBG.AddEventHistory("collection_row_trade_in_click");
						bool blessingSearch = false;
						if(m_recipe.outputs.Count > 0 && m_recipe.outputs[0].type == TagEnum.BOOST && m_trade.pm.HasBoost(m_recipe.outputs[0].tag))
						{
								blessingSearch = true;
						}
						if(m_trade.CanCreateRecipe(m_recipeName) || blessingSearch)
						{
								m_trade.StartRecipeDelivery(m_recipeName);
								if(m_trade.GetTagComponent().HasTag(TagEnum.mercenary_camp))
								{
										m_mercWinController.UpdateUI();

								}
								else
								{
										WinMgr.GetInstance().HideTradeWin();			
								}
						}
						else
						{
								if(m_trade.GetTagComponent().HasTag(TagEnum.mercenary_camp))
								{
										if(!m_trade.MercenaryCapCheck(m_recipeName))
										{
												GlobalMessage.Add(UIMarkup.errorColor + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("collection_mercs_no_space"), m_displayName) + UIMarkup.endMarkup);
										}
										else if(!m_trade.RecipeComponentCheck(m_recipeName))
										{
												ShowMissingTradeGoodsMessage();
										}
								}
								else
								{
										if(!m_trade.BoostCountCheck(m_recipeName))
										{
												GlobalMessage.Add(UIMarkup.errorColor + string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("collection_boost_already"), m_displayName) + UIMarkup.endMarkup);
												return;
										}

										
										if(!m_trade.RecipeComponentCheck(m_recipeName))
										{
												ShowMissingTradeGoodsMessage();
										}
								}
						}
					
				};
				InputHandler infoHandler = infoButton.AddComponent("InputHandler") as InputHandler;
				infoHandler.OnClickEventCallback+=delegate(){
						DBG.AddEventHistory("collection_row_info_in_click:" + m_recipe.name);
						if(isMerc)
						{
								TagEnum merc = m_trade.GetMercenaryName(m_recipeName);
								if(merc != TagEnum.NULL)
								{
										WinMgr.GetInstance().ShowMercInfoWin(TroopConfig.Get(merc), m_recipe.outputs[0].GetAmount(), 0, TagEnum.NULL);
								}
								else
								{
										WinMgr.GetInstance().ShowRecipeInfoWin(m_recipe);
								}
						}
						else
						{
								FlipCard();
								SetRecipe(m_recipeName, m_trade);
						}
				};

				UpdateUI();
		}

		/// <summary>
		/// Runs when the player confirms the missing-goods popup. It prices the missing goods, and
		/// only if the GEMS stat covers that price does it grant the goods, take the GEMS and start
		/// the delivery. For example, missing goods worth 40 with 30 GEMS shows NotEnoughCrowns and
		/// changes nothing.
		/// </summary>
		private void BuyThroughGoods()
		{
				Dictionary<TagEnum, int> missingComponents = m_trade.GetMissingComponents(m_recipeName);
				int missingCost = Collectible.GetTotalCrownValue(missingComponents);
				int gems = m_trade.pm.GetTotalStat(TagEnum.GEMS);
				if(missingCost > gems)
				{
						WinMgr.GetInstance().NotEnoughCrowns();
						return;
				}

				PlayerModel pm = m_trade.pm;
				// Adds each missing good and logs an earn event, recording the amount and max read
				// before the add.
				foreach(TagEnum goodType in missingComponents.Keys)
				{
						int previousAmount = pm.GetTotalStat(goodType);
						int previousMax = pm.GetTotalMaxStat(goodType);
						pm.SimAdd(goodType, missingComponents[goodType]);
						Analytics.Platform.EarnEvent("buy", // Action
								"rare", // Category
								string.Empty, // Detail 1
								goodType, // Store Item ID
								missingComponents[goodType], // Store Item Amount
								missingComponents[goodType], //Store Item Amount Received
								0, // Internal Store Item ID
								0, // Internal Store Item Amount
								Tag.GetStringFromTag(m_trade.entityId), // Source tag
								m_trade.GetLevel(), // Source Level
								0, // Target tag
								1, // Success
								previousAmount, // Previous amount
								previousMax); // Previous max
				}
				// The spend event records the GEMS balance taken before the subtraction below.
				Analytics.Platform.SpendEvent("finish", "recipe", string.Empty, 
						TagEnum.GEMS, missingCost, Tag.GetStringFromTag(m_trade.entityId), 
						m_trade.GetLevel() + 1, 1, 
						gems, 0, null);

				m_trade.pm.SimSubtract(TagEnum.GEMS, missingCost);
				m_trade.StartRecipeDelivery(m_recipeName);
				// Refreshes whichever owner window this row was initialized with, or closes the
				// trade window for other buildings.
				if(m_trade.GetTagComponent().HasTag(TagEnum.mercenary_camp))
				{
						if(m_mercWinController != null)
						{
								m_mercWinController.UpdateUI();
						}
						else if(m_collectionsWinController != null)
						{
								m_collectionsWinController.UpdateUI();
						}
				}
				else
				{
						WinMgr.GetInstance().HideTradeWin();			
				}
		}

		/// <summary>
		/// Re-renders whenever the row becomes active, for example when its parent grid is
		/// reactivated after a rebuild.
		/// </summary>
		public void OnEnable()
		{
				UpdateUI();
		}

		public void UpdateUI()
		{
				m_blessingList = new List<EntityController>();
				m_blessingList.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.boost));
				m_blessingList.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.player_boost));
		        if(isMerc){}
		        else
		        {
			        // Only non-mercenary rows can show the flipped description.
			        descriptionLabel.gameObject.SetActive(m_isFlipped);
			        descriptionSprite.gameObject.SetActive(m_isFlipped);
			        descriptionCarat.gameObject.SetActive(m_isFlipped);
		        }
				m_displayName = LocMgr.instance.Get(m_recipe.displayName, m_recipe.displayNameID);
				titleLabel.text = m_displayName;
				TagEnum blessingType = TagEnum.NULL;
				// The reward icon comes from the first output. blessingType stays NULL unless that
				// output is a BOOST.
				if(m_recipe.outputs.Count > 0)
				{
						rewardSprite.SetUISpriteNameUsingXmlId(m_recipe.outputs[0].tag.ToString());
						WinMgr.MakePixelPerfectTimesPercent(rewardSprite, 1.5f);
						if(m_recipe.outputs[0].type == TagEnum.BOOST)
						{
								blessingType = m_recipe.outputs[0].tag;
						}
				}
				
				// A row is locked when the highest building level is below minLevel, when the
				// boost count check fails, or when the recipe has a prereq whose max stat is zero
				// or less and the reward blessing is not already owned. For example, minLevel 5
				// with a highest level of 3 locks the row.
				int level = Util.GetMaxLevelBuilding(m_trade.entityId);
				if(level < m_recipe.minLevel || !m_trade.BoostCountCheck(m_recipeName) || (m_recipe.prereq != TagEnum.NULL && Main.GetInstance().pm.GetTotalMaxStat(m_recipe.prereq) <= 0 && !m_trade.pm.HasBoost(blessingType)))
				{
					if(isMerc)
					{
						// Mercenary rows always show the level-required text, whichever condition
						// caused the lock.
						reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), m_recipe.minLevel, m_trade.GetDisplayName());
						reqLabel.gameObject.SetActive(true);
						tradeInButtonSprite.gameObject.SetActive(false);
						tradeInButtonLabel.gameObject.SetActive(false);
						infoSprite.color = new Color32(180, 180, 180, 255);
						backgroundSprite.color = new Color(1f, 1f, 1f, 1f);
						titleLabel.color = new Color(1f, 1f, 1f, 0.5f);
						backgroundSprite.spriteName = "buildingBackgroundDEAD";
						rewardSprite.color = new Color(0.5f, 0.5f, 0.5f, 0.65f);
					}
					else
					{
						// Non-mercenary rows pick one reason in this order: blessing already
						// active, then level required when there is no prereq, otherwise the
						// localized prereq name.
						if(!m_trade.BoostCountCheck(m_recipeName))
						{
							reqLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("collections_active");
						}
						else if(m_recipe.prereq == TagEnum.NULL)
						{
							reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("global_building_level_required"), m_recipe.minLevel, m_trade.GetDisplayName());
						}
						else
						{
							reqLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc(Tag.GetStringFromTag(m_recipe.prereq));
						}

						reqLabel.gameObject.SetActive(true);
						backgroundSprite.color = new Color(1f, 1f, 1f, 1f);
						backgroundSprite.spriteName = "buildingBackgroundDEAD";
						titleLabel.color = new Color(1f, 1f, 1f, 0.5f);
						infoSprite.color = new Color32(180, 180, 180, 255);
						rewardSprite.color = new Color(0.5f, 0.5f, 0.5f, 0.65f);
						tradeInButtonSprite.gameObject.SetActive(false);
						tradeInButtonLabel.gameObject.SetActive(false);
					}
				}
				else
				{
					// Unlocked mercenary rows restore their colours and background; unlocked
					// non-mercenary rows only re-show the trade-in button.
					if(isMerc)
					{
						tradeInButtonSprite.gameObject.SetActive(true);
						tradeInButtonLabel.gameObject.SetActive(true);
						reqLabel.gameObject.SetActive(false);
						backgroundSprite.color = new Color(1f, 0.45f, 1f, 1f);
						infoSprite.color = new Color32(255, 164, 137, 255);
						titleLabel.color = new Color(1f, 1f, 1f, 1f);
						backgroundSprite.spriteName = "buildingBackground";
						rewardSprite.color = Color.white;
					}
					else
					{
						tradeInButtonSprite.gameObject.SetActive(true);
						tradeInButtonLabel.gameObject.SetActive(true);
					}
				}


				// Temp blessing check
				m_activeBlessingList = new List<EntityController>();
				m_activeBlessingList.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.boost));
				m_activeBlessingList.AddRange(Main.GetInstance().tagQuery.Get(TagEnum.player_boost));
				// Applies the active styling when a boost entity's name matches the name derived
				// from the recipe name, overriding what the lock pass set.
				foreach(EntityController boost in m_activeBlessingList)
				{
						if(boost.name[0] != 'w') // Temp boosts will always have an id of 'w_<boost_name>
						{
								// Derived name example: recipe "RC_speed" becomes "rc_speed", then
								// "speed", then "boost_speed". Remove needs a recipe name of at
								// least three characters.
								string boostName = m_recipeName.ToLower();
								boostName = boostName.Remove(0, 3);
								boostName = "boost_" + boostName;
								if(boost.name == boostName)
								{
										reqLabel.text = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("collections_active"), m_recipe.minLevel, m_trade.GetDisplayName());
										reqLabel.gameObject.SetActive(true);
										tradeInButtonSprite.gameObject.SetActive(false);
										tradeInButtonLabel.gameObject.SetActive(false);
										backgroundSprite.color = new Color(1f, 1f, 1f, 1f);
										titleLabel.color = new Color(1f, 1f, 1f, 0.5f);
										backgroundSprite.spriteName = "buildingBackgroundDEAD";
										rewardSprite.color = new Color(0.5f, 0.5f, 0.5f, 0.65f);
								}
						}
				}
				// Check if can do
				canDo = m_trade.CanCreateRecipe(m_recipeName);
				string cost = string.Empty;

				// Builds the cost text from every input. An input the player lacks is wrapped in
				// the error colour; for example, needing 3 while owning 2 shows a red 3 followed
				// by the resource icon.
				foreach(DeltaConfig input in m_recipe.inputs)
				{
						int ours = Main.GetInstance().pm.GetTotalStat(input.tag);
						int need = input.GetAmount();
						if(ours >= need)
						{
								cost += input.GetAmount() + UIMarkup.GetResourceTextIcon(input.tag) + " ";
						}
						else
						{
								cost += UIMarkup.errorColor + input.GetAmount() + UIMarkup.endMarkup + UIMarkup.GetResourceTextIcon(input.tag) + " ";
						}
				}

				tradeInButtonLabel.text = " " + cost;

				// When the reward blessing is already owned, canDo follows the boost count check
				// instead, and the button shows the blessing_place text in place of the cost.
				if(blessingType != TagEnum.NULL && m_trade.pm.HasBoost(blessingType))
				{
						canDo = m_trade.BoostCountCheck(m_recipeName);
						tradeInButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("blessing_place");
				}
		}

		/// <summary>
		/// Builds the flipped-card text from the recipe's outputs: info bars for boost helpers, and
		/// the description of the last output that has a description helper. The dictionary lookup
		/// throws if the building has no recipe under that name.
		/// </summary>
		public void SetRecipe(string recipeName, EntityController th)
		{
				RecipeConfig r = th.GetRecipes()[recipeName];
				string text = string.Empty;
				List< InfoBarData > barInfo = new List<InfoBarData>();
				foreach(DeltaConfig input in r.outputs)
				{
						EntityConfig e = EntityConfig.Get(input.tag);
						DescriptionHelperConfig dh = e.descriptionHelperConfig;
						BoostHelperConfig bh = e.boostHelperConfig;
						if(bh != null)
						{
								InfoBarData boost;
								boost = new InfoBarData();
								double duration = bh.duration;
								int durationBonus = Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_BLESSING_DURATION);
								// The duration is multiplied by 60 and then scaled by the
								// blessing-duration tech percent. For example, 10 with a bonus of
								// 50 gives 10*60*150/100.0 = 900.
								duration = duration * 60 * (100 + durationBonus) / 100.0;
								int maxDef = bh.maxDefenseUses;
							    int maxAtt = bh.maxAttackUses;
								boost.max = 1;
								boost.current = 0;
								// Exactly one limit bar is shown: duration if positive, else
								// defense uses if positive, else attack uses.
								if(duration > 0)
								{
										boost.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_duration");
										boost.title = UIMarkup.GetTimeString(duration);
										boost.spriteId = "icon_action_duration";
								}
								else if(maxDef > 0)
								{
										boost.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_defense_uses");
										boost.title = maxDef.ToString();
										boost.spriteId = "icon_action_defense_uses";
								}
								else
								{
										boost.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_attack_uses");
										boost.title = maxAtt.ToString();
										boost.spriteId = "icon_action_defense_uses";
								}
								barInfo.Add(boost);
								foreach(BoostEffectConfig effect in bh.effects)
								{
									int amount = effect.amount;
									int amountBonus = Main.GetInstance().pm.GetTotalStat(TagEnum.TECH_BLESSING_AMOUNT);
									// Integer arithmetic truncates the scaled amount. For example,
									// 10 with a 25 percent bonus gives 10*125/100 = 12, not 12.5.
									amount = amount * (100 + amountBonus) / 100;
								
									InfoBarData boostBar;
									boostBar = new InfoBarData();
									boostBar.subtitle = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_sub_boost_amount");
									string percent = effect.isPercent ? "%" : string.Empty;
									boostBar.title = "+" + amount + percent;
									boostBar.max = 1;
									boostBar.current = 0;
									boostBar.spriteId = "icon_action_boost_amount";
									
									barInfo.Add(boostBar);
								}
						}

						if(dh != null)
						{
								text = dh.GetDescription();
						}
				}
				// Each bar becomes its own line of "subtitle title" under the description text.
				string barText = string.Empty;
				foreach(InfoBarData bar in barInfo)
				{
						barText += "\n" + bar.subtitle + " " + bar.title;
				}
				// The label is written only when one is assigned.
				if(descriptionLabel != null)
				{
						descriptionLabel.text = UIMarkup.brownColor + text + "\n" + UIMarkup.blueColor + barText;
				}
		}

		/// <summary>
		/// Offers to buy the missing goods with GEMS through a yes/no popup whose yes action is
		/// BuyThroughGoods. With one missing good the message names one icon; with more, it names
		/// the first two.
		/// </summary>
		private void ShowMissingTradeGoodsMessage()
		{
				Dictionary<TagEnum, int> missingComponents = m_trade.GetMissingComponents(m_recipeName);
				var missingList = new List<TagEnum>();
				foreach (var keyValue in missingComponents)
				{
						missingList.Add(keyValue.Key);
				}
				if (missingComponents.Count == 1)
				{
						string title1 = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_goods_insufficient");
						// The price is recomputed here from a fresh missing-goods lookup, using
						// the same crown valuation that BuyThroughGoods charges.
						string message1 = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_goods_use_crowns"), UIMarkup.GetResourceTextIcon(missingList[0]), m_displayName, Collectible.GetTotalCrownValue(m_trade.GetMissingComponents(m_recipeName)), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
						WinMgr.GetInstance().ShowYesNoPopup(title1, message1, this.BuyThroughGoods);
				}
				else
				{
						string title2 = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_goods_insufficient");
						string message2 = string.Format(Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_goods_use_crowns_2"), UIMarkup.GetResourceTextIcon(missingList[0]), UIMarkup.GetResourceTextIcon(missingList[1]), m_displayName, Collectible.GetTotalCrownValue(m_trade.GetMissingComponents(m_recipeName)), UIMarkup.GetResourceTextIcon(TagEnum.GEMS));
						WinMgr.GetInstance().ShowYesNoPopup(title2, message2, this.BuyThroughGoods);
				}

		}

		private void FlipCard()
		{
				m_isFlipped = !m_isFlipped;
				UpdateUI();
		}
    
		/// <summary>
		/// Lets the owning window turn every row back to its front side.
		/// </summary>
		public void ResetFlipCard()
		{
				m_isFlipped = false;
				UpdateUI();
		}
}
