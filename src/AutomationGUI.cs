/*
 * Drives the game's UI by finding scene GameObjects by name and firing their click handlers,
 * either through an InputHandler's ProcessClicks or by invoking a UIEventListener's onClick
 * directly; most helpers return whether the target was found and clicked. The battle helpers scan
 * every active "DeployTroopSlot(Clone)" object, classify each one with GetSlotType, and group them
 * into BattleSlots lists. The training helpers first top up food or crowns through AutomationUtil
 * so that purchases can go through, then queue units or press finish buttons. The entity helpers
 * select a building by tag through the game's input arbitrator instead of through the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class AutomationGUI
{

    /// <summary>
    /// GetSlotType assigns one of these kinds to each slot, and PopulateBattleSlots folds the seven
    /// kinds into four lists.
    /// </summary>
    public enum BattleSlotType
    {
        Troop,
        DonatedTroop,
        MercTroop,
        General,
        CastOnEnemyBuildingSpell,
        CastOnAllyTroopSpell,
        CastOnEnemyTroopSpell        
    }

    /// <summary>
    /// Keeps the slot controller together with its InputHandler and GameObject, so a caller can
    /// click a slot later without searching the scene again.
    /// </summary>
    public struct BattleSlotInfo
    {
        public BattleSlotType typeOfSlot;
        public DeployTroopsSlotController slot;
        public InputHandler slotInputHandler;
        public GameObject slotGameObject;

    }

    /// <summary>
    /// PopulateBattleSlots fills only the four lists and leaves every index and remaining counter
    /// at zero.
    /// </summary>
    public struct BattleSlots
    {
        public List<BattleSlotInfo> TroopSlots;
        public List<BattleSlotInfo> UniqueSlots;
        public List<BattleSlotInfo> OffenseSpellSlots;
        public List<BattleSlotInfo> DefenseiveSpellSlots;
        public int CurrentTroopSlot;
        public int CurrentTroopsRemainingInSlot;
        public int CurrentUniqueSlot;
        public int CurrentOffensiveSlot;
        public int OffensiveSpellsInSlotRemaining;
        public int CurrentDefensiveSlot;
        public int DefensiveSpellsInSlotRemaining;
    }

    #region helpers
    /// <summary>
    /// Scans all GameObjects and keeps only active deploy slots that have a controller, a count
    /// above zero and an InputHandler, so exhausted slots never appear. The list follows the order
    /// FindObjectsOfType returns, not the on-screen order.
    /// </summary>
    public static List<BattleSlotInfo> GetBasttleSlotsInfo()
    {
        List<BattleSlotInfo> battleSlots = new List<BattleSlotInfo>();
        //find deploy slots
        GameObject[] gameObjects = (GameObject[])(UnityEngine.Object.FindObjectsOfType(typeof(GameObject)));
        foreach (GameObject gameObject in gameObjects)
        {
            if (gameObject.name == "DeployTroopSlot(Clone)" && gameObject.activeInHierarchy)
            {
                DeployTroopsSlotController deployTroopsSlotController = (DeployTroopsSlotController)gameObject.GetComponent(typeof(DeployTroopsSlotController));
                if (deployTroopsSlotController != null && deployTroopsSlotController.GetCount() > 0)
                {
                    InputHandler inputHandler = (InputHandler)gameObject.GetComponent("InputHandler");
                    if (inputHandler != null)
                    {
                        BattleSlotInfo battleSlotInfo = new BattleSlotInfo();
                        battleSlotInfo.slot = deployTroopsSlotController;
                        battleSlotInfo.slotGameObject = gameObject;
                        battleSlotInfo.slotInputHandler = inputHandler;
                        battleSlotInfo.typeOfSlot = GetSlotType(deployTroopsSlotController);
                        battleSlots.Add(battleSlotInfo);
                    }//END if input controller is found
                }//END if controller is found and its count is larger then 0
            }//END attack slot found
        }

        return battleSlots;
    }

    /// <summary>
    /// The lists are created before the scan, so a category with no slots comes back as an empty
    /// list, not null. Both enemy-targeted spell kinds share OffenseSpellSlots. Donated, mercenary
    /// and general slots all go to UniqueSlots.
    /// </summary>
    public static BattleSlots PopulateBattleSlots()
    {
        BattleSlots battleSlots = new BattleSlots();
        battleSlots.DefenseiveSpellSlots = new List<BattleSlotInfo>();
        battleSlots.OffenseSpellSlots = new List<BattleSlotInfo>();
        battleSlots.TroopSlots = new List<BattleSlotInfo>();
        battleSlots.UniqueSlots = new List<BattleSlotInfo>();

        List<BattleSlotInfo> slots = GetBasttleSlotsInfo();
        foreach (BattleSlotInfo slot in slots)
        {
            switch (slot.typeOfSlot)
            {
                case BattleSlotType.CastOnAllyTroopSpell:
                    battleSlots.DefenseiveSpellSlots.Add(slot);
                    break;
                case BattleSlotType.CastOnEnemyBuildingSpell:
                    battleSlots.OffenseSpellSlots.Add(slot);
                    break;
                case BattleSlotType.CastOnEnemyTroopSpell:
                    battleSlots.OffenseSpellSlots.Add(slot);
                    break;
                case BattleSlotType.Troop:
                    battleSlots.TroopSlots.Add(slot);
                    break;
                case BattleSlotType.DonatedTroop:
                    battleSlots.UniqueSlots.Add(slot);
                    break;
                case BattleSlotType.MercTroop:
                    battleSlots.UniqueSlots.Add(slot);
                    break;
                case BattleSlotType.General:
                    battleSlots.UniqueSlots.Add(slot);
                    break;
            }
        }
        return battleSlots;
    }
  
    /// <summary>
    /// Returns true as soon as the "action_train" object is found and clicked. It does not confirm
    /// that the training window actually opened.
    /// </summary>
    public static bool OpenTroopTrainingWin()
    {
        bool wasOpened = false;
        GameObject actionTrainGO = GameObject.Find("action_train");
        if (actionTrainGO != null)
        {
            InputHandler inputHandler = (InputHandler)actionTrainGO.GetComponent("InputHandler");
            inputHandler.ProcessClicks();
            wasOpened = true;
        }
        return wasOpened;
    }
    public static bool ClickNextMatchButton()
    {
        bool wasClicked = false;
        GameObject nextMatchButton = GameObject.Find("NextMatchButton");
        if (nextMatchButton != null && nextMatchButton.activeInHierarchy)
        {
            InputHandler inputHandler = (InputHandler)nextMatchButton.GetComponent("InputHandler");
            if (inputHandler != null)
            {
                inputHandler.ProcessClicks();
                wasClicked = true;
            }
        }
        return wasClicked;
    }

    /// <summary>
    /// Clicks the first active slot whose controller is not in usedTroopsSlots and returns that
    /// controller, so the caller can add it to the list and get a different slot next time. For
    /// example, with slots A and B and A already in the list, B is clicked. It returns null once
    /// every slot is in the list. Unlike GetBasttleSlotsInfo, it does not check the slot's count.
    /// </summary>
    public static DeployTroopsSlotController ClickDeployTroopSlot(List<DeployTroopsSlotController> usedTroopsSlots)
    {
        DeployTroopsSlotController usedTroopSlot = null;
        //find deploy slots
        GameObject[] gameObjects = (GameObject[])(UnityEngine.Object.FindObjectsOfType(typeof(GameObject)));
        foreach (GameObject gameObject in gameObjects)
        {
            if (gameObject.name == "DeployTroopSlot(Clone)" && gameObject.activeInHierarchy)
            {
                DeployTroopsSlotController deployTroopsSlotController = (DeployTroopsSlotController)gameObject.GetComponent(typeof(DeployTroopsSlotController));
                if (usedTroopsSlots.Contains(deployTroopsSlotController))
                    continue;
                if (deployTroopsSlotController != null)
                {
                    InputHandler inputHandler = (InputHandler)gameObject.GetComponent("InputHandler");
                    if (inputHandler != null)
                    {
                        inputHandler.ProcessClicks();
                        usedTroopSlot = deployTroopsSlotController;
                        break;
                    }//END if input controller is found
                }//END if troop controller is found

            }//END attack slot found
        }
        return usedTroopSlot;
    }


    /// <summary>
    /// Only checks that the home button exists and is visible. ReturnHomeFromBattle is the call
    /// that presses it.
    /// </summary>
    public static bool IsReadyToReturnHome()
    {
        bool isReady = false;
        GameObject goHomeButtonGO = GameObject.Find("HomeButton");
        if(goHomeButtonGO != null && goHomeButtonGO.activeInHierarchy)
        {
            isReady = true;
        }
        return isReady;
    }

    public static bool ReturnHomeFromBattle()
    {
        bool wasClicked = false;
        GameObject goHomeButtonGO = GameObject.Find("HomeButton");
        if (goHomeButtonGO != null && goHomeButtonGO.activeInHierarchy)
        {
            // Invokes the button's onClick delegate directly rather than going through an
            // InputHandler.
            UIEventListener.Get(goHomeButtonGO).onClick(goHomeButtonGO);
            wasClicked = true;
        }
        return wasClicked;
    }

    public static void ReturnHomeFromReplay()
    {
        // Calls the result window's callback directly, without first looking for a visible button.
        WinMgr.GetInstance().replayResultWin.GoHomeButtonCallback();
    }
            

    /// <summary>
    /// Presses the button exposed by the "multiPlayer" node's controller, so the search works
    /// without knowing that button's GameObject name.
    /// </summary>
    public static bool InvokeBattleSearch()
    {
        bool wasClicked = false;
        GameObject findNewMatchNode = GameObject.Find("multiPlayer");
        if (findNewMatchNode != null && findNewMatchNode.activeInHierarchy)
        {
            FindNewMatchNodeController findNewMatchNodeController = (FindNewMatchNodeController)findNewMatchNode.GetComponent(typeof(FindNewMatchNodeController));
            if (findNewMatchNodeController != null)
            {
                GameObject goSearchButton = findNewMatchNodeController.selectButton;
                UIEventListener.Get(goSearchButton).onClick(goSearchButton);
                wasClicked = true;
            }
        }
        return wasClicked;
    }

    public static bool OpenBattleWin()
    {
        bool winClicked = false;
        GameObject attackButton = GameObject.Find("AttackButton");
        if(attackButton != null && attackButton.activeInHierarchy)
        {
            UIEventListener.Get(attackButton).onClick(attackButton);
            winClicked = true;
        }
        return winClicked;
    }

    public static bool OpenCombatLog()
    {
        bool winClicked = false;
        GameObject attackButton = GameObject.Find("CombatLogButton");
        if(attackButton != null && attackButton.activeInHierarchy)        
        {
            UIEventListener.Get(attackButton).onClick(attackButton);
            winClicked = true;
        }
        return winClicked;
    }

    public static bool AttackDefenseHistory()
    {
        bool winClicked = false;
        GameObject attackButton = GameObject.Find("AttackTab");
        if (attackButton != null && attackButton.activeInHierarchy)
        {
            UIEventListener.Get(attackButton).onClick(attackButton);
            winClicked = true;
        }
        return winClicked;        
    }

    /// <summary>
    /// Clicks the first object named troopType that has an InputHandler. Food is filled first so
    /// the click can afford training. The return value is the remaining capacity: capacity minus
    /// the sum of troops enqueued across all troop factories and the current population. For
    /// example, 200 − (40 + 150) = 10. It returns −1 when no object with that name and an
    /// InputHandler is found.
    /// </summary>
    public static int QueueTroopType(string troopType)
    {
        int troopAmmount = -1;
        GameObject[] gameObjects = (GameObject[])(UnityEngine.Object.FindObjectsOfType(typeof(GameObject)));
        foreach (GameObject gameObject in gameObjects)
        {
            if (gameObject.name == troopType)
            {
                InputHandler inputHandler = (InputHandler)gameObject.GetComponent("InputHandler");
                if (inputHandler != null)
                {
                    AutomationUtil.FillFood();
                    inputHandler.ProcessClicks();
                    int numTroopsEnqued = 0;
                    IList<EntityController> troopFactories = Main.GetInstance().tagQuery.Get(TagEnum.troop_factory);
                    foreach(EntityController tf in troopFactories)
                    {
                        numTroopsEnqued+=tf.GetEnqueuedTroopPopulation();
                    }                    
                    troopAmmount = Main.GetInstance().troopMgr.GetTroopCapacity() - (numTroopsEnqued + Main.GetInstance().troopMgr.GetTotalTroopPopulation());
                    break;
                }
            }
        }
        return troopAmmount;
    }

    /// <summary>
    /// Clicks the first active object named "CloseButton" in search order, so it closes whichever
    /// window that button belongs to.
    /// </summary>
    public static void CloseTrainWin()
    {
        GameObject[] gameObjects = (GameObject[])(UnityEngine.Object.FindObjectsOfType(typeof(GameObject)));
        foreach (GameObject gameObject in gameObjects)
        {
            if (gameObject.name == "CloseButton" && gameObject.activeInHierarchy)
            {
                InputHandler inputHandler = (InputHandler)gameObject.GetComponent("InputHandler");
                if (inputHandler != null)
                {
                    inputHandler.ProcessClicks();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Adds exactly the crowns the buy-through is short. For example, a cost of 50 with a balance
    /// of 20 adds 30, and nothing is added when the balance already covers the cost. The method
    /// returns true only if a visible "FinishButton" was then clicked.
    /// </summary>
    public static bool FinishTroopTraining()
    {
        bool finishClicked = false;
        GameObject trainTroopsWinGO = GameObject.Find("TrainTroopsWin");
        if (trainTroopsWinGO != null && trainTroopsWinGO.activeInHierarchy)
        {
            TrainTroopsWinController trainTroopsWin = (TrainTroopsWinController)trainTroopsWinGO.GetComponent(typeof(TrainTroopsWinController));
            if (trainTroopsWin != null)
            {
                int crownsToFinish = trainTroopsWin.GetTroopFactory().GetBuyThroughCost();
                int crownsToAdd = crownsToFinish - AutomationUtil.GetCrownCount();
                if (crownsToAdd > 0)
                {
                    AutomationUtil.AddCrowns(crownsToAdd);
                }
                GameObject finishButtonGO = GameObject.Find("FinishButton");
                if(finishButtonGO != null && finishButtonGO.activeInHierarchy)
                {
                    UIEventListener.Get(finishButtonGO).onClick(finishButtonGO);
                    finishClicked = true;
                }
            }
        }
        return finishClicked;
    }

    /// <summary>
    /// Uses the same crown top-up and finish-button steps as FinishTroopTraining, but reads the
    /// cost from the spell factory of the "TrainSpellsWin" window.
    /// </summary>
    public static bool FinishTactics()
    {
        bool finishClicked = false;
        GameObject trainSpellsWinGO = GameObject.Find("TrainSpellsWin");
        if (trainSpellsWinGO != null && trainSpellsWinGO.activeInHierarchy)
        {
            TrainSpellsWinController trainTacticsWin = (TrainSpellsWinController)trainSpellsWinGO.GetComponent(typeof(TrainSpellsWinController));
            int crownsToFinish = trainTacticsWin.GetSpellFactory.GetBuyThroughCost();
            int crownsToAdd = crownsToFinish - AutomationUtil.GetCrownCount();
            if (crownsToAdd > 0)
            {
                AutomationUtil.AddCrowns(crownsToAdd);
            }
            GameObject finishButtonGO = GameObject.Find("FinishButton");
            if (finishButtonGO != null && finishButtonGO.activeInHierarchy)
            {
                UIEventListener.Get(finishButtonGO).onClick(finishButtonGO);
                finishClicked = true;
            }
        }
        return finishClicked;
    }

    /// <summary>
    /// Does nothing unless "OkCancelWin" is active. It then clicks the first active "OKButton" or
    /// "CancelButton" found anywhere in the scene, which may lie outside that window.
    /// </summary>
    public static void HandleOkCancelWin(bool ok)
    {
        GameObject okCancelWinGO = GameObject.Find("OkCancelWin");
        if(okCancelWinGO != null && okCancelWinGO.activeInHierarchy)
        {
            string buttonName = ok? "OKButton" : "CancelButton";
            //ok or cancel button
            GameObject[] gameObjects = (GameObject[])(UnityEngine.Object.FindObjectsOfType(typeof(GameObject)));
            foreach (GameObject gameObject in gameObjects)
            {
                if (gameObject.name == buttonName && gameObject != null && gameObject.activeInHierarchy)
                {
                    InputHandler inputHandler = (InputHandler)gameObject.GetComponent("InputHandler");
                    if (inputHandler != null)
                    {
                        inputHandler.ProcessClicks();
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// QueueTactic uses each member's name, through ToString, as the name of the GameObject to
    /// click. For example, trade_heal looks up the object "trade_heal".
    /// </summary>
    public enum TacticSlots
    {
        trade_aoe_blast,
        trade_heal, 
        trade_lockdown,
        trade_protection,
        trade_sabotage               

    }

    /// <summary>
    /// Opens the spell training window through WinMgr for one tagged spell factory, without
    /// clicking any UI. Nothing happens when no spell factory exists.
    /// </summary>
    public static void InvokeTacticsWin ()
    {
        EntityController spellFactory = Main.GetInstance().tagQuery.GetOne(TagEnum.spell_factory);
        if(spellFactory!=null)
        {
            WinMgr.GetInstance().ShowTrainSpells(spellFactory);
        }
    }

    public static bool IsTacticWinOpen()
    {
        bool isOpen = false;
        GameObject tacticsWinGO = GameObject.Find("TrainSpellsWin");
        if (tacticsWinGO != null && tacticsWinGO.activeInHierarchy)
             isOpen = true;
        return isOpen;
    }

    /// <summary>
    /// Any exception thrown while clicking is swallowed, and the method returns nothing, so a
    /// failed queue goes unnoticed by the caller.
    /// </summary>
    public static void QueueTactic (TacticSlots tacticSlot)
    {
        string name = tacticSlot.ToString();
        GameObject spellGO = GameObject.Find(name);
        try
        {
            if (spellGO != null)
            {
                UIEventListener spellListener = UIEventListener.Get(spellGO);
                if (spellListener != null)
                {
                    spellListener.onClick(spellGO);
                }
            }
        }
        catch(Exception)
        {
           
        }
    }
    #endregion

    #region entity selection
    /* Select any entity. This function allows for easy selection of specific entities instread of having to select them from the UI.
     */
    public static bool SelectWarAcademy()
    {
        return SelectAnEntity(TagEnum.war_academy); 
    }

    public static bool SelectTemple()
    {
        return SelectAnEntity(TagEnum.temple);
    }

    public static bool SelectABarracks()
    {
        return SelectAnEntity(TagEnum.barracks);
    }

    /// <summary>
    /// Clears any current selection first so that the new entity replaces it. Returns false,
    /// leaving the selection untouched, when no entity carries the tag.
    /// </summary>
    private static bool SelectAnEntity(TagEnum ecType)
    {
        bool success = false;
        GameInputArbitrator gameInput = Main.GetInstance().GameInput;
        EntityController entity = Main.GetInstance().tagQuery.GetOne(ecType);
        if (entity != null)
        {
            gameInput.DoUnselect(false);
            gameInput.DoSelect(entity, false);
            success = true;
        }
        return success;
    }


    private static void UnselectEntity(GameInputArbitrator gameInput)
    {
        gameInput.DoUnselect(false);
    }

    #endregion

    /// <summary>
    /// Spell status is checked first, so a spell slot is never classed as a troop kind. A spell
    /// name missing from the switch keeps the Troop default. Among the other flags the order
    /// decides the result: a slot marked both mercenary and general becomes MercTroop.
    /// </summary>
    private static BattleSlotType GetSlotType(DeployTroopsSlotController slot)
    {
        BattleSlotType type = BattleSlotType.Troop;
        if(slot.IsSpell)
        {
            switch(slot.GetName())
            {
                case "trade_empower":
                case "trade_protection":
                case "trade_guardian":
                case "trade_quick_march":
                case "trade_heal":
                    type = BattleSlotType.CastOnAllyTroopSpell;
                    break;
                case "trade_aoe_blast":
                case "trade_snipe":
                    type = BattleSlotType.CastOnEnemyTroopSpell;
                    break;
                case "trade_lockdown":
                case "trade_sabotage":
                    type = BattleSlotType.CastOnEnemyBuildingSpell;
                    break;
            }//END switch
        }
        else if(slot.IsMercenaryArmy)
        {
            type = BattleSlotType.MercTroop;
        }
        else if(slot.IsGeneral)
        {
            type = BattleSlotType.General;
        }
        else if(slot.IsDonatedTroops)
        {
            type = BattleSlotType.DonatedTroop;
        }
        else 
        {
            type = BattleSlotType.Troop;
        }

        return type;
    }

}//END class
