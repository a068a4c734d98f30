using UnityEngine;

public class WorldDebug : MonoBehaviour {

public Material m_lineMaterial;
void Start() {}
void Update() {}

void CreateLineMaterial()
	{
		// Built only once; later calls reuse the existing material instead of compiling the shader
		// again.
		if( !m_lineMaterial )
		{
			// Unity has a built-in shader that is useful for drawing
			// simple colored things.
			m_lineMaterial = new Material("Shader \"Lines/Colored Blended\" {" + "SubShader { Pass { " + "    Blend SrcAlpha OneMinusSrcAlpha " + "    ZWrite Off Cull Off Fog { Mode Off } " + "    BindChannels {" + "      Bind \"vertex\", vertex Bind \"color\", color }" + "} } }");
			// HideAndDontSave keeps the material and its shader out of the hierarchy and unsaved
			// with the scene.
			m_lineMaterial.hideFlags = HideFlags.HideAndDontSave;
			m_lineMaterial.shader.hideFlags = HideFlags.HideAndDontSave;
		}
	}

}
