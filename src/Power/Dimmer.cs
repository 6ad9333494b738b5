using HarmonyLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Power;

/// <summary>
/// A box ~12 cm by ~7.5 cm by 4 cm with a dimmer knob on it, a socket and a cord out.
/// Holding the stick turns the knob over SweepTime seconds; a tap switches on or off where
/// it stands; a button press steps its casing colour round. What leaves it is what comes in
/// times the knob. A red LED glows while it is on and fed. Near the bottom of its travel it
/// feeds nothing.
/// </summary>
public class Dimmer : PowerItem
{
  const float Mass = 0.4f;

  /// <summary>Degrees of knob travel either side of the middle.</summary>
  const float Turn = 135f;

  /// <summary>Below this fraction of travel it feeds nothing.</summary>
  const float OffBelow = 0.03f;

  /// <summary>How long a touch has to last before it turns the knob rather than switching.</summary>
  const float TapTime = 0.22f;

  /// <summary>Seconds to turn the knob from fully off to fully on.</summary>
  public static float SweepTime = 2.4f;

  /// <summary>
  /// Positions in the box's frame, m.
  /// </summary>
  static readonly Vector3 KnobFoot = new Vector3(-0.032f, 0.02f, 0f);
  static readonly Vector3 SocketFace = new Vector3(0.03f, 0.002f, 0f);
  static readonly Vector3 LedAt = new Vector3(0.0025f, 0.0198f, 0.026f);

  /// <summary>Where the cord's grip sits and where the cord leaves the box.</summary>
  static readonly Vector3 HandleMiddle = new Vector3(-0.098f, 0f, 0f);
  static readonly Vector3 CordFrom = new Vector3(-0.162f, 0f, 0f);

  readonly Transform knob;
  readonly Renderer led;
  // The indicator LED's two states, made once and swapped.
  readonly Material ledOff, ledOn;
  readonly AudioSource sound;

  /// <summary>Where the knob stands, 0–1.</summary>
  public float Setting => setting;

  bool lit, turning;
  int notch;

  /// <summary>Where the knob is, 0–1, and where it is drawn.</summary>
  float setting = 1f, shown = 1f;

  /// <summary>Whether it is switched on. Where the knob stands is separate.</summary>
  bool on = true;

  /// <summary>When the grip that may be a tap or a turn began, or −1.</summary>
  float pressedAt = -1f;

  /// <summary>Which way a hold turns the knob.</summary>
  int way = 1;

  public Dimmer(GameObject prop, Rigidbody body)
    : base("Dimmer", prop, body, Mass, 1f, false)
  {
    // Case: 12 cm across, 4 high, 7.5 deep.
    Box(Vector3.zero, new Vector3(0.120f, 0.040f, 0.075f));
    // The knob's foot.
    Box(new Vector3(KnobFoot.x, 0.0295f, 0f), new Vector3(0.038f, 0.019f, 0.038f));
    // The grip round where the cord leaves, 17.5 mm radius and 104 mm long, along the box's x
    // axis.
    var cordMount = Capsule(new Vector3(-0.108f, 0f, 0f), 0.0175f, 0.104f, 0);
    shell.RecalculateMass();

    Handle(HandleMiddle, Vector3.right, Vector3.up, 0.0175f, 0.026f, cordMount, false);
    HandlesDone();

    // One palette material is shared by the box and knob, so recolouring reaches both.
    var template = ElectricAssets.PaletteMaterial(shell.template, -1);
    if (Model(frame, "dimmer", template) == null)
      MelonLoader.MelonLogger.Warning("Dimmer model is missing (UserData/" + AssetFiles.Root + "/electric/dimmer.mesh)");
    var knobHolder = new GameObject("ValneLioDimmerKnob") { layer = layer };
    knobHolder.transform.SetParent(frame, false);
    knobHolder.transform.localPosition = KnobFoot;
    knob = knobHolder.transform;
    Model(knob, "dimmer_knob", template);
    ledOff = ElectricAssets.PaletteMaterial(shell.template, -1);
    ledOn = ElectricAssets.Glowing(ledOff, null, new Color(1f, 0.08f, 0.04f) * 3f);
    var ledObject = Model(frame, "dimmer_led", ledOff, LedAt);
    led = ledObject != null ? ledObject.GetComponent<Renderer>() : null;

    AddSocket(SocketFace, Vector3.up, Vector3.right);
    sound = ElectricAssets.Source(body.gameObject, 0.3f, 8f);
    AskForPlug(CordFrom, Vector3.left);
    Show(1f);
  }

