/*
 * Draws the line between two campaign dots. UpdateUI colours the line blue when the manager
 * reports both end dots as reachable and grey otherwise, so Init must set the manager before
 * UpdateUI runs. OnDrawGizmos rotates, stretches and places the line from dot a to dot b. In edit
 * mode it also labels and renames the edge from the two dot names.
 */
using UnityEngine;

public class CampaignEdgeController : MonoBehaviour
{
  public CampaignDotController a;
  public CampaignDotController b;
  public UISprite line;
  public UILabel label;

  CampaignMgr m_campaignMgr;

  public void Init( CampaignMgr campaignMgr )
  {
    m_campaignMgr = campaignMgr;
  }

  void OnEnable()
  {
    // The label only names the edge in the editor, so it is hidden at play time.
    if ( Application.isPlaying )
    {
      label.gameObject.SetActive( false );
    }
  }

  public void UpdateUI()
  {
    if ( m_campaignMgr.CanBeReached( a.GetDot() ) &&
         m_campaignMgr.CanBeReached( b.GetDot() ) )
    {
      line.color = new Color( 0f, 0.6f, 1f );
    }
    else
    {
      line.color = new Color( 0.66f, 0.66f, 0.66f );
    }
  }

  void OnDrawGizmos()
  {
    Vector3 start = a.transform.localPosition;
    Vector3 end = b.transform.localPosition;
    Vector3 displacement = end - start;

    // calculate angle
    Vector2 d = new Vector2( displacement.x, displacement.y );
    // Vector2.Angle only gives values from 0 to 180. A negative cross z means the line points
    // below the x axis. For example, a displacement of (0,-1) gives an angle of 90 and a cross z
    // of -1, so the angle becomes 270.
    float angle = Vector2.Angle( Vector2.right, displacement );
    Vector3 cross = Vector3.Cross( Vector2.right, d );
    if ( cross.z < 0 )
    {
      angle = 360f - angle;
    }

    Vector3 rotation = new Vector3( 0f, 0f, angle );
    line.transform.localEulerAngles = rotation;
    label.transform.localEulerAngles = rotation;

    Vector3 lineScale = line.transform.localScale;
    // The x scale is set to the distance between the dots. Dots at (0,0) and (3,4) give a scale of
    // 5.
    lineScale.x = displacement.magnitude;
    line.transform.localScale = lineScale;

    start.z = -1f;
    line.transform.localPosition = start;

    if ( Application.isPlaying )
    {
      label.gameObject.SetActive( false );
    }
    else
    {
      label.text = a.name + " - " + b.name;
      label.transform.localPosition = (start + end) / 2f;

      string newName = "Edge" + a.name + "-" + b.name;
      // The name is assigned only when it differs, so repeated gizmo passes leave an already
      // matching name alone.
      if ( name != newName )
      {
        name = newName;
      }
    }
  }
}
