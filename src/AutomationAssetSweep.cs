using System.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Test tool that creates one entity for every combination of type, nation, level, action and
/// direction in an "assetautomation" world. It groups the exceptions it catches by message and
/// stack trace, and writes them to a report.
/// </summary>
public class AutomationAssetSweep : MonoBehaviour {

    /// <summary>
    /// One combination to spawn. ec is always null when the struct is built and is never assigned
    /// here. The spawned controller is kept in m_ents instead.
    /// </summary>
    private struct Permutation {

        public TagEnum assetType;
        public Vector3 direction;
        public TagEnum action;
        public TagEnum nation;
        public int level;
        public EntityController ec;

        public Permutation(TagEnum type, Vector3 directionVector, TagEnum displayAction, TagEnum nationToUse, int unitLevel) {

            this.assetType = type;
            this.direction = directionVector;
            this.action = displayAction;
            this.nation = nationToUse;
            this.level = unitLevel;
            this.ec = null;
        }
    }

    /// <summary>
    /// Direction vectors given to isobody.direction. Every permutation is repeated once per entry,
    /// so each entry added multiplies the number of spawns.
    /// </summary>
    private static List<Vector3> m_directions = new List<Vector3>() {

        new Vector3(0.15f, 0.15f),
        new Vector3(0.0f, 0.0f),
        new Vector3(1.0f, -1.0f),
        new Vector3(0.15f, -1.0f),
        new Vector3(-0.15f, -0.15f),
        new Vector3(-1.0f, -0.15f),
        new Vector3(-1.0f, 1.0f),
        new Vector3(-0.15f, 1.0f)
    };

    /// <summary>
    /// DEFAULT means no nation is set on the PlayerModel. Troops and citizens at level 3 or below
    /// are always spawned with DEFAULT.
    /// </summary>
    private static List<TagEnum> m_nations = new List<TagEnum>() {

        TagEnum.CHINA,
        TagEnum.ENGLAND,
        TagEnum.FRANCE,
        TagEnum.GERMANY,
        TagEnum.GREECE,
        TagEnum.JAPAN,
        TagEnum.ROME,
        TagEnum.DEFAULT
    };

    private static List<int> levels = new List<int>() {

        1,
        2,
        3,
        4,
        5,
        6,
        7
    };

    private const int XMAX = 5;
    private const int XMIN = -5;
    private const int YMAX = 5;
    private const int YMIN = -5;
    /// <summary>
    /// BuildPositionsList yields a 10 by 10 grid, which is 100 cells, one per slot. A value above
    /// 100 would index past the end of positions.
    /// </summary>
    private const int MAXSLOTS = 100;

    /// <summary>
    /// All of these lists are static, and only assetPermutations is cleared at the end. A second
    /// run in the same session would add to the positions and to the exception logs left from the
    /// first.
    /// </summary>
    private static List<Vector3> positions = new List<Vector3>();
    private static List<Permutation> assetPermutations = new List<Permutation>();
    private static List<EntityController> m_ents = new List<EntityController>();

    private static GameObject masterObject;

    private static Dictionary<string, List<string>> displayChangeExcpetions = new Dictionary<string, List<string>>();
    private static Dictionary<string, List<string>> creationExceptions = new Dictionary<string, List<string>>();
    private static List<string> cleanupExceptions = new List<string>();

    public static void RunAssetSweep() {

        Main instance = Main.GetInstance();
        instance.LoadJustWorldByFile(instance.pm, "assetautomation");

        masterObject = new GameObject("AutomationAssetSweep");
        masterObject.AddComponent("AutomationAssetSweep");

        BuildPositionsList();
        PreparePermutations();
        
        Main.GetInstance().StartCoroutine(masterObject.GetComponent<AutomationAssetSweep>().Start());
    }

