using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Power;

/// <summary>
/// A cord between two plugs: a ConfigurableJoint that keeps the plugs' bodies within the safe
/// maximum of each other, and a tube mesh that sags between the plugs and rests on the floor and
/// on cables laid before it. Pulling the ends apart lengthens the cord, up to the safe maximum.
/// </summary>
public class Cable
{
  /// <summary>The shortest the cord may be, m.</summary>
  public const float Shortest = 1.5f;

  /// <summary>The safe maximum, m; Shortest is used if this is lower than that.</summary>
  public static float Longest = 10f;

  /// <summary>Tube corners.</summary>
  const int Sides = 10;

  /// <summary>Tube metres a sample, along the curve.</summary>
  const float Spacing = 0.03f;

  /// <summary>
  /// Bounds on tube samples; a 1.5 m cord at 0.03 m spacing gives 50, a 10 m one would want 334 and
  /// is held to 160.
  /// </summary>
  const int Fewest = 16;
  const int Most = 160;

  /// <summary>Most rays cast down across the span.</summary>
  const int MostFloorSamples = 16;

  /// <summary>A hair above anything it hangs over.</summary>
  const float Clear = 0.0015f;

  /// <summary>How far above a cable's own points the lie-together search reaches, m.</summary>
  const float OverReach = 0.05f;

  /// <summary>
  /// Every live cable, in placement order; cleared on level change, so a cable made after that
  /// never sees older ones below it.
  /// </summary>
  static readonly List<Cable> all = new List<Cable>();
  static int count;

  /// <summary>Placement order, which is also which cable lies over which.</summary>
  readonly int serial;

  /// <summary>Counts reshapes; part of the thing everything lying on this one reads.</summary>
  int shaped;

  /// <summary>The shape's extremes, m — the neighbour search reads these instead of every point.</summary>
  Vector3 boundsLo, boundsHi;

  readonly Rigidbody startBody, endBody;
  readonly Transform startFrame, endFrame;
  readonly Vector3 startAt, endAt;
  readonly Vector3 startOut, endOut;
  readonly float thickness;
  readonly ConfigurableJoint rope;
  readonly GameObject visual;
  readonly Mesh mesh;

  float length;
  int under = -1;
  float ropeLength = -1f;
  Vector3[] points = new Vector3[0];

  /// <summary>The plugs' points as of the last lay.</summary>
  Vector3 drawnA, drawnB, drawnAOut, drawnBOut;

  readonly float[] floor = new float[MostFloorSamples];
  float[] lowest = new float[0];
  float[] heights = new float[0];
  float drawnLength = -1f;
  int builtFor = -1;
  Vector3[] vertices, normals;
  Vector2[] uvs;
  static Il2CppStructArray<RaycastHit> hits;
  int floorSamples = 2;
  float floorAt = -100f;
  Vector3 floorA, floorB;

  /// <summary>The cord's current length, m.</summary>
  public float Length => length;

  public Cable(Rigidbody startBody, Transform startFrame, Vector3 startAt, Vector3 startOut,
    Rigidbody endBody, Transform endFrame, Vector3 endAt, Vector3 endOut, Material material,
    int layer, float thickness = 0.0045f)
  {
    this.startBody = startBody;
    this.startFrame = startFrame;
    this.startAt = startAt;
    this.startOut = startOut.normalized;
    this.endBody = endBody;
    this.endFrame = endFrame;
    this.endAt = endAt;
    this.endOut = endOut.normalized;
    this.thickness = thickness;

    var at = startFrame.TransformPoint(startAt);
    var to = endFrame.TransformPoint(endAt);
    // Starts 20% longer than the span: plugs 2 m apart give 2.4 m, and anything under 1.25 m apart
    // gets 1.5 m.
    length = Mathf.Clamp((to - at).magnitude * 1.2f, Shortest, Mathf.Max(Longest, Shortest));

    for (var s = 0; s < MostFloorSamples; s++) floor[s] = float.NegativeInfinity;

    // Serial only grows, so a later cable always lies over an earlier one and two cables never
    // both rest on each other.
    serial = count++;
    all.Add(this);

    // The tube lays in world space under its own frame; the ends move, the tube catches up.
    visual = new GameObject("ValneLioCord") { layer = layer };
    mesh = new Mesh { name = "ValneLioCord" };
    mesh.MarkDynamic();
    visual.AddComponent<MeshFilter>().sharedMesh = mesh;
    var renderer = visual.AddComponent<MeshRenderer>();
    if (material != null) renderer.sharedMaterial = material;
    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
    renderer.receiveShadows = true;

    // With no end body the cord is drawn without any joint holding the plugs together.
    rope = MakeRope();
    if (rope != null) SetRope();
    Draw(true);
  }

