using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Walks from start to end in steps of segmentWidth; Next returns start first and always ends
/// exactly on end. Pooled instances are reset through Init.
/// </summary>
public class LineHelper {
  public Vector3 start, end;  // start and end that this should represent
  private Vector3 m_currentPoint;  // the point we are returning API
  private Vector3 m_nextPoint; // the point that will be returned on next
  
  private float m_distance;  // distance between points
  private Vector3 m_direction;  // direction of travel, normalized
  private float m_segmentWidth;  // distance to move each time
  private float m_distanceSoFar;  // track that we are moving
  private bool m_done; // truly so since there is NOT really an object, pooling my dude!

  public LineHelper() {
    // for a pool!
  }

  public LineHelper(Vector3 start, Vector3 end, float segmentWidth = 1) {
    this.Init(start, end, segmentWidth);
  }

  private static Queue<LineHelper> m_pool = new Queue<LineHelper>();
  public static LineHelper GetOne(Vector3 start, Vector3 end, float segmentWidth = 1) {
    LineHelper returnValue;
    if (LineHelper.m_pool.Count > 0) {
      returnValue = LineHelper.m_pool.Dequeue();
    } else {
      returnValue = new LineHelper();
    }

    returnValue.Init(start, end, segmentWidth);
    return returnValue;
  }

  /// <summary>
  /// No reset or duplicate check here; GetOne re-runs Init before reuse.
  /// </summary>
  public static void PutOneBack(LineHelper lineHelper) {
    LineHelper.m_pool.Enqueue(lineHelper);
  }

  private void Init(Vector3 start, Vector3 end, float segmentWidth) {
    this.start = start;
    this.end = end;
    this.m_segmentWidth = segmentWidth;
    this.m_distance = Vector3.Distance(start, end);
    this.m_direction = end - start;
    // A scaled unit vector; when start equals end, the first Next returns end and finishes at
    // once.
    this.m_direction = Vector3.Normalize(this.m_direction) * this.m_segmentWidth;
    this.m_distanceSoFar = 0;
    this.m_nextPoint = start;
    this.m_done = false;
  }

  public bool Done() {
    return this.m_done;
  }

  public Vector3 Next() {
    this.m_currentPoint = this.m_nextPoint;
    // The equality test is exact; reaching end is guaranteed by the clamp below, not by floating
    // point steps adding up.
    if (object.Equals(this.m_currentPoint, this.end)) {
      m_done = true;
    } else {
      this.m_nextPoint = this.m_currentPoint + this.m_direction;
      this.m_distanceSoFar += this.m_segmentWidth;
      // Clamps the last step so it never goes past end: length 2.5 with width 1 gives 0, 1, 2,
      // 2.5.
      if (this.m_distanceSoFar >= this.m_distance) {
        this.m_nextPoint = this.end;
      }
    }
    return this.m_currentPoint;
  }
}
