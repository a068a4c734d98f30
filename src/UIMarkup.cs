/// <summary>
/// Supplies markup strings for NGUI labels: bracketed hex color tags closed by endMarkup, bracketed
/// icon tags, and helpers that turn a TagEnum resource key into a color tag, icon tag, XML id or
/// display name. It also builds a league badge tag and short localized duration strings. Each
/// lookup is an independent switch or if-chain. A key that a lookup does not list yields
/// string.Empty, except in GetResourceXmlId, which yields "xp". All fields are public static and
/// not readonly, so an assignment anywhere changes the text every later caller gets.
/// </summary>
public class UIMarkup
{
  /// <summary>
  /// Closes the most recent color tag, so a colored span is written as a color field, then the
  /// text, then endMarkup.
  /// </summary>
  public static string endMarkup = "[-]";

  // Icons

  public static string goldColor = "[FFFF00]";
  public static string goldLargeIcon = "[coinlarge]";
  public static string goldIcon = "[coin]";

  /// <summary>
  /// foodColor holds the same tag as transColor, and gemsColor the same as bonusColor; they are
  /// separate fields, so editing one of a pair leaves the other unchanged.
  /// </summary>
  public static string foodColor = "[FF00FF]";
  public static string foodIcon = "[food]";
  public static string foodLargeIcon = "[foodlarge]";

  public static string gemsColor = "[00FF00]";
  public static string gemsIcon = "[crown]";

  /// <summary>
  /// No case in GetResourceTextIcon returns damageDoneIcon, timeIcon, pyramidIcon or colossusIcon,
  /// so these tags are reached only through the fields themselves.
  /// </summary>
  public static string damageDoneIcon = "[boom]";

  public static string buildersIcon = "[work]";

  public static string timeIcon = "[time]";

  public static string pyramidIcon = "[wpyr]";
  public static string colossusIcon = "[wcol]";

  public static string xpIcon = "[xp]";

  public static string collectibleIcon = "[chest]";
  public static string collectibleType1Icon = "[fruit]";
  public static string collectibleType2Icon = "[grain]";
  public static string collectibleType3Icon = "[salt]";
  public static string collectibleType4Icon = "[metal]";
  public static string collectibleType5Icon = "[leather]";
  public static string collectibleType6Icon = "[fur]";

  // Colors

  public static string baseColor = "[FFFFFF]";
  /// <summary>
  /// baseColor, white and commonColor share one value, as do successColor and greenColor; each is
  /// still its own field.
  /// </summary>
  public static string white = "[FFFFFF]";
  public static string errorColor = "[f65940]";
  public static string darkRedColor = "[D05648]";
  public static string darkGreenColor = "[61B600]";
  public static string successColor = "[83ff97]";
  public static string grayColor = "[888888]";
  public static string blueColor = "[3C82BE]";
  public static string yellowColor = "[FBD35B]";
  public static string brownColor = "[3E2614]";
  public static string darkBrownColor = "[5A4231]";
  public static string darkPaleGreenColor = "[4C9430]";
  public static string beigeBodyColor = "[DAB885]";
  public static string beigeTitleColor = "[FFFCD5]";
  public static string lightblueColor = "[74D7E1]";
  public static string timedquestblueColor = "[00c0ff]";
  public static string lightgrayColor = "[cccccc]";
  public static string marketgrayColor = "[666666]";
  public static string transColor = "[FF00FF]";
  public static string emphasisColor = "[418b0b]";
  public static string captchaColor = "[ffc000]";
  public static string upgradeColor = "[5DF75D]";
  public static string selectedItemNameColor = "[fffcd5]";
  public static string levelColor = "[ffe114]";
  public static string titleColor = "[DDDD99]";
  public static string greenColor = "[83ff97]";
  public static string bonusColor = "[00FF00]";

  public static string commonColor = "[FFFFFF]";
  public static string uncommonColor = "[40ff26]";
  public static string rareColor = "[2040ff]";

  // Look up markup tags for icons

