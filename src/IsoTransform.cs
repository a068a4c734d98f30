/*
 * Maps between iso game coordinates and screen-plane coordinates through one lazily built shared
 * instance. The forward matrix comes from a temporary GameObject scaled by UNIT_SCALE and rotated,
 * and the inverse is built from a flattened copy, so screen-to-iso conversion always lands on z of
 * 0.
 */
using UnityEngine;

public class IsoTransform {
	public Matrix4x4 transformMatrix;
	public Matrix4x4 inverseTransformMatrix;
	const float UNIT_SCALE = 88.0f;
	
	// Singleton Implementation
	public IsoTransform()
	{
		// The GameObject exists only to read back its localToWorldMatrix, then is destroyed.
		GameObject temp = new GameObject();
		temp.transform.localScale = new Vector3(UNIT_SCALE, UNIT_SCALE, UNIT_SCALE);
		temp.transform.Rotate(new Vector3(43f,  0f, 45f));  

		//copy the transform into my matrix
		transformMatrix = temp.transform.localToWorldMatrix;

		inverseTransformMatrix = transformMatrix;
		GameObject.Destroy(temp);
		
		inverseTransformMatrix = transformMatrix;
		// Zeroing the z column's x and y entries and setting m22 to 1 makes the matrix invertible
		// over screen x and y alone, so height does not leak into the inverse.
		inverseTransformMatrix.m02 = 0f;
		inverseTransformMatrix.m12 = 0f;
		inverseTransformMatrix.m22 = 1.0f;
		inverseTransformMatrix = inverseTransformMatrix.inverse;
	}
	
	static IsoTransform m_instance;
	
	public static IsoTransform getInstance() {
		if (m_instance == null) {
			m_instance = new IsoTransform();
		}
		return m_instance;
	}

	public static Vector3 iso2Screen(Vector3 gamePos)
	{
		return getInstance().isoToScreen(gamePos);
	}
	
	public Vector3 isoToScreen(Vector3 gamePos) {
		// MultiplyVector ignores translation, so only scale and rotation apply.
		Vector3 screenPos = transformMatrix.MultiplyVector(gamePos);
		// Replaces z with the sum of the three game components.
		screenPos = new Vector3(screenPos.x, screenPos.y, (gamePos.y+gamePos.x+gamePos.z)*1f);
		return screenPos;
	}

	public static Vector3 screen2Iso(Vector3 screenPos)
	{
		return getInstance().screenToIso(screenPos);
	}

	public Vector3 screenToIso(Vector3 screenPos) {
		
		Vector3 gamePos = inverseTransformMatrix.MultiplyVector(screenPos);
		gamePos = new Vector3(gamePos.x, gamePos.y, 0f);
		return gamePos;
	}
}