  public bool IsAlive => startFrame != null && endFrame != null && visual != null;

  public void Destroy()
  {
    all.Remove(this);
    if (rope != null) UnityEngine.Object.Destroy(rope);
    if (visual != null) UnityEngine.Object.Destroy(visual);
    if (mesh != null) UnityEngine.Object.Destroy(mesh);
  }

  /// <summary>
  /// Resets this cord's length to a little more than the span between its plugs.
  /// </summary>
  public void Tidy()
  {
    var at = startFrame.TransformPoint(startAt);
    var to = endFrame.TransformPoint(endAt);
    // 15% plus 0.3 m: plugs 4 m apart give 4.9 m, clamped to the safe maximum.
    length = Mathf.Clamp((to - at).magnitude * 1.15f + 0.3f, Shortest, Mathf.Max(Longest, Shortest));
    // Forces the next Draw to relay, since the length check compares against this.
    drawnLength = -1f;
  }

  public void Dress(Material material)
  {
    var renderer = visual != null ? visual.GetComponent<Renderer>() : null;
    if (renderer != null && material != null) renderer.sharedMaterial = material;
  }

  ConfigurableJoint MakeRope()
  {
    var on = endBody != null ? endBody.gameObject : null;
    if (on == null || startBody == null) return null;
    var joint = on.AddComponent<ConfigurableJoint>();
    joint.connectedBody = startBody;
    joint.autoConfigureConnectedAnchor = false;
    // The anchors must be the plug points in each body's own space; with autoConfigure off the
    // joint measures distance between exactly these.
    joint.anchor = on.transform.InverseTransformPoint(endFrame.TransformPoint(endAt));
    joint.connectedAnchor = startBody.transform.InverseTransformPoint(startFrame.TransformPoint(startAt));
    // Linear limit with free rotation makes the joint a slack rope: the plugs swing freely and
    // only the distance is capped.
    joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Limited;
    joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
    joint.enableCollision = true;

    var spring = new SoftJointLimitSpring();
    spring.spring = 1500f;
    spring.damper = 60f;
    joint.linearLimitSpring = spring;
    return joint;
  }

  void SetRope()
  {
    var max = Mathf.Max(Longest, Shortest);
    // Only touches the joint when the maximum has changed, since the limit is a struct copied in
    // on each set.
    if (rope == null || Mathf.Abs(ropeLength - max) < 0.001f) return;
    ropeLength = max;
    var limit = new SoftJointLimit();
    limit.limit = max;
    rope.linearLimit = limit;
  }

  /// <summary>Lengthens the cord when its ends are pulled apart, up to the maximum, and redraws it.</summary>
  public void Update()
  {
    if (!IsAlive) return;

    var at = startFrame.TransformPoint(startAt);
    var span = (endFrame.TransformPoint(endAt) - at).magnitude;
    var max = Mathf.Max(Longest, Shortest);
    // Grows once the span passes 97% of the length, to 104% of the span, so there is always a
    // little slack; 5 m pulled taut becomes 5.2 m.
    if (span > length * 0.97f && length < max)
      length = Mathf.Min(span * 1.04f, max);
    // Keeps a lowered maximum in force on a cord that was longer.
    if (length > max) length = max;
    SetRope();

    Draw(false);
  }

  public void Step(float dt) { }