  public override float Level(int depth) =>
    on && setting > OffBelow ? Fed(depth) * setting : 0f;

  public override void Tick(float dt)
  {
    var hand = HoldingHand();

    if (ButtonPressed(hand)) NextColour();

    var slide = hand != null && hand.Controller != null ? hand.Controller._primaryAxis : 0f;
    // Hysteresis: a touch needs 0.6 to start but only falling under 0.25 to end, so a wobbling
    // stick doesn't register repeated taps.
    var pressing = slide > (pressedAt >= 0f ? 0.25f : 0.6f);

    if (pressing && pressedAt < 0f)
    {
      pressedAt = Time.time;
      turning = false;
    }
    else if (!pressing && pressedAt >= 0f)
    {
      // A touch released before TapTime only switches; one that became a turn leaves the switch
      // alone.
      if (!turning) { on = !on; ElectricAssets.Play(sound, "switch", 0.5f, on ? 1.15f : 0.85f); }
      pressedAt = -1f;
      turning = false;
    }

    // Only a touch that has lasted moves the knob, and once a hold has done that it keeps going
    // the same way until the stick is let go.
    if (pressedAt >= 0f && Time.time - pressedAt >= TapTime)
    {
      if (!turning)
      {
        turning = true;
        // Each new hold reverses the last direction, but at a stop it always turns away from it.
        way = -way;
        if (setting >= 0.999f) way = -1;
        else if (setting <= 0.001f) way = 1;
        // Turning the knob of a switched-off dimmer switches it on.
        if (!on) { on = true; ElectricAssets.Play(sound, "switch", 0.5f, 1.15f); }
      }
      // The further the stick is pushed, the faster it turns: from 0.3 of full speed up to full.
      var travel = Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(0.25f, 0.95f, slide));
      var speed = travel / Mathf.Max(SweepTime, 0.2f);
      var was = setting;
      setting = Mathf.Clamp01(setting + way * speed * dt);
      // Ten clicks across the travel; the tiny offset keeps exact tenths from falling a notch
      // short through rounding.
      var nearest = Mathf.FloorToInt(setting * 10f + 0.0001f);
      if (nearest != notch)
      {
        notch = nearest;
        ElectricAssets.Play(sound, "switch", 0.12f, 1.5f + setting * 0.6f);
      }
      if ((setting <= 0f || setting >= 1f) && was != setting)
        ElectricAssets.Play(sound, "switch", 0.4f, setting >= 1f ? 1.1f : 0.8f);
    }

    // The drawn knob chases the setting at up to 3 of travel a second, so a tap-switch or jump
    // doesn't snap it.
    Show(Mathf.MoveTowards(shown, setting, dt * 3f));

    // Fed(0) is the incoming level, so the LED shows input, not output.
    var glowing = on && setting > OffBelow && Fed(0) > 0f;
    if (glowing != lit)
    {
      lit = glowing;
      if (led != null && ledOn != null) led.sharedMaterial = glowing ? ledOn : ledOff;
    }
  }

  void Show(float at)
  {
    shown = at;
    // Setting 0 is −135°, 0.5 is upright, 1 is +135°.
    knob.localRotation = Quaternion.Euler(0f, -Turn + Turn * 2f * at, 0f);
  }
}