  public static string GetResourceTextColor(TagEnum key)
  {
    // Only GOLD, FOOD and GEMS have colors; GOLDLARGE, FOODLARGE and every other key get an empty
    // string, so prepending the result adds no tag.
    switch (key)
    {
      case TagEnum.GOLD:
        return goldColor;

      case TagEnum.FOOD:
        return foodColor;

      case TagEnum.GEMS:
        return gemsColor;

      default:
        return string.Empty;
    }
  }

  /// <summary>
  /// Covers BUILDERS, XP, the large variants and the collectible keys, which GetResourceTextColor
  /// does not; unlisted keys return an empty string.
  /// </summary>
  public static string GetResourceTextIcon(TagEnum key)
  {
    switch (key)
    {
      case TagEnum.GOLD:
        return goldIcon;

      case TagEnum.FOOD:
        return foodIcon;

      case TagEnum.GOLDLARGE:
        return goldLargeIcon;

      case TagEnum.FOODLARGE:
        return foodLargeIcon;

      case TagEnum.GEMS:
        return gemsIcon;

      case TagEnum.BUILDERS:
        return buildersIcon;

      case TagEnum.XP:
        return xpIcon;

      case TagEnum.COLLECTIBLE:
        return collectibleIcon;

      case TagEnum.collectible_type1:
        return collectibleType1Icon;

      case TagEnum.collectible_type2:
        return collectibleType2Icon;

      case TagEnum.collectible_type3:
        return collectibleType3Icon;

      case TagEnum.collectible_type4:
        return collectibleType4Icon;

      case TagEnum.collectible_type5:
        return collectibleType5Icon;

      case TagEnum.collectible_type6:
        return collectibleType6Icon;

      default:
        return string.Empty;
    }
  }

  /// <summary>
  /// Any key not listed falls through to "xp", including BUILDERS and GOLDLARGE.
  /// </summary>
  public static string GetResourceXmlId(TagEnum resourceKey)
  {
    if (resourceKey == TagEnum.GOLD)
    {
      return "bonuses_Gold";
    }
    else if (resourceKey == TagEnum.FOOD)
    {
      return "bonuses_Food";
    }
    else if (resourceKey == TagEnum.GEMS)
    {
      // GEMS maps to a "Crowns" id, matching the "Crowns" name in GetResourceTextName and the
      // crown icon tag.
      return "bonuses_Crowns";
    }
    else if (resourceKey == TagEnum.COLLECTIBLE)
    {
      return "bonuses_Goods";
    }
    else if (resourceKey == TagEnum.collectible_type1)
    {
      return "collectible_type1";
    }
    else if (resourceKey == TagEnum.collectible_type2)
    {
      return "collectible_type2";
    }
    else if (resourceKey == TagEnum.collectible_type3)
    {
      return "collectible_type3";
    }
    else if (resourceKey == TagEnum.collectible_type4)
    {
      return "collectible_type4";
    }
    else if (resourceKey == TagEnum.collectible_type5)
    {
      return "collectible_type5";
    }
    else if (resourceKey == TagEnum.collectible_type6)
    {
      return "collectible_type6";
    }
    else
    {
      return "xp";
    }
  }

  /// <summary>
  /// Only four keys have names here, and these names are fixed text rather than localized lookups
  /// like the unit strings in GetTimeString.
  /// </summary>
  public static string GetResourceTextName(TagEnum key)
  {
    switch (key)
    {
      case TagEnum.GOLD:
        return "Gold";

      case TagEnum.FOOD:
        return "Food";

      case TagEnum.GEMS:
        return "Crowns";

      case TagEnum.BUILDERS:
        return "Builders";

      default:
        return string.Empty;
    }
  }

  /// <summary>
  /// For league 2, division 3 in the current season the result is "[L2_3]"; league -1, or any
  /// season other than LeagueMgr's current one, gives "[LE_E]" whatever the division.
  /// </summary>
  public static string GetLeagueTextIcon(int league, int division, int season)
  {
    if (league == -1
      || LeagueMgr.instance.GetCurrentSeason() != season)
    {
      // Empty
      return "[LE_E]";
    }

    return "[L" + league.ToString() + "_" + division.ToString() + "]";
  }

