/// <summary>
/// Names four quadrants, where One has value 0 and Four has value 3.
/// </summary>
public enum Quadrant
{
	One,
	Two,
	Three,
	Four
}