    /// <summary>
    /// Places up to MAXSLOTS entities, then destroys them and waits half a second before the next
    /// batch. It yields every 25 spawns so the frame is not blocked.
    /// </summary>
    public IEnumerator Start() {

        EntityController ec = null;
        string permutationLogName = string.Empty;
        string lastPermutationLogName = string.Empty;
        bool exceptionOnLastPermutationCreate = false;
        int count = 0;

        for (int i = 0; i < assetPermutations.Count; i++) {

            Permutation permutationToAdd = assetPermutations[i];
            ec = null;

            if (count >= MAXSLOTS) {

                foreach(EntityController ent in m_ents) {

                    try {

                        if (ent != null) {

                            GameObject.Destroy(ent.gameObject);
                        }
                    }
                    catch (Exception ex) {

                        HandleCleanupException(ex);
                    }
                } 

                m_ents.Clear();
                count = 0;
                yield return new WaitForSeconds(0.5f);
            }

            // build name of permutation to keep track for
            // logging issues
            permutationLogName = BuildPermutationLogId(permutationToAdd);
            PlayerModel pm = new PlayerModel();            

            if (permutationToAdd.nation != TagEnum.DEFAULT) {

                pm.SetNation(permutationToAdd.nation, true);
            }

            // most likely if we had an exception we get another here
            // ignore action changes
            if (exceptionOnLastPermutationCreate) {

                // Both names contain " [ACTION]" from BuildPermutationLogId, so LastIndexOf never
                // returns -1 here. The prefix left is the asset, nation and level without the
                // action.
                string permAssetName = permutationLogName.Substring(0, permutationLogName.LastIndexOf("[ACTION]"));
                string prevPermAssetName = lastPermutationLogName.Substring(0, lastPermutationLogName.LastIndexOf("[ACTION]"));

                // Skips the remaining actions of a permutation whose creation failed, because the
                // same asset would fail again and fill the report with duplicates.
                if (permAssetName == prevPermAssetName) {

                    continue;
                }
                else {

                    exceptionOnLastPermutationCreate = false;
                }
            }

            // Recorded only for permutations that reach creation, so the comparison above always
            // uses the last attempted asset.
            lastPermutationLogName = permutationLogName;           

            // create
            try {                                                          

                ec = GameObjectFactory.CreateEntityByConfig(permutationToAdd.assetType, pm);
                ec.name = "AUTOMATIONOBJECT";
                ec.SetLevel(permutationToAdd.level);
            }
            catch (Exception ex) {

                // show debugging info here
                exceptionOnLastPermutationCreate = true;

                // ec is non-null only when the factory succeeded and SetLevel threw. The partly
                // built entity is destroyed so it does not stay in the scene.
                if (ec != null) {

                    GameObject.DestroyObject(ec.gameObject);
                }

                HandleEntityCreateException(ex, permutationLogName);
                continue;
            }

            exceptionOnLastPermutationCreate = false;

            try {

                // Added before positioning, so an entity that throws during display setup is still
                // destroyed with its batch.
                m_ents.Add(ec);
                ec.ForcePosition(positions[count]);
                ec.gameObject.SetActive(true);
                ec.isobody.direction = permutationToAdd.direction;
                ec.ChangeDisplayState(permutationToAdd.action, TagEnum.n);
            }
            catch (Exception ex) {

                // show debugging info here
                HandleChangeDisplayException(ex, permutationLogName);
            }

            // Counts up even when the display change fails, because that entity still occupies its
            // grid cell.
            count++;

            if (count % 25 == 0) {

                yield return 0;
            }            
        }

        assetPermutations.Clear();
        EndSweep();

        yield return 0;
    }

    private void HandleChangeDisplayException(Exception ex, string perumtation) {

        // Keying on message plus stack trace gives one report entry per distinct failure, with
        // every permutation that hit it listed underneath.
        string excKey = ex.Message + " - " + ex.StackTrace;

        if (displayChangeExcpetions.ContainsKey(excKey)) {

            displayChangeExcpetions[excKey].Add(perumtation);
        }
        else {

            displayChangeExcpetions.Add(excKey, new List<string>() { perumtation });
        }
    }

    private void HandleEntityCreateException(Exception ex, string permutation) {

        string excKey = ex.Message + " - " + ex.StackTrace;

        if (creationExceptions.ContainsKey(excKey)) {

            creationExceptions[excKey].Add(permutation);
        }
        else {

            creationExceptions.Add(excKey, new List<string>() { permutation });
        }
    }

    private void HandleCleanupException(Exception ex) {

        string excKey = ex.Message + " - " + ex.StackTrace;
        cleanupExceptions.Add(excKey);
    }

    private static  string BuildPermutationLogId(Permutation permutationToId) {

        string name = "[AUTOMATION] [ASSET]";
        name += (permutationToId.assetType.ToString() + " [NATION]");
        // The [ACTION] marker must stay in this name, because the skip check in Start cuts the
        // name at its last occurrence.
        name += (permutationToId.nation + " [LEVEL]");
        name += (permutationToId.level + " [ACTION]");
        name += (permutationToId.action.ToString() + " [DIRECTION]");
        name += permutationToId.direction;

        return name;
    }

    private static void PreparePermutations() {

        PrepareFaunaPermutations();
        PrepareEconoUnitsPermutations();
        PrepareMercPermutations();
        PrepareDefenderPermutations();
        PrepareTroopPermutations();
        PrepareCitizenPermutations();

    }