  void Draw(bool always)
  {
    var a = startFrame.TransformPoint(startAt);
    var aOut = startFrame.TransformDirection(startOut);
    var b = endFrame.TransformPoint(endAt);
    var bOut = endFrame.TransformDirection(endOut);

    // Redraw only when the plugs moved or turned, the length changed, or what it lies over changed.
    var under = Below();
    // 0.000004 is 2 mm squared; 0.9995 is about 1.8 degrees of turn.
    if (!always && under == this.under && (a - drawnA).sqrMagnitude < 0.000004f
      && (b - drawnB).sqrMagnitude < 0.000004f && Vector3.Dot(aOut, drawnAOut) > 0.9995f
      && Vector3.Dot(bOut, drawnBOut) > 0.9995f && Mathf.Abs(length - drawnLength) < 0.001f) return;
    drawnA = a;
    drawnB = b;
    drawnAOut = aOut;
    drawnBOut = bOut;
    drawnLength = length;
    this.under = under;

    Lay(a, aOut, b, bOut);
    Build();
    // Bumping this changes Below() for every later cable lying on this one, so they relay next
    // frame.
    shaped++;
  }

  /// <summary>
  /// Identity of what this cable lies over: every cable laid before it that its shape reaches,
  /// and how often each of those has been reshaped.
  /// </summary>
  int Below()
  {
    var hash = 17;
    foreach (var other in all)
    {
      if (other.serial >= serial || other.points.Length == 0) continue;
      if (!Near(other, OverReach)) continue;
      // Both serial and reshape count go in, so a neighbour moving, appearing or leaving reach all
      // change the hash.
      hash = hash * 31 + other.serial * 7 + other.shaped;
    }
    return hash;
  }

  bool Near(Cable other, float by) =>
    boundsLo.x - by <= other.boundsHi.x && other.boundsLo.x - by <= boundsHi.x
    && boundsLo.y - by <= other.boundsHi.y && other.boundsLo.y - by <= boundsHi.y
    && boundsLo.z - by <= other.boundsHi.z && other.boundsLo.z - by <= boundsHi.z;

  /// <summary>Shapes the curve between the plugs: a sagging curve kept clear of the floor and earlier cables.</summary>
  void Lay(Vector3 a, Vector3 aOut, Vector3 b, Vector3 bOut)
  {
    var span = (b - a).magnitude;
    // Samples follow the drawn length, but never more than the span plus 1.5 m, so long slack
    // cords don't waste points.
    var count = Mathf.Clamp(Mathf.CeilToInt(Mathf.Min(length, span + Shortest) / Spacing), Fewest, Most);
    if (points.Length != count)
    {
      points = new Vector3[count];
      lowest = new float[count];
    }

    var slack = Mathf.Max(0f, length - span);
    // Parabolic sag for arc length L over span s: L ≈ s + 8h²/(3s), so h = √(3s·slack/8); 2 m span
    // with 0.3 m slack sags about 0.47 m.
    var sag = span > 0.1f ? Mathf.Sqrt(3f * span * slack / 8f) : slack * 0.5f;
    sag = Mathf.Min(sag, length * 0.5f);

    // Control points far enough out that the curve leaves each plug along its axis.
    var reach = Mathf.Clamp(span * 0.3f, Spacing, 0.25f);
    var c2 = a + aOut * reach;
    var c3 = b + bOut * reach;

    Floor(a, b);
    var clearance = thickness + Clear;

    for (var i = 0; i < count; i++)
    {
      var t = (float)i / (count - 1);
      var u = 1 - t;
      // 4tu is 1 at the middle and 0 at both ends, so the sag is added without moving the plugs.
      points[i] = u * u * u * a + 3 * u * u * t * c2 + 3 * u * t * t * c3 + t * t * t * b + Vector3.down * (sag * 4 * t * u);
      lowest[i] = FloorAt(t) + clearance;
    }
    // The plugs themselves are never lifted by floor or other cords.
    lowest[0] = float.NegativeInfinity;
    lowest[count - 1] = float.NegativeInfinity;

    // Must run after the floor heights are in lowest and before the clamp, so earlier cords raise
    // the floor the curve is held above.
    Over();

    for (var i = 1; i < count - 1; i++) if (points[i].y < lowest[i]) points[i].y = lowest[i];

    // Where the floor pins a middle point the cord rounds off instead of bending sharply over it.
    RoundOff();

    // Bounds are taken after clearing and smoothing, which is what neighbours and Below() read
    // next.
    this.boundsHi = this.boundsLo = points[0];
    for (var i = 1; i < count; i++)
    {
      this.boundsLo = Vector3.Min(this.boundsLo, points[i]);
      this.boundsHi = Vector3.Max(this.boundsHi, points[i]);
    }
  }

