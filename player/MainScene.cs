// The engine's part of the game's main scene: the objects the scene holds, built in code with the values the
// scene gives them, in the engine's order (every object exists before the scripts wake, Main last).
using System.Reflection;
using UnityEngine;

public static class MainScene
{
	// Builds the scene; Main's Awake (the game's start) runs at the end of this call.
	public static Main Load()
	{
		Main main;
		GameObject mainObject = Root("Main");
		main = mainObject.AddComponent<Main>();
		mainObject.AddComponent<MerchantMgr>();
		main.initCoroutines = mainObject.AddComponent<InitCoroutines>();
		main.DisableAssetBundles = true;

		GameObject winMgr = Root("WinMgr");
		winMgr.AddComponent<WinMgr>().Atlases = Atlases(winMgr);

		Root("BuildVersion").AddComponent<BuildVersion>();
		Root("tk2DAnimMgr").AddComponent<tk2DAnimMgr>();
		Root("InputObserver").AddComponent<InputObserver>();

		GameObject worldCamera = Root("Main Camera");
		worldCamera.tag = "MainCamera";
		worldCamera.transform.position = new Vector3(0f, 0f, -1000f);
		worldCamera.AddComponent<Camera>().orthographic = true;

		// The UI sits away from the world, seen by its own camera.
		GameObject uiRoot = Root("UI Root");
		uiRoot.layer = LayerMask.NameToLayer("UI");
		uiRoot.transform.position = new Vector3(100000f, 0f, 0f);
		uiRoot.AddComponent<UIRoot>();
		GameObject uiCamera = Child(uiRoot, "Camera");
		uiCamera.transform.localPosition = new Vector3(0f, 0f, -10f);
		uiCamera.AddComponent<Camera>().orthographic = true;
		uiCamera.AddComponent<UICamera>();
		main.uiRoot = uiRoot;
		main.uiCamera = uiCamera;

		main.blackout = Child(uiRoot, "Blackout");
		main.blackout.AddComponent<UITexture>().color = Color.black;
		GameObject splash = Child(uiRoot, "Splash");
		main.splashTexture = splash.AddComponent<UITexture>();
		main.splashTween = splash.AddComponent<TweenAlpha>();
		main.splashTween.from = 1f;
		main.splashTween.to = 0f;
		main.splashTween.enabled = false;
		main.hardSplash = new Texture2D(0, 0) { name = "hardSplash" };
		main.softSplash = new Texture2D(0, 0) { name = "softSplash" };

		main.noTroopsZoneManager = Root("NoTroopsZoneManager");
		GameObject zoneDisplay = Child(main.noTroopsZoneManager, "displayObject");
		zoneDisplay.AddComponent<MeshFilter>();
		zoneDisplay.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "noTroopsZone" };
		main.noTroopsZoneManager.AddComponent<NoTroopsZoneManager>().displayObject = zoneDisplay;

		main.tilesets = Root("tilesets");
		Child(main.tilesets, "default");

		foreach (GameObject root in s_Roots) if (root != mainObject) root.SetActive(true);
		mainObject.SetActive(true);
		s_Roots.Clear();
		return main;
	}

	static readonly System.Collections.Generic.List<GameObject> s_Roots = new System.Collections.Generic.List<GameObject>();

	// A root object of the scene, woken when the whole scene is there.
	static GameObject Root(string name)
	{
		GameObject go = new GameObject(name);
		go.SetActive(false);
		s_Roots.Add(go);
		return go;
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent.transform;
		go.layer = parent.layer;
		return go;
	}

	// The scene's atlas list: one blank default atlas.
	static UIImageAtlasAggregate Atlases(GameObject winMgr)
	{
		GameObject atlas = Child(winMgr, "DefaultAtlas");
		atlas.AddComponent<UIAtlas>();
		UIImageAtlasAggregate aggregate = winMgr.AddComponent<UIImageAtlasAggregate>();
		Serialized(aggregate, "_atlases", new System.Collections.Generic.List<GameObject> { atlas });
		Serialized(aggregate, "_defaultAtlas", atlas);
		return aggregate;
	}

	// Sets a serialized field, as the engine does when it loads the scene.
	static void Serialized(object target, string field, object value)
	{
		target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
	}
}