    private static void PrepareMercPermutations() {

        foreach (TagEnum mercToUse in GlobalVars.mercTypes) {

            foreach (int levelToUse in levels) {

                foreach (TagEnum action in GlobalVars.troopActions) {

                    // mercs don't have these animations
                    if (action == TagEnum.salute || action == TagEnum.die) {
                        continue;
                    }

                    foreach (Vector3 dirToUse in m_directions) {

                        Permutation newAssetPerm = new Permutation(mercToUse, dirToUse, action, TagEnum.DEFAULT, levelToUse);
                        assetPermutations.Add(newAssetPerm);
                    }
                }
            }
        }
    }

    private static void PrepareEconoUnitsPermutations() {

        foreach (TagEnum caravanAction in GlobalVars.caravanActions) {

            // due to caravans not dying via display change perform like mercs

            if (caravanAction == TagEnum.die) {
                continue;
            }

            foreach (Vector3 dirToUse in m_directions) {

                Permutation newAssetPerm = new Permutation(TagEnum.caravan, dirToUse, caravanAction, TagEnum.DEFAULT, 1);
                assetPermutations.Add(newAssetPerm);
            }
        }

        foreach (TagEnum merchantAction in GlobalVars.merchantActions) {

            // due to caravans not dying via display change perform like mercs

            if (merchantAction == TagEnum.die) {
                continue;
            }

            foreach (Vector3 dirToUse in m_directions) {

                Permutation newAssetPerm = new Permutation(TagEnum.merchant, dirToUse, merchantAction, TagEnum.DEFAULT, 1);
                assetPermutations.Add(newAssetPerm);
            }
        }
    }

    private static void PrepareFaunaPermutations() {

        foreach (TagEnum faunaToUse in GlobalVars.faunaTypes) {

            foreach (TagEnum faunaAction in GlobalVars.faunaActions) {

                foreach (Vector3 dirToUse in m_directions) {

                    Permutation newAssetPerm = new Permutation(faunaToUse, dirToUse, faunaAction, TagEnum.DEFAULT, 1);
                    assetPermutations.Add(newAssetPerm);
                }
            }
        }
    }

    private static void PrepareDefenderPermutations() {

        foreach (TagEnum troopToUse in GlobalVars.defenderTypes) {

            foreach (int levelToUse in levels) {

                foreach (TagEnum action in GlobalVars.troopActions) {

                    // defenders don't have these animations
                    if (action == TagEnum.salute || action == TagEnum.die) {
                        continue;
                    }

                    foreach (Vector3 dirToUse in m_directions) {

                        Permutation newAssetPerm = new Permutation(troopToUse, dirToUse, action, TagEnum.DEFAULT, levelToUse);
                        assetPermutations.Add(newAssetPerm);
                    }
                }
            }
        }
    }