  /// <summary>Folds the floor a cable already laid acts as into each point's floor.</summary>
  void Over()
  {
    foreach (var other in all)
    {
      if (other == this) continue;
      if (other.serial >= serial || other.points.Length < 2) continue;
      if (!Near(other, OverReach)) continue;

      // Surface-to-surface: both radii plus a hair.
      var above = thickness + other.thickness + Clear;
      // How far sideways from another cord's axis the two still touch.
      var within = above + OverReach;
      var lo = other.boundsLo - Vector3.one * within;
      var hi = other.boundsHi + Vector3.one * within;

      for (var i = 1; i < points.Length - 1; i++)
      {
        var at = points[i];
        if (at.x < lo.x || at.x > hi.x || at.z < lo.z || at.z > hi.z) continue;
        // Points far under the other cord are left alone; only points near or above it may rest on
        // it.
        if (at.y < lo.y - within || at.y > hi.y + above) continue;

        var seg = other.points;
        for (var s = 0; s < seg.Length - 1; s++)
        {
          var a = seg[s];
          var b = seg[s + 1];
          var dx = b.x - a.x;
          var dz = b.z - a.z;
          var rr = dx * dx + dz * dz;
          var t = rr <= 1e-10f ? 0f : Mathf.Clamp01(((at.x - a.x) * dx + (at.z - a.z) * dz) / rr);
          var ox = at.x - (a.x + dx * t);
          var oz = at.z - (a.z + dz * t);
          var side = ox * ox + oz * oz;
          if (side >= within * within) continue;

          var y = Mathf.Lerp(a.y, b.y, t);
          // A point that already lies well under this segment is not pushed up through it.
          if (Mathf.Max(at.y, lowest[i]) < y - above) continue;

          // Falls off as (1 − d²/r²)², so the full rise is right on the axis and none at the edge
          // of reach, giving a rounded ridge instead of a step.
          var height = 1f - side / (within * within);
          var ys = y + above * height * height;
          if (ys > lowest[i]) lowest[i] = ys;
        }
      }
    }
  }

  /// <summary>
  /// Three-point smoothing of the heights, never below each point's floor, once the curve
  /// touches the floor anywhere. The ends stay where they are.
  /// </summary>
  void RoundOff()
  {
    var count = points.Length;
    // Too few points for the three-point pass to leave a middle to work on.
    if (count < 5) return;
    var touching = false;
    // Tolerance of 0.5 mm counts a point clamped to its floor as touching.
    for (var i = 1; i < count - 1 && !touching; i++) touching = points[i].y <= lowest[i] + 0.0005f;
    if (!touching) return;
    if (heights.Length != count) heights = new float[count];
    for (var pass = 0; pass < 20; pass++)
    {
      // Heights are copied first so each pass smooths from the previous pass, not from points
      // already changed in this one.
      for (var i = 0; i < count; i++) heights[i] = points[i].y;
      for (var i = 1; i < count - 1; i++)
      {
        var smooth = 0.25f * heights[i - 1] + 0.5f * heights[i] + 0.25f * heights[i + 1];
        points[i].y = Mathf.Max(smooth, lowest[i]);
      }
    }
  }

