/*
 * Time-unit conversions: float factors that turn a count of seconds into larger units, and integer
 * counts of seconds in each larger unit.
 */
using UnityEngine;

public class Constants
{
  // Conversion constants
  public const float SECONDS_TO_MINUTES = 0.016666668f;
  public const float SECONDS_TO_HOURS = 0.00027777778f;
  public const float SECONDS_TO_DAYS = 1.157407e-05f;
  public const float SECONDS_TO_WEEKS = 1.65343e-06f;
  public const int MINUTES_TO_SECONDS = 60;
  /// <summary>
  /// An hour is 60 minutes of 60 seconds, which gives 3600. Days are then 86400 seconds and weeks
  /// 604800.
  /// </summary>
  public const int HOURS_TO_SECONDS = MINUTES_TO_SECONDS * MINUTES_TO_SECONDS;
  public const int DAYS_TO_SECONDS = HOURS_TO_SECONDS * 24;
  public const int WEEKS_TO_SECONDS = DAYS_TO_SECONDS * 7;
  public const int TWO_WEEKS_TO_SECONDS = WEEKS_TO_SECONDS * 2;
  public const int THREE_WEEKS_TO_SECONDS = WEEKS_TO_SECONDS * 3;
  /// <summary>
  /// 4 * 604800 = 2419200 seconds, which fits well within int.
  /// </summary>
  public const int FOUR_WEEKS_TO_SECONDS = WEEKS_TO_SECONDS * 4;
}