    private static void PrepareTroopPermutations() {

        bool doesAttack2Exist = false;
        bool doesSaluteExist = false;

        foreach (TagEnum troopToUse in GlobalVars.troopTypes) {

            doesAttack2Exist = DoesTroopHaveAttack2(troopToUse);
            doesSaluteExist = DoesTroopSalute(troopToUse);

            foreach (TagEnum nationToUse in m_nations) {

                foreach (int levelToUse in levels) {

                    // L4, L5, and L6 troops use a nation overlay
                    // L1, L2, and L3 do not
                    if (levelToUse > 3 && nationToUse == TagEnum.DEFAULT) {
                        continue;
                    }

                    foreach (TagEnum action in GlobalVars.troopActions) {

                        // only add troops whose attack_x asset exists
                        if (!doesAttack2Exist) {

                            continue;
                        }

                        // check if specific troop types and actions exist that
                        // aren't for every troop
                        if (action == TagEnum.salute && !doesSaluteExist) {
                            continue;
                        }

                        // we handle these actions on troops based in their
                        // lifetime - this can throw exceptions otherwise
                        if (action == TagEnum.die) {
                            continue;
                        }

                        foreach (Vector3 dirToUse in m_directions) {

                            // At level 3 or below every nation pass adds the same DEFAULT
                            // permutations again. That gives eight copies each, one per m_nations
                            // entry.
                            if (levelToUse > 3) {

                                Permutation newAssetPerm = new Permutation(troopToUse, dirToUse, action, nationToUse, levelToUse);
                                assetPermutations.Add(newAssetPerm);
                            }
                            else {

                                Permutation newAssetPerm = new Permutation(troopToUse, dirToUse, action, TagEnum.DEFAULT, levelToUse);
                                assetPermutations.Add(newAssetPerm);
                            }
                        }
                    }

                    // do siege check
                    if (troopToUse == TagEnum.batteringram) {

                        foreach (TagEnum sapperAction in GlobalVars.sapperActions) {

                            // only add troops whose attack_x asset exists
                            if (!doesAttack2Exist || (sapperAction == TagEnum.salute && !doesSaluteExist)) {
                                continue;
                            }

                            foreach (Vector3 dirToUse in m_directions) {

                                if (levelToUse > 3) {

                                    Permutation newAssetPerm = new Permutation(troopToUse, dirToUse, sapperAction, nationToUse, levelToUse);
                                    assetPermutations.Add(newAssetPerm);
                                }
                                else {

                                    Permutation newAssetPerm = new Permutation(troopToUse, dirToUse, sapperAction, TagEnum.DEFAULT, levelToUse);
                                    assetPermutations.Add(newAssetPerm);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // are all troops allow to have attack_x states?  this checks if it has an
    // animation for it
    private static bool DoesTroopHaveAttack2(TagEnum troopType) {

        EntityConfig ec = Main.gameConfig.entities[troopType];

        if (ec != null && ec.troopHelperConfig.attackAnimations == 2) {

            return true;
        }

        return false;
    }

    // are all troops allow to have salute states? this checks if it has 
    // an animation for it
    private static bool DoesTroopSalute(TagEnum troopType) {

        EntityConfig ec = Main.gameConfig.entities[troopType];

        if (ec != null) {

            // MAX_TROOP_STATE is used here as the tag that marks a troop able to salute.
            if (ec.tagConfig.tags.Contains((ushort)TagEnum.MAX_TROOP_STATE)) {

                return true;
            }
        }

        return false;
    }

    private static void PrepareCitizenPermutations() {

        TagEnum[] citizenTypes = new TagEnum[] {

            TagEnum.citizen,
            TagEnum.citizen_f
        };

        foreach (TagEnum citizenToUse in citizenTypes) {

            foreach (TagEnum nationToUse in m_nations) {

                foreach (int levelToUse in levels) {

                    foreach (TagEnum action in GlobalVars.citizenActions) {

                        if (action == TagEnum.die) {

                            continue;
                        }

                        foreach (Vector3 dirToUse in m_directions) {

                            if (levelToUse > 3) {

                                Permutation newAssetPerm = new Permutation(citizenToUse, dirToUse, action, nationToUse, levelToUse);
                                assetPermutations.Add(newAssetPerm);
                            }
                            else {

                                Permutation newAssetPerm = new Permutation(citizenToUse, dirToUse, action, TagEnum.DEFAULT, levelToUse);
                                assetPermutations.Add(newAssetPerm);
                            }
                        }
                    }
                }
            }
        }
    }

    private static void BuildPositionsList() {

        // Upper bounds are exclusive, so i and j each run from -5 to 4, giving 100 positions.
        for (int i = XMIN; i < XMAX; i++) {

            for (int j = YMIN; j < YMAX; j++) {

                positions.Add(new Vector3(i, j));
            }
        }

    }

    private static void EndSweep() {

        // The path is absolute, and File.CreateText overwrites any earlier report. If the folder
        // is missing this throws, and the report is lost.
        StreamWriter outputfile = File.CreateText("/temp/automationassetsweeptest.txt");
        outputfile.WriteLine("NEMESIS AUTOMATION - ASSET SWEEP");
        outputfile.WriteLine(DateTime.Now.ToString("F"));
        outputfile.WriteLine("=======================");
        outputfile.WriteLine();

        // entity creation exceptions
        outputfile.WriteLine("EXCEPTIONS ON ENTITY CREATION AND ASSOCIATED ASSETS");
        outputfile.WriteLine("=======================");

        foreach (KeyValuePair<string, List<string>> entry in creationExceptions) {

            outputfile.WriteLine("[ENTITY CREATION EXCEPTION]");
            outputfile.WriteLine(entry.Key);
            outputfile.WriteLine(" ");
            outputfile.WriteLine("Assets Affected:");

            foreach (string asset in entry.Value) {

                outputfile.WriteLine(asset);
            }
        }

        outputfile.WriteLine();
        outputfile.WriteLine();

        outputfile.WriteLine("EXCEPTIONS ON DISPLAY CHANGE AND ASSOCIATED ASSETS");
        outputfile.WriteLine("=======================");

        foreach (KeyValuePair<string, List<string>> entry in displayChangeExcpetions) {
            
            outputfile.WriteLine("[DISPLAY CHANGE EXCEPTION]");
            outputfile.WriteLine(entry.Key);
            outputfile.WriteLine(" ");
            outputfile.WriteLine("Assets Affected:");

            foreach (string asset in entry.Value) {

                outputfile.WriteLine(asset);
            }
        }

        // close out file
        outputfile.Close();
    }

}