  /// <summary>
  /// A few rays down across the span, so a cord on the table lies on the table and a cord
  /// between two counters lies on neither but still hangs over whatever is under it.
  /// </summary>
  void Floor(Vector3 a, Vector3 b)
  {
    // Re-casts at most every 0.4 s while both plugs stay within 10 cm of where they were.
    if (Time.time - floorAt < 0.4f && (a - floorA).sqrMagnitude < 0.01f && (b - floorB).sqrMagnitude < 0.01f) return;
    floorAt = Time.time;
    floorA = a;
    floorB = b;

    if (hits == null) hits = new Il2CppStructArray<RaycastHit>(8);

    floorSamples = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / 0.25f) + 1, 3, MostFloorSamples);
    for (var s = 0; s < floorSamples; s++)
    {
      // Rays start 6 cm above the straight line so a cord touching a surface still hits it.
      var o = Vector3.Lerp(a, b, (float)s / (floorSamples - 1)) + Vector3.up * 0.06f;
      floor[s] = float.NegativeInfinity;
      // Reaches the cord's length plus a metre below, as far as it can hang.
      var n = Physics.RaycastNonAlloc(o, Vector3.down, hits, length + 1f, -1, QueryTriggerInteraction.Ignore);
      var nearest = float.PositiveInfinity;
      for (var i = 0; i < n; i++)
      {
        var hit = hits[i];
        if (hit.distance >= nearest || hit.collider == null) continue;
        var body = hit.rigidbody;
        // The cord's own plugs and anything on the player rig are skipped, so it never rests on
        // its own ends or on the player.
        if (body != null && (body == startBody || body == endBody || body.GetComponentInParent<RigManager>() != null)) continue;
        nearest = hit.distance;
        // Hits are not sorted, so the nearest one is kept by distance.
        floor[s] = hit.point.y;
      }
    }
  }

  /// <summary>The floor under the cord at a place along it, between the samples cast across the span.</summary>
  float FloorAt(float t)
  {
    var x = t * (floorSamples - 1);
    var lo = Mathf.Clamp(Mathf.FloorToInt(x), 0, floorSamples - 2);
    var f = x - lo;
    var y0 = floor[lo];
    var y1 = floor[lo + 1];
    // An empty sample takes its neighbour's height; with both empty the result stays −∞, which no
    // point ever falls below.
    if (float.IsNegativeInfinity(y0)) return y1;
    if (float.IsNegativeInfinity(y1)) return y0;
    return Mathf.Lerp(y0, y1, f);
  }

  void Build()
  {
    var count = points.Length;
    if (builtFor != count)
    {
      builtFor = count;
      vertices = new Vector3[count * (Sides + 1)];
      normals = new Vector3[vertices.Length];
      uvs = new Vector2[vertices.Length];

      // Each ring has Sides+1 vertices, with the seam doubled so the u coordinate can run 0–1
      // without wrapping.
      var tris = new int[(count - 1) * Sides * 6];
      var n = 0;
      for (var i = 0; i < count - 1; i++)
      {
        for (var j = 0; j < Sides; j++)
        {
          var k = i * (Sides + 1) + j;
          var u = k + Sides + 1;
          tris[n++] = k;
          tris[n++] = k + 1;
          tris[n++] = u;
          tris[n++] = k + 1;
          tris[n++] = u + 1;
          tris[n++] = u;
        }
      }

      // Clear before assigning a new vertex count, or the old triangles would index past the new
      // arrays.
      mesh.Clear();
      mesh.vertices = vertices;
      mesh.normals = normals;
      mesh.uv = uvs;
      mesh.triangles = tris;
    }

    // A frame carried along the path, so the tube doesn't spin or pinch as it bows.
    var b = Vector3.zero;
    float distance = 0;
    for (var i = 0; i < count; i++)
    {
      var a = points[i];
      var T = points[Mathf.Min(i + 1, count - 1)] - points[Mathf.Max(i - 1, 0)];
      if (T.sqrMagnitude < 1e-10f) T = Vector3.forward;
      T.Normalize();

      // The first frame's side vector is any vector at right angles to the tangent; up is avoided
      // when the cord runs near vertical.
      if (b == Vector3.zero) b = Vector3.Cross(T, Mathf.Abs(T.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
      else
      {
        // Carries the previous side vector over by removing its tangent part, so the rings don't
        // twist from one sample to the next.
        b -= T * Vector3.Dot(b, T);
        if (b.sqrMagnitude < 1e-8f) b = Vector3.Cross(T, Mathf.Abs(T.y) < 0.9f ? Vector3.up : Vector3.right);
        b.Normalize();
      }
      var n2 = Vector3.Cross(T, b);

      if (i > 0) distance += (a - points[i - 1]).magnitude;

      for (var j = 0; j <= Sides; j++)
      {
        var angle = j * Mathf.PI * 2f / Sides;
        var dir = b * Mathf.Cos(angle) + n2 * Mathf.Sin(angle);
        var k = i * (Sides + 1) + j;
        vertices[k] = a + dir * thickness;
        normals[k] = dir;
        // Length along the cord is scaled so the texture repeats every 10 cm.
        uvs[k] = new Vector2(j / (float)Sides, distance * 10f);
      }
    }

    mesh.vertices = vertices;
    mesh.normals = normals;
    mesh.uv = uvs;
    mesh.RecalculateBounds();
  }

  public static void ForgetLevel() => all.Clear();
}
