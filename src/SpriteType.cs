/// <summary>
/// Sprite kinds, where Static is an alias for Fixed.
/// </summary>
public enum SpriteType {
	Fixed,
	Animated,
	Static = Fixed,
	StaticFlipBook
}
