/*
 * A press of one mouse button, with the button's value as Id and the origin at the given position.
 */
using UnityEngine;

public class MouseClick : IInput
{
    public MouseClick(MouseButton button, Vector2 position)
	{
        Button = button;
		Id = (int)button;
		OriginalPosition = position;
		Position = OriginalPosition;
		TimeOfOrigin = Main.getTime();
	}

	public MouseButton Button 
	{
		get; 
		private set;
	}
}