  // Util math functions

  public static string GetTimeString(double seconds)
  {
    // Picks the largest unit whose whole count is above zero and adds the next smaller unit's
    // remainder when that is nonzero, so at most two units show and the rest are dropped; the int
    // casts truncate. Example: 90061 gives 0 weeks and 1 day, and 90061 % 86400 = 3661, which
    // divided by 3600 gives 1 hour, so the result is "1" day " 1" hour and the leftover minute and
    // second are lost.
    int weeks_tot = (int)(seconds / (7 * 24 * 60 * 60));
    if (weeks_tot > 0)
    {
      int weeks_rem = (int)((seconds % (7 * 24 * 60 * 60)) / (24 * 60 * 60));
      if (weeks_rem > 0)
      {
        // Each number is followed directly by its localized unit text with no space; one space
        // separates the two parts.
        return weeks_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_week") + " " + weeks_rem.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_day");
      }
      else
      {
        return weeks_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_week");
      }
    }

    int days_tot = (int)(seconds / (24 * 60 * 60));
    if (days_tot > 0)
    {
      int days_rem = (int)((seconds % (24 * 60 * 60)) / (60 * 60));
      if (days_rem > 0)
      {
        return days_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_day") + " " + days_rem.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_hour");
      }
      else
      {
        return days_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_day");
      }
    }

    int hours_tot = (int)(seconds / (60 * 60));
    if (hours_tot > 0)
    {
      int hours_rem = (int)((seconds % (60 * 60)) / (60));
      if (hours_rem > 0)
      {
        return hours_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_hour") + " " + hours_rem.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_minute");
      }
      else
      {
        return hours_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_hour");
      }
    }

    int mins_tot = (int)(seconds / 60);
    if (mins_tot > 0)
    {
      // Below an hour the pair is minutes and seconds: 125 gives 2 minutes and 125 % 60 = 5
      // seconds.
      int sec_rem = (int)((seconds % 60));
      if (sec_rem > 0)
      {
        return mins_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_minute") + " " + sec_rem.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_second");
      }
      else
      {
        return mins_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_minute");
      }
    }
    else
    {
      // Reached for any value under 60 and for any negative input, because every total above stays
      // at or below zero; -30.7 truncates to -30 and is shown in seconds.
      int sec_tot = (int)seconds;
      return sec_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_second");
    }
  }

  public static string GetTimeStringSansSeconds(double seconds)
  {
    // Steps the same way as GetTimeString down to hours. Below an hour it shows whole minutes
    // only, so 3599 gives 59 minutes.
    int weeks_tot = (int)(seconds / (7 * 24 * 60 * 60));
    if (weeks_tot > 0)
    {
      int weeks_rem = (int)((seconds % (7 * 24 * 60 * 60)) / (24 * 60 * 60));
      if (weeks_rem > 0)
      {
        return weeks_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_week") + " " + weeks_rem.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_day");
      }
      else
      {
        return weeks_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_week");
      }
    }

    int days_tot = (int)(seconds / (24 * 60 * 60));
    if (days_tot > 0)
    {
      int days_rem = (int)((seconds % (24 * 60 * 60)) / (60 * 60));
      if (days_rem > 0)
      {
        return days_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_day") + " " + days_rem.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_hour");
      }
      else
      {
        return days_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_day");
      }
    }

    int hours_tot = (int)(seconds / (60 * 60));
    if (hours_tot > 0)
    {
      int hours_rem = (int)((seconds % (60 * 60)) / (60));
      if (hours_rem > 0)
      {
        return hours_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_hour") + " " + hours_rem.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_minute");
      }
      else
      {
        return hours_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_hour");
      }
    }

    int mins_tot = (int)(seconds / 60);
    if (mins_tot > 0)
    {
      return mins_tot.ToString() + Main.GetInstance().miscMessagesMgr.GetWithLoc("time_minute");
    }
    // Returned for anything under 60 seconds, including zero and negative input, so 45 yields no
    // text at all rather than "0" minutes.
    return string.Empty;
  }
}
