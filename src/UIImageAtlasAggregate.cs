//UIImageAtlasAggregate
//Unity3D component designed to represent a collection of atlases.

using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Holds an ordered list of atlas objects plus one default; both are set in the inspector and are
/// read-only at runtime.
/// </summary>
public class UIImageAtlasAggregate : MonoBehaviour {

    [SerializeField]
    private List<GameObject> _atlases;
	[SerializeField]
    private GameObject _defaultAtlas;
	
    public List<GameObject> Atlases
    {
        get
        {
            return _atlases;
        }
    }

    public GameObject DefaultAtlas
    {
        get
        {
            return _defaultAtlas;
        }
    }
}
