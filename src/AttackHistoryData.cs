/*
 * Holds one attack history record (both players, loot, rating changes, troops, tactics, blessings
 * and replay info) and converts it to and from dictionary form. GetSaveObject flattens the fields
 * into one string-keyed dictionary and writes some numbers as strings. LoadObject reads a
 * different, nested shape: an outer dictionary whose metadata value is a JSON string, whose ahd
 * key holds a further JSON string with most of the attack fields. The constructor creates every
 * collection, so a new record saves with empty collections rather than nulls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JsonFx.Json;

public class AttackHistoryData
{
    public PlayerID attackee;
    public int attackeeAllianceCrest;
    public PlayerID attacker;
    public int attackerAllianceCrest;
    public int replayId;
    public string replayUrl;
    public int replayVer;
    public double attackTime;
    public int goldStolen;
    public int foodStolen;
    public int defenseReward;
    public int troopsDestroyed;
    public int ratingDelta;
    public int attackerRatingDelta;
    public int defenderRatingDelta;
    public List<TroopModel> troopsUsed;
    public List<TagEnum> tacticsUsed;
    public Dictionary<TagEnum, int> tacticsUsedLevels;
    public int attackerLevel;
    public int attackeeLevel;
    public List<TagEnum> starTypesEarned;
    public string gameDataVersion;
    public Dictionary<TagEnum, int> tradeGoodsStolen;
    public int boost_storage_refund;
    public bool isRevengeAttack;
    public List<TagEnum> blessingsUsed;
    public bool seen;
    public bool revenged;
    public bool redeemed;
    /// <summary>
    /// Alliance names and the message default to empty strings, so they save as empty rather than
    /// null when the record was never loaded or the optional alliance keys were absent.
    /// </summary>
    public string attackeeAllianceName = string.Empty;
    public string attackerAllianceName = string.Empty;
    /// <summary>
    /// uniqueId and starsWon start at -1, and LoadObject overwrites them. A record that was never
    /// loaded, or whose load failed before these keys, keeps -1.
    /// </summary>
    public int uniqueId = -1;
    public string attackerMessage = string.Empty;
    public int starsWon = -1;
    public string timestamp = string.Empty;

    public AttackHistoryData()
    {
        // attackee and attacker are created here because GetSaveObject and LoadObject read and
        // write their id and name directly.
        attackee = new PlayerID();
        attacker = new PlayerID();
        troopsUsed = new List<TroopModel>();
        tacticsUsed = new List<TagEnum>();
        tacticsUsedLevels = new Dictionary<TagEnum, int>();
        starTypesEarned = new List<TagEnum>();
        tradeGoodsStolen = new Dictionary<TagEnum, int>();
        blessingsUsed = new List<TagEnum>();
    }

    /// <summary>
    /// Returns a new dictionary, but the collection fields go in by reference. Later changes to
    /// this record's lists and dictionaries therefore show up in a saved object that has not yet
    /// been serialized.
    /// </summary>
    public object GetSaveObject()
    {
        Dictionary<string, object> saveObject = new Dictionary<string, object>();
        saveObject["uniqueId"] = uniqueId;
        saveObject["attackeeName"] = attackee.name;
        saveObject["attackerName"] = attacker.name;
        saveObject["attackeeId"] = attackee.id;
        saveObject["attackeeAllianceName"] = attackeeAllianceName;
        saveObject["attackeeAllianceCrest"] = attackeeAllianceCrest;
        saveObject["attackerId"] = attacker.id;
        saveObject["attackerAllianceName"] = attackerAllianceName;
        saveObject["attackerAllianceCrest"] = attackerAllianceCrest;
        saveObject["attackerMessage"] = attackerMessage;
        // Several numeric fields are saved as strings. LoadObject parses the matching keys with
        // int.Parse and double.Parse, so the two formats must stay in step.
        saveObject["attackTime"] = attackTime.ToString(CultureInfo.InvariantCulture);
        saveObject["goldStolen"] = goldStolen.ToString();
        saveObject["foodStolen"] = foodStolen.ToString();
        saveObject["troopsDestroyed"] = troopsDestroyed.ToString();
        saveObject["defenseReward"] = defenseReward.ToString();
        saveObject["replayId"] = replayId.ToString();
        // Saved under the key stars as an int, while the loot counts above are saved as strings.
        saveObject["stars"] = starsWon;
        saveObject["ratingDelta"] = ratingDelta;
        saveObject["attackerRatingDelta"] = attackerRatingDelta;
        saveObject["defenderRatingDelta"] = defenderRatingDelta;
        saveObject["attackerLevel"] = attackerLevel;
        saveObject["attackeeLevel"] = attackeeLevel;
        saveObject["troopsUsed"] = troopsUsed;
        saveObject["tacticsUsed"] = tacticsUsed;
        saveObject["tacticsUsedLevels"] = tacticsUsedLevels;
        saveObject["blessingsUsed"] = blessingsUsed;
        saveObject["starTypesEarned"] = starTypesEarned;
        saveObject["gameDataVersion"] = gameDataVersion;
        saveObject["tradeGoodsStolen"] = tradeGoodsStolen;
        saveObject["boost_storage_refund"] = boost_storage_refund.ToString();
        saveObject["isRevengeAttack"] = isRevengeAttack;
        return saveObject;
    }

    public void GetSaveObject2()
    {

    }

    /// <summary>
    /// Returns without change for non-dictionary input or a metadataVersion below 3. Inside the
    /// try, any missing required key, wrong cast or bad number is logged and ends the load. Fields
    /// set before that point keep their new values, and later fields keep their previous ones.
    /// </summary>
    public void LoadObject(object data)
    {
        Dictionary<string, object> parsedDocument = data as Dictionary<string, object>;
        if (parsedDocument == null)
            return;

        try
        {
            // The (int) cast unboxes, so the value must be a boxed int; a long or double throws
            // InvalidCastException, which is caught below. Versions 0 to 2 return with nothing
            // read; 3 and up continue.
            int metaDataVersion = (int)parsedDocument["metadataVersion"];
            if (metaDataVersion < 3)
                return;
            string metaDataString = (string)parsedDocument["metadata"];
            timestamp = parsedDocument["timestamp"].ToString();
            // The document holds two levels of embedded JSON. metadata is a JSON string whose ahd
            // key is another JSON string, and extraInfoDoc is that inner object, which supplies
            // most of the fields below.
            Dictionary<string, object> metaDataDoc = JsonReader.Deserialize(metaDataString) as Dictionary<string, object>;

            Dictionary<string, object> attacker_player = parsedDocument["attackerPlayer"] as Dictionary<string, object>;
            string extraInfo = (string)metaDataDoc["ahd"];
            Dictionary<string, object> extraInfoDoc = JsonReader.Deserialize(extraInfo) as Dictionary<string, object>;
            // The three flags are optional. Absent keys keep the current values, which are false
            // on a new record.
            if (parsedDocument.ContainsKey("hasClientSeen"))
            {
                seen = (bool)parsedDocument["hasClientSeen"];
            }
            if (parsedDocument.ContainsKey("redeemed"))
            {
                redeemed = (bool)parsedDocument["redeemed"];
            }

            if (parsedDocument.ContainsKey("revenged"))
            {
                revenged = (bool)parsedDocument["revenged"];
            }

            // The attacker comes from the outer document's attackerPlayer, while the attackee
            // comes from the inner ahd data.
            attacker.id = (int)attacker_player["userId"];
            attacker.name = (string)attacker_player["name"];
            attackee.id = (int)extraInfoDoc["attackeeId"];
            attackee.name = (string)extraInfoDoc["attackeeName"];
            attackerMessage = (string)extraInfoDoc["attackerMessage"];
            // attackTime is stored as a string with a dot decimal separator, so it is parsed
            // with the invariant culture regardless of the device locale.
            attackTime = double.Parse((string)extraInfoDoc["attackTime"], CultureInfo.InvariantCulture);
            // foodStolen and goldStolen are required strings parsed as integers. A value like
            // "12.5", or a plain number instead of a string, throws and ends the load.
            foodStolen = int.Parse((string)extraInfoDoc["foodStolen"]);
            goldStolen = int.Parse((string)extraInfoDoc["goldStolen"]);

            if (extraInfoDoc.ContainsKey("defenseReward"))
                defenseReward = int.Parse((string)extraInfoDoc["defenseReward"]);
            if (extraInfoDoc.ContainsKey("boost_storage_refund"))
                boost_storage_refund = int.Parse((string)extraInfoDoc["boost_storage_refund"]);
            if (extraInfoDoc.ContainsKey("troopsDestroyed"))
                troopsDestroyed = int.Parse((string)extraInfoDoc["troopsDestroyed"]);

            // stars is required and unboxed as an int, unlike the string-encoded counts above.
            starsWon = (int)extraInfoDoc["stars"];
            if (extraInfoDoc.ContainsKey("ratingDelta"))
                ratingDelta = (int)extraInfoDoc["ratingDelta"];
            if (extraInfoDoc.ContainsKey("attackerRatingDelta"))
                attackerRatingDelta = (int)extraInfoDoc["attackerRatingDelta"];
            if (extraInfoDoc.ContainsKey("defenderRatingDelta"))
                defenderRatingDelta = (int)extraInfoDoc["defenderRatingDelta"];
            if (extraInfoDoc.ContainsKey("attackerLevel"))
                attackerLevel = (int)extraInfoDoc["attackerLevel"];

            // Collections are appended to, not replaced, so calling LoadObject twice on one record
            // duplicates list entries.
            if (extraInfoDoc.ContainsKey("troopsUsed"))
            {
                if (troopsUsed == null)
                {
                    troopsUsed = new List<TroopModel>();
                }
                // If troopsUsed is not an array of dictionaries, the as-cast yields null and
                // troops are skipped without error. Each entry must have troopType, level, nation
                // and numTroops.
                Dictionary<string, object>[] troopDictionary = (extraInfoDoc["troopsUsed"]) as Dictionary<string, object>[];
                if (troopDictionary != null)
                {
                    foreach (Dictionary<string, object> obj in troopDictionary)
                    {
                        TroopModel troopModel = new TroopModel(Tag.GetTagFromString((string)obj["troopType"]), (int)obj["level"], Tag.GetTagFromString((string)obj["nation"]), (int)obj["numTroops"]);
                        troopsUsed.Add(troopModel);
                    }
                }
            }
            if (extraInfoDoc.ContainsKey("tacticsUsed"))
            {
                if (tacticsUsed == null)
                {
                    tacticsUsed = new List<TagEnum>();
                }
                // Unlike troopsUsed, a value that is not an object array leaves temp null, and the
                // foreach then throws; the outer catch logs it and the load ends.
                object[] temp = extraInfoDoc["tacticsUsed"] as object[];
                foreach (object obj in temp)
                {
                    tacticsUsed.Add(Tag.GetTagFromString((string)obj));
                }
            }
            if (extraInfoDoc.ContainsKey("tacticsUsedLevels"))
            {
                if (tacticsUsedLevels == null)
                {
                    tacticsUsedLevels = new Dictionary<TagEnum, int>();
                }
                Dictionary<string, object> temp = extraInfoDoc["tacticsUsedLevels"] as Dictionary<string, object>;

                // Convert.ToInt32 accepts any numeric value or numeric string, unlike the (int)
                // unboxing used elsewhere. Add throws if the tag already has a level, for example
                // when two keys map to one tag or the record is loaded twice.
                foreach (KeyValuePair<string, object> kvp in temp)
                {
                    tacticsUsedLevels.Add(Tag.GetTagFromString(kvp.Key), System.Convert.ToInt32(kvp.Value));
                }
            }
            if (extraInfoDoc.ContainsKey("blessingsUsed"))
            {
                if (blessingsUsed == null)
                {
                    blessingsUsed = new List<TagEnum>();
                }
                object[] temp = extraInfoDoc["blessingsUsed"] as object[];
                foreach (object obj in temp)
                {
                    blessingsUsed.Add(Tag.GetTagFromString((string)obj));
                }
            }
            if (extraInfoDoc.ContainsKey("starTypesEarned"))
            {
                if (starTypesEarned == null)
                {
                    starTypesEarned = new List<TagEnum>();
                }
                object[] temp = extraInfoDoc["starTypesEarned"] as object[];
                foreach (object obj in temp)
                {
                    starTypesEarned.Add(Tag.GetTagFromString((string)obj));
                }
            }
            if (extraInfoDoc.ContainsKey("tradeGoodsStolen"))
            {
                if (tradeGoodsStolen == null)
                {
                    tradeGoodsStolen = new Dictionary<TagEnum, int>();
                }
                Dictionary<string, object> tradeGoodsDocument = (extraInfoDoc["tradeGoodsStolen"] as Dictionary<string, object>);
                if (tradeGoodsDocument != null)
                {
                    // The indexer overwrites instead of throwing, so if two keys map to one tag,
                    // the last amount wins.
                    foreach (KeyValuePair<string, object> kvp in tradeGoodsDocument)
                    {
                        TagEnum tag = Tag.GetTagFromString(kvp.Key);
                        int amount = (int)kvp.Value;
                        tradeGoodsStolen[tag] = amount;
                    }
                }
            }
            // uniqueId and replayId are required. The replay URL and version come from the outer
            // document, not from the ahd data.
            uniqueId = (int)extraInfoDoc["uniqueId"];
            replayId = int.Parse((string)extraInfoDoc["replayId"]);
            replayUrl = (string)parsedDocument["replayDataUrl"];
            replayVer = (int)parsedDocument["replayDataVersion"];
            if (extraInfoDoc.ContainsKey("gameDataVersion"))
            {
                gameDataVersion = (string)extraInfoDoc["gameDataVersion"];
            }
            // Alliance data, attackee level and the revenge flag are optional and keep their
            // defaults when absent.
            if (extraInfoDoc.ContainsKey("attackeeAllianceName"))
                attackeeAllianceName = (string)extraInfoDoc["attackeeAllianceName"];
            if (extraInfoDoc.ContainsKey("attackeeAllianceCrest"))
                attackeeAllianceCrest = (int)extraInfoDoc["attackeeAllianceCrest"];
            if (extraInfoDoc.ContainsKey("attackerAllianceName"))
                attackerAllianceName = (string)extraInfoDoc["attackerAllianceName"];
            if (extraInfoDoc.ContainsKey("attackerAllianceCrest"))
                attackerAllianceCrest = (int)extraInfoDoc["attackerAllianceCrest"];
            if (extraInfoDoc.ContainsKey("attackeeLevel"))
                attackeeLevel = (int)extraInfoDoc["attackeeLevel"];

            if (extraInfoDoc.ContainsKey("isRevengeAttack"))
                isRevengeAttack = (bool)extraInfoDoc["isRevengeAttack"];
        }
        catch (Exception e)
        {
            // Only the exception message is logged, not the stack trace or the key that failed.
            DBG.Log("Exception loading AHD: " + e.Message, DBG.LogSeverity.ERROR);
        }
    }
}
