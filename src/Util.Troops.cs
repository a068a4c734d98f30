/*
 * Collects static game helpers: upgrade-requirement lookups over the armory, fort and temple
 * upgrade configs, sprite-name builders, grid-code queries, camera control, SHA-1 hashing, GZIP
 * and LZMA byte helpers, resource audio, buff visuals and troop spawning. Many methods read shared
 * game state through Main.GetInstance(), such as the player model, tag query, world, server and
 * input. The LZMA compressor and both LZMA decompressors share one layout: five coder property
 * bytes, an eight-byte little-endian size, then the compressed stream. Buff visuals route through
 * GetParticleFromBuff, so ShowBuffEffect plays and HideBuffEffect stops the same particle for a
 * buff.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using UnityEngine;

using SevenZip;

public static partial class Util
{
    #region Blacksmith Helpers
    /// <summary>
    /// Returns the building upgrade level the player needs next for this troop, or 0 when no config
    /// qualifies. A locked non-general looks for the level whose item deltas carry the UNLOCK_ tag.
    /// Otherwise, max-level deltas tagged LEVEL_ are summed level by level, and the first level
    /// whose running total exceeds the troop's current level is returned.
    /// </summary>
    public static int GetBlacksmithRequirement(TagEnum troopType)
    {
        int blacksmithLevel = 0;
        bool unlocked = Main.GetInstance().pm.IsTroopUnlocked(troopType);
        TagEnum reqTag = TagEnum.NULL;
        EntityConfig blacksmithConfig = EntityConfig.Get(TagEnum.armory);
        // Generals read the fort's upgrade list instead of the armory's, and they always take the
        // level branch, even while locked.
        bool isGeneral = TroopConfig.GetType(troopType) == TagEnum.general;
        if (isGeneral)
        {
            blacksmithConfig = EntityConfig.Get(TagEnum.fort);
        }

        if (!unlocked && !isGeneral)
        {
            reqTag = Tag.GetTagFromString("UNLOCK_" + troopType.ToString().ToUpper());
            List<UpgradeConfig> upgradeConfigs = blacksmithConfig.upgradeHelperConfig.upgradeConfigs;
            // The break on a match leaves only the inner loop, so the scan goes on through later
            // configs; the last config in list order that carries the unlock tag sets the result.
            foreach (UpgradeConfig uConfig in upgradeConfigs)
            {
                int myBSLevel = uConfig.level;
                foreach (DeltaConfig dConfig in uConfig.nonPersistentItemDeltas)
                {
                    if (dConfig.tag == reqTag)
                    {
                        blacksmithLevel = myBSLevel;
                        break;
                    }
                }
            }
        }
        else
        {
            reqTag = Tag.GetTagFromString("LEVEL_" + troopType.ToString().ToUpper());
            int currentTroopLevel = Main.GetInstance().pm.GetTroopLevel(troopType);
            List<UpgradeConfig> upgradeConfigs = blacksmithConfig.upgradeHelperConfig.upgradeConfigs;
            // newLevel is a running total across configs in list order, not the delta of a single
            // config.
            int newLevel = 0;
            foreach (UpgradeConfig uConfig in upgradeConfigs)
            {
                int myBSLevel = uConfig.level;
                foreach (DeltaConfig dConfig in uConfig.nonPersistentMaxPlayerDeltas)
                {
                    if (dConfig.isMax && dConfig.tag == reqTag)
                    {
                        newLevel += dConfig.GetAmount();
                    }
                }
                // Example: with +1 at building level 1, +1 at level 2 and a troop at level 1, the
                // total is 1 after level 1 (not above 1) and 2 after level 2, so 2 is returned. A
                // troop already at the summed maximum never passes this test and returns 0.
                if (newLevel > currentTroopLevel)
                {
                    blacksmithLevel = myBSLevel;
                    break;
                }
            }
        }
        return blacksmithLevel;
    }

    /// <summary>
    /// Sums the LEVEL_ max deltas of every config up to and including the first whose level reaches
    /// blacksmithLevel, giving the troop's level cap at that building level. It is the reverse
    /// lookup of the level branch in GetBlacksmithRequirement, using the same fort-or-armory
    /// choice.
    /// </summary>
    public static int GetBlacksmithTroopLevel(TagEnum troopType, int blacksmithLevel)
    {
        TagEnum reqTag = TagEnum.NULL;
        EntityConfig blacksmithConfig = EntityConfig.Get(TagEnum.armory);
        bool isGeneral = TroopConfig.GetType(troopType) == TagEnum.general;
        int newLevel = 0;
        if (isGeneral)
        {
            blacksmithConfig = EntityConfig.Get(TagEnum.fort);
        }

        reqTag = Tag.GetTagFromString("LEVEL_" + troopType.ToString().ToUpper());
        List<UpgradeConfig> upgradeConfigs = blacksmithConfig.upgradeHelperConfig.upgradeConfigs;
        foreach (UpgradeConfig uConfig in upgradeConfigs)
        {
            int myBSLevel = uConfig.level;
            foreach (DeltaConfig dConfig in uConfig.nonPersistentMaxPlayerDeltas)
            {
                if (dConfig.isMax && dConfig.tag == reqTag)
                {
                    // This sums GetAmount, like the requirement methods, so a delta worth
                    // 2 levels adds 2 here.
                    newLevel += dConfig.GetAmount();
                }
            }
            // The check follows the summing, so the config that reaches blacksmithLevel is
            // counted. Example: configs at levels 1, 2 and 3, each adding 1, with blacksmithLevel
            // 2, give 2. A blacksmithLevel above every config sums them all, and 0 or less stops
            // after the first.
            if (myBSLevel >= blacksmithLevel)
            {
                break;
            }
        }
        return newLevel;
    }
    #endregion

    #region Temple Helpers
    /// <summary>
    /// Returns the lowest spell factory level whose summed max deltas for this spell reach the
    /// spell's current level, or 0 when none do.
    /// </summary>
    public static int GetTempleRequirement(TagEnum spellType)
    {
        TagEnum reqTag = Tag.GetTagFromString("LEVEL_" + Tag.GetStringFromTag(spellType).ToUpper());
        // One is subtracted so that the test below, newAmount > level - 1, means newAmount >=
        // level. Example: a spell at level 1 gives 0 here, so the first config with a matching
        // delta of 1 is returned.
        int currentSpellLevel = SpellMgr.instance.GetSpellLevel(spellType) - 1;
        int newAmount = 0;
        EntityConfig templeConfig = EntityConfig.Get(TagEnum.spell_factory);
        List<UpgradeConfig> upgradeConfigs = templeConfig.upgradeHelperConfig.upgradeConfigs;
        foreach (UpgradeConfig uConfig in upgradeConfigs)
        {
            int myBSLevel = uConfig.level;
            List<DeltaConfig> deltaConfigs = uConfig.nonPersistentMaxPlayerDeltas;
            foreach (DeltaConfig dConfig in deltaConfigs)
            {
                if (dConfig.isMax && dConfig.tag == reqTag)
                {
                    newAmount += dConfig.GetAmount();
                }
            }
            if (newAmount > currentSpellLevel) 
            {
                return myBSLevel;
            }
        }
        return 0;
    }
    #endregion

    /// <summary>
    /// Replaces the local player's own name with "you" and can capitalise the first character, so
    /// "you" becomes "You" at the start of a sentence. Other names pass through, apart from that
    /// optional capital.
    /// </summary>
    public static string GetFormattedPlayerName(string name, bool shouldCapitalize = false)
    {
        // Get Formatted name, expectation is "you"
        string formattedName = name == Main.GetInstance().player.id.name ? "you" : name;
        if (shouldCapitalize && !string.IsNullOrEmpty(formattedName))
        {
            // Only the first character changes case; the rest of the name keeps its casing. Null
            // or empty names skip this block.
            if (formattedName.Length == 1)
            {
                formattedName = char.ToUpper(formattedName[0]).ToString();
            }
            else if (formattedName.Length > 1)
            {
                formattedName = char.ToUpper(formattedName[0]) + formattedName.Substring(1, formattedName.Length - 1);
            }
        }
        return formattedName;
    }

    /// <summary>
    /// Builds a troop's sprite name for a level. The mercenary, general, bonus_troop and
    /// ctw_defender types use the bare enum name, defenders get their own pattern, and every other
    /// troop gets a lowercased level, nation or art prefix, and troop name.
    /// </summary>
    public static string GetUnitSpriteName(TagEnum troop, int level, string nationOverride = "")
    {
        TagEnum troopType = TroopConfig.GetType(troop);
        if (troopType == TagEnum.mercenary ||
            troopType == TagEnum.general ||
            troopType == TagEnum.bonus_troop ||
            troopType == TagEnum.ctw_defender)
        {
            return troop.ToString();
        }
        else if (troopType == TagEnum.defender)
        {
            // Defenders drop the "defender_" prefix and add the art-set prefix, falling back to
            // "m". Example: a tag string "defender_x" at level 3 with prefix "m" gives
            // "level_3_m_x". Unlike the path below, this result is not lowercased.
            string artset = Tag.GetStringFromTag(troop);
            artset = artset.Replace("defender_", string.Empty);

            string prefix = NationConfig.GetArtSetPrefix(null);

            if (nationOverride != string.Empty)
            {
                prefix = NationConfig.Get(Tag.GetTagFromString(nationOverride.ToUpper())).artprefix;
            }

            if (string.IsNullOrEmpty(prefix))
            {
                prefix = "m";
            }
            return "level_" + level + "_" + prefix + "_" + artset;
        }
        // get the expected nation of the troop for the level
        string nationSpritePrefix = "level_" + level + "_";
        // nationType is the troop's nation variant for the player's nation at this level,
        // lowercased; "default" means the troop uses the shared art-set prefix instead.
        string nationType = TroopConfig.GetNationConfigLookup(troop, Main.GetInstance().pm.GetNation(), level).ToString().ToLower();

        string nationArtsetPrefix = NationConfig.GetArtSetPrefix(null);
        TagEnum overrideNationTag = TagEnum.DEFAULT;
        bool hasOverrideTroopNation = false;
        // An override nation that has its own variant of this troop at this level replaces
        // nationType. Otherwise, the troop falls back to default art drawn with the override
        // nation's art prefix.
        if (nationOverride != string.Empty)
        {
            overrideNationTag = Tag.GetTagFromString(nationOverride.ToUpper());
            hasOverrideTroopNation = TroopConfig.HasNation(troop, overrideNationTag, level);
            if (hasOverrideTroopNation)
            {
                nationType = nationOverride;
            }
            else
            {
                nationArtsetPrefix = NationConfig.Get(overrideNationTag).artprefix;
                nationType = "default";
            }
        }
        
        // Both casings are compared because nationType may hold nationOverride exactly as the
        // caller passed it. Example: level 2, a default nation type and an empty art prefix give
        // "level_2_m_" plus the troop name, then the whole string is lowercased.
        if (nationType != "default" && nationType != "DEFAULT")
        {
            nationSpritePrefix += nationType + "_";
        }
        else if (nationArtsetPrefix != string.Empty)
        {
            nationSpritePrefix += nationArtsetPrefix + "_";
        }
        else
        {
            nationSpritePrefix += "m_";
        }
        nationSpritePrefix += troop.ToString();
        nationSpritePrefix = nationSpritePrefix.ToLower();
        return nationSpritePrefix;
    }

    /// <summary>
    /// Uses the same four troop types as the level-independent branch of GetUnitSpriteName. Any
    /// other troop returns an empty string, marking a sprite that depends on level.
    /// </summary>
    public static string GetNonLevelBasedUnitSpriteName(TagEnum troop)
    {
        TagEnum troopType = TroopConfig.GetType(troop);
        if (troopType == TagEnum.mercenary ||
            troopType == TagEnum.general ||
            troopType == TagEnum.bonus_troop ||
            troopType == TagEnum.ctw_defender)
        {
            return troop.ToString();
        }

        return string.Empty;
    }

    #region Master Raid Map Data Methods
    public static void LoadMasterRaidMapData(string raidMapName, Action<object> OnComplete)
    {
        // These three methods forward their arguments to the server object unchanged; OnComplete
        // is passed through for the server to invoke.
        Main.GetInstance().GetServer().LoadMasterRaidMapData(raidMapName, OnComplete);
    }

    public static void UpdateMasterRaidMapData(string raidMapName, object raidMapData)
    {
        Main.GetInstance().GetServer().UpdateMasterRaidMapData(raidMapName, raidMapData);
    }

    public static void InsertMasterRaidMapData(string raidMapName, object raidMapData)
    {
        Main.GetInstance().GetServer().InsertMasterRaidMapData(raidMapName, raidMapData);
    }
    #endregion

    #region Grid Code Methods
    public static bool HasGridCode(Vector3 isoPos, World.GridCode gridCode)
    {
        // Isometric positions are converted to world grid coordinates, and the int casts truncate
        // toward zero, so a point at x = 3.9 tests column 3.
        Vector3 wPos = GetWorldCoordinatesOfPosition(isoPos);
        return Main.GetInstance().m_world.HasCode((int) wPos.x, (int) wPos.y, gridCode);
    }

    public static bool HasGridCode(int worldX, int worldY, World.GridCode gridCode)
    {
        return Main.GetInstance().m_world.HasCode(worldX, worldY, gridCode);
    }

    public static bool IsOpenOrPartialBlockedGridSquare(Vector3 isoPos)
    {
        Vector3 wPos = GetWorldCoordinatesOfPosition(isoPos);
        return m_world.IsOpenOrPartialBlockedGridSquare((int) wPos.x, (int) wPos.y);
    }
    
    public static bool IsCompletelyOpenGridSquare(Vector3 isoPos)
    {
        Vector3 wPos = GetWorldCoordinatesOfPosition(isoPos);
        return m_world.IsCompletelyOpenGridSquare((int) wPos.x, (int) wPos.y);
    }
    #endregion

    #region Debug Drawing Helper Methods

    public static void VisualizePoints(object refLookup, List<Vector3> points, Color color)
    {
        // The main camera must carry a LineDebugRenderer; otherwise GetComponent returns null and
        // this call throws.
        Camera.main.gameObject.GetComponent<LineDebugRenderer>().UpdateVerts(refLookup, points, color);
    }

    #endregion
    public static int AddRewardVariance(int midpoint)
    {         
        // Multiplies before dividing so that integer division keeps the percentage. Example: if
        // REWARD_VARIANCE were 10, a midpoint of 200 gives a range of 20 and a result from 180 to
        // 220 inclusive. A midpoint of 5 gives a range of 0 and always returns 5.
        int range = ((GlobalVars.REWARD_VARIANCE * midpoint) / 100);
        return RandomRangeInclusive(midpoint - range, midpoint + range);
    }

    public static bool ExistsAdjacentCellWithGridCode(int x, int y, World.GridCode gridCode, bool checkDiagonals = false)
    {
        int width = Main.GetInstance().GetWorld().Width;
        int height = Main.GetInstance().GetWorld().Height;

        // A centre outside the grid returns false at once. Each neighbour test checks its own
        // bounds first, so edge cells skip missing neighbours, and the centre cell itself is never
        // tested.
        if(x >= width || x < 0 || y >= height || y < 0)
        {
            return false;
        }
        if(x + 1 < width && World.CheckCodeBit(m_world.GetCodes(x + 1, y), gridCode))
        {
            return true;
        }
        if(x - 1 >= 0 && World.CheckCodeBit(m_world.GetCodes(x - 1, y), gridCode))
        {
            return true;
        }
        if (y + 1 < height && World.CheckCodeBit(m_world.GetCodes(x, y + 1), gridCode))
        {
            return true;
        }
        if (y - 1 >= 0 && World.CheckCodeBit(m_world.GetCodes(x, y - 1), gridCode))
        {
            return true;
        }
        // Diagonals are tested only when asked for, after the four edge neighbours have been
        // checked in the order +x, -x, +y, -y.
        if (checkDiagonals)
        {
            if (x + 1 < width && y + 1 < height && World.CheckCodeBit(m_world.GetCodes(x + 1, y + 1), gridCode))
            {
                return true;
            }
            if (x + 1 < width && y - 1 >= 0 && World.CheckCodeBit(m_world.GetCodes(x + 1, y - 1), gridCode))
            {
                return true;
            }
            if (x - 1 >= 0 && y + 1 < height && World.CheckCodeBit(m_world.GetCodes(x - 1, y + 1), gridCode))
            {
                return true;
            }
            if (x - 1 >= 0 && y - 1 >= 0 && World.CheckCodeBit(m_world.GetCodes(x - 1, y - 1), gridCode))
            {
                return true;
            }
        }
        return false;
    }

    public static EntityController GetCurrentWorldTownHall()
    {
        // Returns the first entity tagged town_hall, or null when the world has none.
        IList<EntityController> destinationTownhall = Main.GetInstance().tagQuery.Get(TagEnum.town_hall);
        if (destinationTownhall.Count > 0)
        {
            return destinationTownhall[0];
        }
        return null;
    }

    public static int GetMaxLevelBuilding(TagEnum type)
    {
        IList<EntityController> buildings = Main.GetInstance().tagQuery.Get(type);
        // Starts at 1, so the result is 1 when no building of this type exists, and buildings
        // reporting a level below 1 cannot lower it.
        int maxBuildingLevel = 1;
        foreach (EntityController ec in buildings)
        {
            if (ec.GetLevel() > maxBuildingLevel)
                maxBuildingLevel = ec.GetLevel();
        }
        return maxBuildingLevel;
    }

    /// <summary>
    /// Locks all input.
    /// Convenience method for calling Main.GetInstance().GameInput.LockCamera() from anywhere.
    /// </summary>
    public static void LockCamera()
    {
        Main.GetInstance().GameInput.LockCamera();
    }

    /// <summary>
    /// Unlocks all input.
    /// Convenience method for calling GameInput.UnlockCamera from anywhere.
    /// </summary>
    public static void UnlockCamera()
    {
        Main.GetInstance().GameInput.UnlockCamera();
    }

    public static void LockCameraPan()
    {
        Main.GetInstance().GameInput.LockCameraPan();
    }

    public static void UnlockCameraPan()
    {
        Main.GetInstance().GameInput.UnlockCameraPan();
    }

    public static void LookAtAndZoom(EntityController entityController, float amount)
    {
        // The zoom is set right after the centring call returns, not in its callback, which is a
        // no-op here.
        CenterCameraOnIsoPosition(entityController.isobody.position, () => { });
        CameraHelper.OrthographicSize = amount;
    }

    public static void LookAt(EntityController entityController)
    {
        // Unlike LookAtAndZoom, this moves the camera transform straight to the entity's screen
        // position; GetCameraIsoPosition does the reverse conversion.
        Camera.main.transform.position = IsoTransform.iso2Screen(entityController.isobody.position);
    }

    public static Vector3 GetCameraIsoPosition()
    {
        return IsoTransform.screen2Iso(Camera.main.transform.position);
    }

    public static string CalculateFileSHA1(string path)
    {
        // Streams the file through a buffered reader and returns the 20-byte digest as 40
        // uppercase hex characters. FileMode.Open throws if the file does not exist.
        using (FileStream fs = new FileStream(path, FileMode.Open))
        using (BufferedStream bs = new BufferedStream(fs))
        using (SHA1Managed sha1 = new SHA1Managed())
        {
            byte[] hash = sha1.ComputeHash(bs);
            StringBuilder formatted = new StringBuilder(2 * hash.Length);
            foreach (byte b in hash)
            {
                formatted.AppendFormat("{0:X2}", b);
            }
            return formatted.ToString();
        }
    }

    public static string CalculateStringSHA1(string value)
    {
        // The string is hashed as the bytes StreamWriter writes (UTF-8 without a byte-order mark
        // by default), so the result matches the SHA-1 of the string's UTF-8 text.
        using (Stream stream = GenerateStreamFromString(value))
        using (SHA1Managed sha1 = new SHA1Managed())
        {
            byte[] hash = sha1.ComputeHash(stream);
            StringBuilder formatted = new StringBuilder(2 * hash.Length);
            foreach (byte b in hash)
            {
                formatted.AppendFormat("{0:X2}", b);
            }
            return formatted.ToString();
        }
    }

    public static Stream GenerateStreamFromString(string s)
    {
        MemoryStream stream = new MemoryStream();
        // The writer is flushed, not disposed, because disposing it would also close the stream
        // being returned. Rewinding to 0 lets the caller read from the start.
        StreamWriter writer = new StreamWriter(stream);
        writer.Write(s);
        writer.Flush();
        stream.Position = 0;
        return stream;
    }

    public static byte[] CompressGZIP(byte[] inBytes)
    {
        System.IO.Stream s = new System.IO.MemoryStream();
        ICSharpCode.SharpZipLib.GZip.GZipOutputStream gzipStream = new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(s);

        gzipStream.Write( inBytes, 0, inBytes.Length );
        // Finish writes the GZIP trailer without closing the MemoryStream, so the complete
        // compressed output can still be read back below.
        gzipStream.Finish();

        // The compressed length is known from the stream, so a single Read into an array of
        // exactly that size copies it out.
        byte[] ret = new byte[s.Length];
        s.Position = 0;
        s.Read(ret, 0, (int)s.Length);

        gzipStream.Close();
        s.Close();
        return ret;
    }

    public static byte[] DecompressGZIP(byte[] inBytes)
    {
        System.IO.MemoryStream ms = new System.IO.MemoryStream(inBytes);
        ms.Position = 0;

        System.IO.Stream s = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(ms);
        s.Flush();

        // The decompressed size is not known in advance, so the GZIP stream is drained in chunks.
        byte[] ret = ReadAllBytesFromStream(s);

        s.Close();
        ms.Close();

        return ret;
    }

    /// <summary>
    /// Reads 4096-byte chunks until Read returns 0 and returns everything gathered, so it works on
    /// streams whose length cannot be queried.
    /// </summary>
    private static byte[] ReadAllBytesFromStream(Stream stream)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] buffer = new byte[4096];
            int count = 0;
            while (true)
            {
                int io = stream.Read(buffer, 0, 4096);
                count += io;
                if (io > 0)
                {
                    ms.Write(buffer, 0, io);
                }
                else
                {
                    break;
                }
            }
            return ms.ToArray();
        }
    }

    public static void CompressFileLZMA(string inFile, string outFile)
    {
        // Each value pairs by position with the coder property ID at the same index in propIDs, so
        // the two arrays must keep the same order and length.
        Int32 dictionary = 1 << 23;
        Int32 posStateBits = 2;
        Int32 litContextBits = 3; // for normal files
        Int32 litPosBits = 0;
        Int32 algorithm = 2;
        Int32 numFastBytes = 128;
        string mf = "bt4";
        Boolean eos = true;
        Boolean stdInMode = false;

        CoderPropID[] propIDs = 
			{
				CoderPropID.DictionarySize,
				CoderPropID.PosStateBits,
				CoderPropID.LitContextBits,
				CoderPropID.LitPosBits,
				CoderPropID.Algorithm,
				CoderPropID.NumFastBytes,
				CoderPropID.MatchFinder,
				CoderPropID.EndMarker
			};
        object[] properties = 
			{
				(Int32)(dictionary),
				(Int32)(posStateBits),
				(Int32)(litContextBits),
				(Int32)(litPosBits),
				(Int32)(algorithm),
				(Int32)(numFastBytes),
				mf,
				eos
			};

        using (FileStream inStream = new FileStream(inFile, FileMode.Open))
        using (FileStream outStream = new FileStream(outFile, FileMode.Create))
        {
            SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();
            encoder.SetCoderProperties(propIDs, properties);
            // The coder properties are written first; they form the five-byte header that both
            // decompressors read back.
            encoder.WriteCoderProperties(outStream);

            Int64 fileSize;
            // With the end marker on, the size is written as -1 and the compressed stream is
            // terminated by the marker instead.
            if (eos || stdInMode)
            {
                fileSize = -1;
            }
            else
            {
                fileSize = inStream.Length;
            }

            // Writes the size as eight little-endian bytes; -1 becomes eight 0xFF bytes, which the
            // readers below rebuild as -1.
            for (int i = 0; i < 8; i++)
            {
                outStream.WriteByte((Byte)(fileSize >> (8 * i)));
            }

            // Passing -1 for both sizes encodes the input stream through to its end.
            encoder.Code(inStream, outStream, -1, -1, null, false);
            outStream.Flush();
        }
    }

    public static void DecompressFileLZMA(string inFile, string outFile)
    {
        using (FileStream inStream = new FileStream(inFile, FileMode.Open))
        using (FileStream outStream = new FileStream(outFile, FileMode.Create))
        {
            SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();

            byte[] properties = new byte[5];
            // The file must start with five coder property bytes; a shorter file throws before any
            // decoding starts.
            if (inStream.Read(properties, 0, 5) != 5)
            {
                throw new Exception("input .lzma is too short");
            }
            decoder.SetDecoderProperties(properties);

            long outSize = 0;
            // Rebuilds the eight-byte little-endian size written by CompressFileLZMA, and running
            // out of bytes throws. Example: the bytes 0x10 followed by seven zeros give 16.
            for (int i = 0; i < 8; i++)
            {
                int v = inStream.ReadByte();
                if (v < 0)
                {
                    throw new Exception("Can't Read 1");
                }
                outSize |= ((long)(byte)v) << (8 * i);
            }

            // Everything after the 13 header bytes is handed to the decoder as compressed input.
            long compressedSize = inStream.Length - inStream.Position;
            decoder.Code(inStream, outStream, compressedSize, outSize, null, false);
            outStream.Flush();
        }
    }

    /// <summary>
    /// Decodes an in-memory buffer with the same five-plus-eight-byte header as DecompressFileLZMA
    /// and returns the output bytes. shouldSleep is passed to the decoder unchanged.
    /// </summary>
    public static byte[] Decompress(byte[] bytes, bool shouldSleep = false)
    {
        using (MemoryStream fileContents = new MemoryStream(bytes))
        {
            fileContents.Seek(0, SeekOrigin.Begin);
            SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();

            byte[] properties = new byte[5];
            int bytesRead = fileContents.Read(properties, 0, 5);
            if (bytesRead != 5)
            {
                throw new Exception("Properties of LZMA file is too short (should be 5 bytes)");
            }
            long decompressedSize = 0;
            for (int i = 0; i < 8; i++)
            {
                int v = fileContents.ReadByte();
                if (v < 0)
                {
                    throw new Exception("Unable to parse decompressed size");
                }
                decompressedSize |= ((long)(byte)v) << (8 * i);
            }
            decoder.SetDecoderProperties(properties);
            var compressedSize = fileContents.Length - fileContents.Position;
            // The compressed size only sets the initial capacity; the MemoryStream grows to hold
            // the full decompressed output.
            using (MemoryStream outStream = new MemoryStream((int)compressedSize))
            {
                decoder.Code(fileContents, outStream, compressedSize, decompressedSize, null, shouldSleep);

                return outStream.ToArray();
            }
        }
    }

    public static void PlayParticleResourceAudio(TagEnum effectName, int amount = -1)
    {
        // Effects not listed below leave the resource as NULL, and no sound plays for them.
        TagEnum resourceType = TagEnum.NULL;

        //Determine the type of resource sound that is going to get played.
        if(effectName == TagEnum.food_particle || effectName == TagEnum.food_damage)
        {
            resourceType = TagEnum.FOOD;
        }
        else if(effectName == TagEnum.gold_particle || effectName == TagEnum.gold_damage)
        {
            resourceType = TagEnum.GOLD;
        }
        else if(effectName == TagEnum.crown || effectName == TagEnum.crown_burst)
        {
            resourceType = TagEnum.GEMS;
        }
        else if(effectName == TagEnum.fruit_particle)
        {
            resourceType = TagEnum.FRUIT;
        }

        //figure out how many pulses the audio plays.
        if(amount != -1)
        {
            // The pulse count rises with the amount toward 50. Example: 100 gives 50 × (1 −
            // 1/1.05) ≈ 2.38, cast to 2, a small pulse; 200 gives about 4.5, cast to 4, a large
            // pulse. The switch to a large pulse comes near an amount of 128.
            int numPulles = (int)(50f * (1.0f - 1.0f/(0.0005f * amount + 1.0f)));

            if(resourceType != TagEnum.NULL)
            {
                AudioClipAction action = (numPulles < 3 ? AudioClipAction.SmallPulse : AudioClipAction.LargePulse);

                AudioMgr.Play(resourceType, action);
            }
        }
        else
        {
            // Without an amount, the large pulse is always used.
            if(resourceType != TagEnum.NULL)
            {
                AudioMgr.Play(resourceType, AudioClipAction.LargePulse);
            }
        }
    }

    public static void fireFoodParticles(EntityController target, int amount)
    {
        // Food and gold go through the resource-stolen effect, whereas fruit, below, plays its
        // particle and its sound directly.
        ParticleEffectsMgr.instance.PlayResourceStolen(TagEnum.FOOD, amount, target);
    }

    public static void fireGoldParticles(EntityController target, int amount)
    {
        ParticleEffectsMgr.instance.PlayResourceStolen(TagEnum.GOLD, amount, target);
    }

    public static void fireFruitParticles(EntityController target, int amount)
    {
        // Plays at the target's screen position, then chooses the sound size from the same amount.
        ParticleEffectsMgr.instance.Play(TagEnum.fruit_particle, IsoTransform.iso2Screen(target.isobody.position), 1, amount, null);

        PlayParticleResourceAudio(TagEnum.fruit_particle, amount);
    }

    public static void DebugLogSpriteColliderEvent(string spriteName, string eventDesc)
    {
    }

    public static bool IsGeneral(TagEnum troop)
    {
        // Tests membership in GlobalVars.generalTypes, which differs from the TroopConfig.GetType
        // comparison used by the blacksmith helpers.
        return GlobalVars.generalTypes.Contains(troop);
    }

    /// <summary>
    /// Creates a non-general troop for a barracks: it sets the home and a level from the barracks'
    /// player model, adds the troop to the simulation, and places it one unit along y from the
    /// barracks or the given spawn point. Generals return null without an entity, although
    /// addToTroopCamp still adds them to the camp.
    /// </summary>
    public static EntityController AddTroopToSimulation(EntityController barracks, TagEnum troop, TroopCampHelper.MethodToFormation methodToFormation = TroopCampHelper.MethodToFormation.MOVE, bool addToTroopCamp = false, EntityController spawnPoint = null)
    {
        if (addToTroopCamp)
        {
            barracks.AddTroop(troop);
        }

        if (!Util.IsGeneral(troop))
        {
            EntityController entity = GameObjectFactory.CreateEntityByConfig(troop, barracks.pm);
            entity.SetTroopHome(barracks);
            entity.SetLevel(barracks.pm.GetTroopLevel(troop));
            Main.GetInstance().AddToSimulation(entity);
            entity.isobody.direction = Vector3.down;
            entity.ChangeDisplayState(TagEnum.idle, TagEnum.n);
            Vector3 position = barracks.isobody.position;
            if (spawnPoint != null)
            {
                position = spawnPoint.isobody.position;
            }
            entity.ForcePosition(position + new Vector3(0, 1, 0));            

            // MethodToFormation.NULL leaves the troop where it spawned; any other method passes it
            // to the barracks formation logic.
            if (methodToFormation != TroopCampHelper.MethodToFormation.NULL)
            {
                barracks.MoveTroopToFormation(entity, methodToFormation);
            }

            Main.GetInstance().troopMgr.isDirty = true;

            return entity;
        }
        return null;
    }

    public static bool WalkOffMap(EntityController ec)
    {
        // Returns false without moving the entity when the map has no emissary spawn point.
        // Otherwise, the entity paths there and is removed from the simulation in the arrival
        // callback.
        EntityController journeyEndPoint = Main.GetInstance().tagQuery.GetOne(TagEnum.emissary_spawn_point);
        if (journeyEndPoint == null) return false;
        Vector3 endPos = journeyEndPoint.isobody.position;
        ec.PathTo(endPos, () =>
         {
             Main.GetInstance().RemoveFromSimulation(ec);
         });
        return true;
    }

    public static void UpdateTroopDisplay(TagEnum troopType, bool invalidateCache = false)
    {
        IList<EntityController> defaultTroop = Main.GetInstance().tagQuery.Get(troopType);
        foreach (EntityController ec in defaultTroop)
        {
            // Only entities whose entityId equals troopType are refreshed, not every entity the
            // tag query returns.
            if (ec.entityId == troopType)
            {
                ec.SetLevel(ec.pm.GetTroopLevel(troopType));
                if (invalidateCache)
                {
                    ec.InvalidateCachedArtset();
                }
                ec.ChangeDisplayState(TagEnum.idle, TagEnum.n);
            }
        }
    }

    /// <summary>
    /// Maps a purchased building buff to one of four activation particles; buffs not listed play
    /// nothing.
    /// </summary>
    public static void ShowOnPurchaseBuildingBuffEffect(EntityController ec, TagEnum buff)
    {
        switch (buff)
        {
            case TagEnum.boost_hitpoints:
                ec.PlayParticle(TagEnum.blessing_troop_activate);
                break;
            case TagEnum.boost_hunting_gathering:
                ec.PlayParticle(TagEnum.blessing_econ_activate);
                break;
            case TagEnum.boost_attack_damage:
                ec.PlayParticle(TagEnum.blessing_defense_activate);
                break;
            case TagEnum.boost_storage_guard:
            case TagEnum.boost_storage_refund:
                ec.PlayParticle(TagEnum.blessing_defense_activate);
                break;
            case TagEnum.boost_defensive:
                ec.PlayParticle(TagEnum.blessing_defense_activate);
                break;
            case TagEnum.boost_harvest_time:
                ec.PlayParticle(TagEnum.blessing_time_activate);
                break;
            case TagEnum.boost_unit_training_time:
                ec.PlayParticle(TagEnum.blessing_time_activate);
                break;
            case TagEnum.boost_attack_bonus:
                ec.PlayParticle(TagEnum.blessing_troop_activate);
                break;
            case TagEnum.boost_attack_resources:
                ec.PlayParticle(TagEnum.blessing_troop_activate);
                break;
            case TagEnum.boost_attack_hitpoints:
                ec.PlayParticle(TagEnum.blessing_troop_activate);
                break;
            case TagEnum.boost_storage_hitpoints:
                ec.PlayParticle(TagEnum.blessing_defense_activate);
                break;
            case TagEnum.boost_defense_hitpoints:
                ec.PlayParticle(TagEnum.blessing_defense_activate);
                break;
            case TagEnum.freeunderfiveperage:
            case TagEnum.boost_freeunderfifteen:
                ec.PlayParticle(TagEnum.blessing_time_activate);
                break;
            case TagEnum.boost_more_animals:
                ec.PlayParticle(TagEnum.blessing_econ_activate);
                break;
            case TagEnum.boost_forest_defenders:
                ec.PlayParticle(TagEnum.blessing_defense_activate);
                break;
        }
    }

    public static TagEnum GetParticleFromBuff(TagEnum buff)
    {
        // Buffs not listed fall through and return NULL.
        TagEnum particleEffect = TagEnum.NULL;
        switch (buff)
        {
            case TagEnum.empower:
                return TagEnum.empower_buff;
            case TagEnum.quick_march:
                return TagEnum.rally_buff;
            case TagEnum.invulnerable:
                return TagEnum.invulnerability_buff;
            case TagEnum.protection:
                return TagEnum.invulnerability_buff;
            case TagEnum.boost_attack_damage:
                return TagEnum.troop_buff_attack;
            case TagEnum.boost_attack_hitpoints:
                return TagEnum.troop_buff_health;
            case TagEnum.boost_attack_resources:
                return TagEnum.troop_buff_attack;
        }
        return particleEffect;
    }

    public static void ShowBuffEffect(EntityController ec, TagEnum buff)
    {
        TagEnum particleEffect = GetParticleFromBuff(buff);

        // trample only tints the entity, and the three boost_ buffs only play a particle; the
        // remaining listed buffs do both.
        switch (buff)
        {
            case TagEnum.empower:
                ec.SetEntityColor(GlobalVars.EmpowerColor);
                ec.PlayParticle(particleEffect);
                break;
            case TagEnum.quick_march:
                ec.SetEntityColor(GlobalVars.QuickMarchColor);
                ec.PlayParticle(particleEffect);
                break;
            case TagEnum.invulnerable:
                ec.SetEntityColor(GlobalVars.InvulnerableColor);
                ec.PlayParticle(particleEffect);
                break;
            case TagEnum.protection:
                ec.SetEntityColor(GlobalVars.InvulnerableColor);
                ec.PlayParticle(particleEffect);
                break;
            case TagEnum.trample:
                ec.SetEntityColor(GlobalVars.TrampleColor);
                break;
            case TagEnum.boost_attack_damage:
                ec.PlayParticle(particleEffect);
                break;
            case TagEnum.boost_attack_hitpoints:
                ec.PlayParticle(particleEffect);
                break;
            case TagEnum.boost_attack_resources:
                ec.PlayParticle(particleEffect);
                break;
        }
    }

    public static void HideBuffEffect(EntityController ec, TagEnum buffEffect = TagEnum.NULL)
    {
        // With the default NULL buff, GetParticleFromBuff returns NULL as the particle to stop.
        // The colour reset below runs on every call: the home colour at a peaceful home, otherwise
        // the defender or attacker colour chosen by tag.
        ParticleEffectsMgr.instance.StopLoopedParticle(GetParticleFromBuff(buffEffect), ec);

        if (Main.GetInstance().IsAtPeacefulHome())
        {
            ec.SetEntityColor(GlobalVars.GoodGuyColor);
        }
        else if (ec.HasTag(TagEnum.defender))
        {
            ec.SetEntityColor(GetDefenderColor());
        }
        else
        {
            ec.SetEntityColor(GetAttackerColor());
        }
    }

    public static Vector3 V2D(Vector3 v)
    {
        return new Vector3(v.x, v.y, 0);
    }

    public static float AngleBetweenPoints(Vector3 a, Vector3 b, Vector3 c)
    {
        // Returns the angle at b, in radians, from 0 to π. Example: a = (1,0,0), b at the origin
        // and c = (0,1,0) give a dot product of 0 and an angle of π/2 ≈ 1.571.
        Vector3 v1 = a - b;
        Vector3 v2 = c - b;
        v1.Normalize();
        v2.Normalize();

        float c1 = Vector3.Dot(v1, v2);
        float a1 = Mathf.Acos(c1);
        // Rounding can push the dot product of two unit vectors just past ±1, where Acos gives
        // NaN; that case returns 0.
        if (float.IsNaN(a1))
        {
            return 0;
        }
        return a1;
    }

    /*
     * Checking for missing scripts in game objects can be useful, 
     * especially when upgrading Unity.
     */ 
    public static void CheckForMissingScript(GameObject go)
    {
        // Unity reports a component whose script cannot be loaded as a null entry in this array,
        // which is how a missing script is detected.
        Component[] components = go.GetComponents<Component>();
        for(int i = 0; i < components.Length; i++)
        {
            Component component = components[i];
            if(component == null)
            {
                string s = go.name;
                Transform t = go.transform;

                // Walks up the parents to build a slash-separated path from the root, so the log
                // names the exact object.
                while (t.parent != null)
                {
                    s = t.parent.name +"/"+s;
                    t = t.parent;
                }
                DBG.Log(s + " is missing a script.");
            }
        }

        // Now recurse through each child GO (if there are any):
        foreach (Transform childT in go.transform)
        {
            // Recurses depth-first, so every descendant of the starting object is checked.
            CheckForMissingScript(childT.gameObject);
        }
    }

    public static string GetDisplayName(TagEnum item)
    {
        // Both lookups read text from the item's entity config description helper; display names
        // are requested with a null argument.
        return EntityConfig.Get(item).descriptionHelperConfig.GetDisplayName(null);
    }

    public static string GetDescription(TagEnum item)
    {
        return EntityConfig.Get(item).descriptionHelperConfig.GetDescription();
    }
}
