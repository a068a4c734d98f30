/*
 * Draws debug polylines over the camera image after each render. Callers register a vertex list
 * and a color under a key object with UpdateVerts. OnPostRender then draws every registered list
 * each frame with GL line pairs, using a hidden material that is built once. Each list stays until
 * it is replaced under the same key.
 */
using System.Collections.Generic;
using UnityEngine;


/*
  This is not a singleton because there is no need to stay around,
  it has side effects but they are contained to itself only
  Implement Line drawing that works on device
  http://wiki.unity3d.com/index.php/PostRenderShortcuts
  Also http://wiki.unity3d.com/index.php/DrawLine
  attached to main camera, game object persists so save us some calls to unity
*/
public class LineDebugRenderer : MonoBehaviour {

  /// <summary>
  /// Both dictionaries are always written together, so the color lookup in OnPostRender finds every
  /// key in this map.
  /// </summary>
  Dictionary<object, List<Vector3>> m_vertsByObject;
  int m_frameCounter;
  Material m_lineMaterial;
  Dictionary<object, Color> m_colors; // how we store what is drawn

  void Awake() {
    this.m_frameCounter = 0;
    this.m_vertsByObject = new Dictionary<object, List<Vector3>>();
    this.m_colors = new Dictionary<object, Color>();
  }

  public void UpdateVerts(object debugObject, List<Vector3> verts) {
    this.m_vertsByObject[debugObject] = verts;
    this.m_colors[debugObject] = Color.red;
  }

  public void UpdateVerts(object debugObject, List<Vector3> verts, Color color) {
    this.m_vertsByObject[debugObject] = verts;
    this.m_colors[debugObject] = color;
  }

  void CreateLineMaterial() {
    // Builds the material only once; both it and its shader are hidden and not saved.
    if (!m_lineMaterial) {
      m_lineMaterial = new Material("Shader \"Lines/Colored Blended\" {" +
                "SubShader { Pass { " +
                "    Blend SrcAlpha OneMinusSrcAlpha " +
                "    ZWrite Off Cull Off Fog { Mode Off } " +
                "    BindChannels {" +
                "     Bind \"vertex\", vertex Bind \"color\", color }} } }");
      m_lineMaterial.hideFlags = HideFlags.HideAndDontSave;
      m_lineMaterial.shader.hideFlags = HideFlags.HideAndDontSave;
    }
  }

  void OnPostRender() {
    CreateLineMaterial();
    // set the current material
    GL.PushMatrix();
    m_lineMaterial.SetPass(0);
    ++this.m_frameCounter;
    foreach(KeyValuePair<object, List<Vector3>> entry in m_vertsByObject) {
      this.Render(entry.Value, m_colors[entry.Key]);
    }
    GL.PopMatrix();
  }

  void Render(List<Vector3> verts, Color color) {
    if (verts.Count == 0)
      return;

    Color tailColor = Color.blue;
    Color labelColor = Color.white;
    // The highlighted vertex moves forward once every 5 rendered frames. For example, on frame 12
    // with 4 vertices, (12 / 5) % 4 = 2.
    int tail = (this.m_frameCounter / 5) % verts.Count;
    GL.Begin(GL.LINES);
    Vector3 start = Vector3.zero, end = Vector3.zero;
    // Each segment becomes two lines: a 25-pixel tick rising from its start, leaning 5 pixels left
    // for red and right for other colors, then the segment itself. The segment's ends are blue
    // where they hit the tail index and white otherwise.
    for (int i = 1; i < verts.Count; ++i) {
      float xSOffset = 0, ySOffset = 0, xEOffset = 0, yEOffset = 0;
      start = new Vector3(verts[i - 1].x + xSOffset, verts[i - 1].y + ySOffset, 0);
      end = new Vector3(verts[i].x + xEOffset, verts[i].y + yEOffset, 0);
      // Only x and y are used; z is zeroed before converting from iso to screen space.
      start = IsoTransform.iso2Screen(start);
      end = IsoTransform.iso2Screen(end);
      GL.Color(color);
      GL.Vertex(start);
      start.y += 25;
      if (color == Color.red) {
        start.x -= 5;
      } else {
        start.x += 5;
      }
      GL.Vertex(start);
      start.y -= 25;
      if (color == Color.red) {
        start.x += 5;
      } else {
        start.x -= 5;
      }
      if (i == tail) {
        GL.Color(tailColor);
      } else {
        GL.Color(labelColor);
      }
      GL.Vertex(start);
      if (i + 1 == tail) {
        GL.Color(tailColor);
      } else {
        GL.Color(labelColor);
      }
      GL.Vertex(end);
    }
    // Draws the same tick at the last vertex, which the loop only draws at segment starts.
    GL.Color(color);
    GL.Vertex(end);
    end.y += 25;
    if (color == Color.red) {
      end.x -= 5;
    } else {
      end.x += 5;
    }
    GL.Vertex(end);
    end.y -= 25;
    if (color == Color.red) {
      end.x += 5;
    } else {
      end.x -= 5;
    }
    GL.End();
  }
}
