using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Caches converted NGUI sprites, atlases and materials keyed by name, so each tk2d sprite or
/// collection is converted only once per StaticInit.
/// </summary>
public class SpriteConversionMgr
{
    static Dictionary<string, GameObject> m_ConvertedSprites;
    static Dictionary<string, GameObject> m_ConvertedAtlases;
    static Dictionary<string, Material> m_materials;

    public SpriteConversionMgr()
    {
    }

    /// <summary>
    /// Must run before any Get call; the dictionaries are null until then, and calling it again
    /// drops every cached entry.
    /// </summary>
    public static void StaticInit()
    {
        m_ConvertedSprites = new Dictionary<string, GameObject>();
        m_ConvertedAtlases = new Dictionary<string, GameObject>();
        m_materials = new Dictionary<string, Material>();
    }

    // Given a tk2dSprite sprite name and a destination tkUISprite, this function copies the atlas and name 
    public static void GetUISprite(string name, tkUISprite destSprite)
    {
        // If we already converted the sprite, copy it and return it
        if (m_ConvertedSprites.ContainsKey(name))
        {
            // Cached entries are hidden template objects; callers get the atlas and name copied,
            // never the cached object itself.
            tkUISprite sprite = m_ConvertedSprites[name].GetComponent<tkUISprite>();
            CopySprite(sprite, destSprite);
            return;
        }

        // Create the tk2dSprite for the name
        GameObject go = GameObjectFactory.createSpriteByConfig(name);
        // The tk2d object is only needed to find its collection, so it is hidden now and destroyed
        // once the atlas is known.
        tk2dSprite tk2dSprite = go.GetComponent<tk2dSprite>();
        go.SetActive(false);

        // Create the new tkUISprite and copy the name and atlas from the tk2dSprite
        GameObject tkUISpriteGameObject = new GameObject("tkUISprite_" + name);
        tkUISprite uiSprite = tkUISpriteGameObject.AddComponent<tkUISprite>();
        uiSprite.atlas = GetUIAtlas(tk2dSprite.Collection);
        uiSprite.spriteName = name;
        // Adding before the copy means a second request for the same name takes the cached path;
        // Add throws on a duplicate key.
        m_ConvertedSprites.Add(name, tkUISpriteGameObject);
        UnityEngine.Object.Destroy(go);

        // Copy the tkUISprite
        CopySprite(uiSprite, destSprite);
    }

    private static void CopySprite(tkUISprite source, tkUISprite dest)
    {
        dest.atlas = source.atlas;
        dest.spriteName = source.spriteName;
    }

    // Given a collection of tk2dSprites, grab the collection name and make a UIAtlas with it
    public static UIAtlas GetUIAtlas(tk2dSpriteCollectionData collection)
    {
        // Check if we already converted the atlas
        string atlasName = collection.spriteCollectionName;
        // Keyed by collection name, so two collections sharing a name share one atlas.
        if (m_ConvertedAtlases.ContainsKey(atlasName))
        {
            return (m_ConvertedAtlases[atlasName].GetComponent<UIAtlas>());
        }

        // Make the UIAtlas
        GameObject atlasGameObject = new GameObject("UIAtlas_" + atlasName);
        UIAtlas uiAtlas = atlasGameObject.AddComponent<UIAtlas>();

        // Make a unique copy of the second material for the new atlas if not already made
        if(m_materials.ContainsKey(atlasName))
        {
            uiAtlas.spriteMaterial = m_materials[atlasName];
        }
        else
        {
            // Only the first material of the collection is cloned; the shader swap applies to the
            // clone, leaving the tk2d material unchanged.
            Material material = new Material(collection.materials[0]);
            TextureUnloadManager.getInstance().OnCloneMaterial(collection.materials[0], material);
            material.shader = Shader.Find("Unlit/Transparent Colored");
            m_materials.Add(atlasName, material);
            uiAtlas.spriteMaterial = material;
            // The collection is kept loaded because the cloned material keeps using its texture.
            TextureUnloadManager.getInstance().MarkAsPermanent(collection);
        }

        // Add a empty spriteList so NGUI doesn't complain
        List<UISpriteData> emptyList = new List<UISpriteData>();
        // The sprite list stays empty; sprites are addressed by name only.
        uiAtlas.spriteList = emptyList;
        m_ConvertedAtlases.Add(atlasName, atlasGameObject);
        
        return (uiAtlas);
    }
}
