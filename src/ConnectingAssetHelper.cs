/*
 * Declares a helper whose constructor takes a GameObject and does nothing with it.
 */
using UnityEngine;

public class ConnectingAssetHelper
{
	public ConnectingAssetHelper(GameObject gameObject)
	{

	}
}
