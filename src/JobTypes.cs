/// <summary>
/// Holds the fixed set of job type names as string constants, so code compares jobs by these exact
/// uppercase values.
/// </summary>
public class JobTypes
{
	public const string  JOB_TYPE_HUNTING    = "HUNTING";
	public const string  JOB_TYPE_HARVESTING = "HARVESTING";
	public const string  JOB_TYPE_UPGRADING  = "UPGRADING";
	public const string  JOB_TYPE_BUILDING   = "BUILDING";
	public const string  JOB_TYPE_CLEARING   = "CLEARING";
	public const string  JOB_TYPE_GATHERING  = "GATHERING";
	public const string  JOB_TYPE_TALKING    = "TALKING";
}
