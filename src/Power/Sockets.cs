/*
 * Socket and PowerManager work together here. Each Socket keeps its opening and directions in its
 * owner's local axes and turns them into world values whenever they are read. PowerManager holds
 * the static list of live items. Build adds one item per rigidbody. Each frame, Update drops dead
 * items, then runs each remaining item and its plugs. FixedUpdate does the physics ticks.
 * Initialize hooks the level unload that empties the list, and then builds the menu unless
 * Elsewhere is set.
 */
namespace ValvaRel.Power;

/// <summary>
/// One opening on an item: a plug goes into it, or a cord's signal comes out of it.
/// </summary>
public class Socket
{
    public readonly PowerItem owner;
    public readonly SocketKind kind;
    public readonly bool output;        // true when this socket drives a cord, false when cords plug into it
    public readonly UnityEngine.Vector3 face;     // local position of the opening, on the item
    public readonly UnityEngine.Vector3 normal;   // the way a cord leaves, local; an input's cord runs back along it
    public readonly UnityEngine.Vector3 up;       // roll about the cord: which way the plug's standing plate lies
    public Plug plug;                             // the cord (or right-angle plug) currently in this socket

    /// <summary>
    /// Normal and up are normalised here, so callers may pass any length. Face is stored exactly as
    /// given; AddPort has already nudged it outward along the normal.
    /// </summary>
    public Socket(PowerItem owner, SocketKind kind, bool output, UnityEngine.Vector3 face, UnityEngine.Vector3 normal, UnityEngine.Vector3 up)
    {
        this.owner = owner;
        this.kind = kind;
        this.output = output;
        this.face = face;
        this.normal = normal.normalized;
        this.up = up.normalized;
    }

    /// <summary>
    /// These properties are worked out on every read through owner.frame. They follow the item as
    /// it moves, and they pick up a frame that a subclass swapped in after the socket was made.
    /// </summary>
    public UnityEngine.Vector3 Face => owner.frame.TransformPoint(face);
    public UnityEngine.Vector3 Normal => owner.frame.TransformDirection(normal);
    public UnityEngine.Vector3 Up => owner.frame.TransformDirection(up);
}

/// <summary>
/// The list of powered items: builds one from its prop, runs them every frame, and holds the menu.
/// </summary>
public static class PowerManager
{
    /// <summary>
    /// When this is true, Initialize returns before building any menu page. The level-unload hook
    /// is still attached.
    /// </summary>
    public static bool Elsewhere;     // ValneLio Bonelab Electricity is installed, so its items come from there

    /// <summary>Kind names accepted by Build, for other mods and items that reference this one.</summary>
    public static string[] Kinds =
        { "Generator", "Power Strip", "Extension Cord", "Dimmer", "Lamp", "Bulb", "Motor", "Warning Light",
          "Electromagnet", "Small Electromagnet", "Switch", "Motion Sensor", "Signal Cable" };

    /// <summary>
    /// Maps a kind name to the barcode Spawn uses. A kind with no entry makes Spawn show a notice
    /// instead of spawning.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, string> Barcodes = new();

    /// <summary>
    /// Items are added only by Build. They are removed by Update when they die, by RemoveAll, and
    /// by Forget on level unload.
    /// </summary>
    private static readonly System.Collections.Generic.List<PowerItem> items = new();

    // The cord colour new cords get. "Each new cord a different colour" (the default) rotates through the
    // palette instead, so cords made one after another stay told apart; otherwise every new cord takes
    // NewColour until someone paints it.
    public static int NewColour;
    public static bool EachDifferent = true;
    /// <summary>
    /// This rotation counter is never reset by Forget, so the colours keep cycling across levels.
    /// </summary>
    private static int nextColour;

    /// <summary>
    /// With EachDifferent off, every caller gets NewColour unchanged. With it on, each call returns
    /// the counter and then advances it, wrapping at the palette length. For example, with 5
    /// colours and the counter at 4, the call returns 4 and the next call returns 0.
    /// </summary>
    public static int ColourForNew()
    {
        if (!EachDifferent) return NewColour;
        int colour = nextColour;
        nextColour = (nextColour + 1) % ElectricAssets.Colours.Length;
        return colour;
    }

    /// <summary>
    /// This is a read-only view of the live list. Update can shrink it between frames.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<PowerItem> Items => items;

    /// <summary>Plain-language "how does this work" text for each kind.</summary>
    public static string Describe(string kind) => kind switch
    {
        "Generator" => "A petrol generator. Pull its starter cord (hard, or once or twice) to start it; touch the red button to stop it.",
        "Power Strip" => "Four sockets on a cord. Hold it: trigger switches it, B changes its colour.",
        "Extension Cord" => "One socket at the end of a cord. Plugs go in and out with the trigger; B changes its colour.",
        "Dimmer" => "Plug it in and plug a lamp into it. Hold the trigger to turn the knob (the other way each time); tap it for off and on.",
        "Lamp" => "A table lamp. Plug it into something live and it lights; trigger while holding it switches it.",
        "Bulb" => "A plug-in lamp holder with an LED bulb. Hold it to a socket and pull the trigger to plug it in (again to take it out); B switches it.",
        "Motor" => "An apple-sized motor that spins things. B while holding it fixes what touches its flange to it.",
        "Warning Light" => "A rotating amber warning light. Runs on power; a signal cable in its green port works it from a switch or sensor.",
        "Electromagnet" => "A big lifting magnet: it pulls metal to its pole face and holds it while it has power.",
        "Small Electromagnet" => "A hand-held magnet: hold its trigger to pull metal to it, let go to drop it.",
        "Switch" => "A light switch. Press it; join its orange port to something's green port with a signal cable.",
        "Motion Sensor" => "Says on when something moves in front of it. Join its orange port to something's green port with a signal cable.",
        _ => "A signal cable: joins a switch or sensor (orange port) to what it works (green port). Trigger plugs an end in or out.",
    };

    /// <summary>
    /// Calling this twice would attach Forget twice.
    /// </summary>
    public static void Initialize(BoneLib.BoneMenu.Page root)
    {
        // A different level is a different scene: nothing built here survives, so forget the list then.
        BoneLib.Hooking.OnLevelUnloaded += Forget;
        if (Elsewhere)
        {
            MelonLoader.MelonLogger.Msg("Electricity: ValneLio Electricity is installed, so its items come from there");
            return;
        }

        var page = root.CreatePage("Electricity", new UnityEngine.Color(1f, 0.85f, 0.2f), 0, true);
        var spawn = page.CreatePage("Spawn", UnityEngine.Color.green, 0, true);
        foreach (var k in Kinds) { var captured = k; spawn.CreateFunction(k, UnityEngine.Color.green, () => Spawn(captured)); }

        // One place for every colour choice: what new cords start out as.
        var cords = page.CreatePage("Cord colours", UnityEngine.Color.white, 0, true);
        cords.CreateBool("Each new cord a different colour", UnityEngine.Color.white, EachDifferent, (bool v) => { EachDifferent = v; });
        for (int c = 0; c < ElectricAssets.Colours.Length; c++)
        {
            int index = c;   // a fresh local each pass, so the closure sees this entry, not the loop's last one
            // Picking a fixed colour also turns rotation off, so the choice takes effect for the
            // next cords at once.
            cords.CreateFunction("New cords: " + ElectricAssets.Colours[c].Item1, ElectricAssets.Colours[c].Item2, () => { NewColour = index; EachDifferent = false; });
        }

        var cables = page.CreatePage("Cords and plugs", UnityEngine.Color.white, 0, true);
        // The numbers after the current value are the step, the lowest value and the highest
        // value. For example, the cord length moves in 1 m steps between 2 and 30.
        cables.CreateFloat("Cord: longest it pulls out (m)", UnityEngine.Color.white, Cable.Longest, 1f, 2f, 30f, (float v) => { Cable.Longest = v; });
        cables.CreateFunction("Cords: take in the slack", UnityEngine.Color.white, TidyAll);
        cables.CreateFloat("(Old grip only) plug: palm 0 .. fingers 1", UnityEngine.Color.white, HandHold.PlugDepth, 0.05f, 0, 1, (float v) => { HandHold.PlugDepth = v; });
        cables.CreateFloat("(Old grip only) plug: tip up (degrees)", UnityEngine.Color.white, HandHold.PlugTilt, 5f, -60, 60, (float v) => { HandHold.PlugTilt = v; });

        var settings = page.CreatePage("Settings", UnityEngine.Color.white, 0, true);
        settings.CreateFloat("Generator: hard pull starts it (m/s)", UnityEngine.Color.white, Generator.HardPull, 0.25f, 1f, 8f, (float v) => { Generator.HardPull = v; });
        settings.CreateFloat("Lamp: brightness", UnityEngine.Color.white, Lamp.Brightness, 0.2f, 0.2f, 8f, (float v) => { Lamp.Brightness = v; });
        settings.CreateFloat("Lamp: reach of its light (m)", UnityEngine.Color.white, Lamp.Range, 1f, 1f, 20f, (float v) => { Lamp.Range = v; });
        settings.CreateFloat("Bulb: brightness", UnityEngine.Color.white, Bulb.Brightness, 0.2f, 0.2f, 8f, (float v) => { Bulb.Brightness = v; });
        settings.CreateFloat("Motor: top speed (turns a minute)", UnityEngine.Color.white, Motor.TopSpeed, 50f, 50f, 3000f, (float v) => { Motor.TopSpeed = v; });
        settings.CreateFloat("Motor: turning force (N m)", UnityEngine.Color.white, Motor.Torque, 1f, 1f, 100f, (float v) => { Motor.Torque = v; });
        settings.CreateFloat("Warning light: brightness", UnityEngine.Color.white, WarningLight.Brightness, 0.5f, 0.5f, 20f, (float v) => { WarningLight.Brightness = v; });
        settings.CreateBool("Warning light: alarm sound", UnityEngine.Color.white, WarningLight.Alarm, (bool v) => { WarningLight.Alarm = v; });
        settings.CreateFloat("Warning light: alarm volume", UnityEngine.Color.white, WarningLight.AlarmVolume, 0.1f, 0, 1, (float v) => { WarningLight.AlarmVolume = v; });
        settings.CreateBool("Magnets: pull only metal", UnityEngine.Color.white, Electromagnet.MetalOnly, (bool v) => { Electromagnet.MetalOnly = v; });
        settings.CreateFloat("Magnets: strength", UnityEngine.Color.white, Electromagnet.Strength, 0.25f, 0.25f, 5f, (float v) => { Electromagnet.Strength = v; });
        settings.CreateFloat("Motion sensor: range (m)", UnityEngine.Color.white, MotionSensor.Range, 0.5f, 1f, 15f, (float v) => { MotionSensor.Range = v; });
        settings.CreateFloat("Motion sensor: stays on for (s)", UnityEngine.Color.white, MotionSensor.HoldTime, 0.5f, 0.5f, 30f, (float v) => { MotionSensor.HoldTime = v; });

        page.CreateFunction("Stop all generators", UnityEngine.Color.yellow, StopAll);
        page.CreateFunction("Remove all electricity items", UnityEngine.Color.red, RemoveAll);
    }

    /// <summary>
    /// Forget only drops references and calls Destroy on nothing, because the objects belonged to
    /// the scene that is being unloaded.
    /// </summary>
    private static void Forget()
    {
        items.Clear();
        Cable.ForgetLevel();
        Electromagnet.ForgetLevel();
    }

    /// <summary>
    /// Spawn only places the crate in front of the player; nothing is added to items here.
    /// </summary>
    private static void Spawn(string kind)
    {
        var head = BoneLib.Player.Head;
        if (head == null) return;
        if (!Barcodes.TryGetValue(kind, out var barcode)) { Devices.DeviceManager.Notify("The mod's spawnables are not ready yet"); return; }
        // Forward is flattened to the horizontal. When the head looks almost straight down, it
        // falls back to world forward.
        var forward = head.forward; forward.y = 0;
        forward = forward.sqrMagnitude > 0.001f ? forward.normalized : UnityEngine.Vector3.forward;
        float distance = kind == "Generator" || kind == "Electromagnet" ? 1.3f : 0.8f;
        // For a Generator this gives 1.3 m ahead and 0.5 m below the head. An Electromagnet goes
        // 1.3 m ahead and 0.9 m below, and other kinds 0.8 m ahead and 0.5 m below. The rotation
        // turns the item to face the player.
        var position = head.position + forward * distance - UnityEngine.Vector3.up * (kind == "Electromagnet" ? 0.9f : 0.5f);
        BoneLib.HelperMethods.SpawnCrate(barcode, position, UnityEngine.Quaternion.LookRotation(-forward), UnityEngine.Vector3.one, false);
    }

    public static void Build(string kind, UnityEngine.GameObject prop, UnityEngine.Rigidbody body)
    {
        // The rigidbody is the identity here, so a second call for the same prop is ignored.
        foreach (var existing in items) if (existing.body == body) return;   // the second component on the same prop
        try
        {
            // Any name not matched above, "Lamp" included, builds a Lamp.
            PowerItem item = kind switch
            {
                "Generator" => new Generator(prop, body),
                "Power Strip" => new PowerStrip(prop, body),
                "Extension Cord" => new ExtensionCord(prop, body),
                "Dimmer" => new Dimmer(prop, body),
                "Bulb" => new Bulb(prop, body),
                "Motor" => new Motor(prop, body),
                "Warning Light" => new WarningLight(prop, body),
                "Electromagnet" => new Electromagnet(prop, body, false),
                "Small Electromagnet" => new Electromagnet(prop, body, true),
                "Switch" => new WallSwitch(prop, body),
                "Motion Sensor" => new MotionSensor(prop, body),
                "Signal Cable" => new SignalCable(prop, body),
                _ => new Lamp(prop, body),
            };
            items.Add(item);
            MelonLoader.MelonLogger.Msg(kind + " built");
        }
        catch (System.Exception e) { MelonLoader.MelonLogger.Error(kind + " could not be built: " + e); }
    }

    public static void Update()
    {
        float dt = UnityEngine.Time.deltaTime;
        // The loop walks backwards, so RemoveAt does not skip the next entry. Each item leaves the
        // list before Destroy, so it is gone even if Destroy throws.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var item = items[i];
            if (!item.IsAlive)
            {
                items.RemoveAt(i);
                try { item.Destroy(); }
                catch (System.Exception e) { MelonLoader.MelonLogger.Warning(item.kind + " did not come apart cleanly: " + e.Message); }
            }
        }
        foreach (var item in items)
        {
            // Dropping the plug from plugs and clearing feed when it matches leaves Fed at 0 for
            // that item instead of reading a plug that has no prop.
            for (int i = item.plugs.Count - 1; i >= 0; i--)   // a cord that never got its prop
            {
                var plug = item.plugs[i];
                if (!plug.NeverCame) continue;
                item.plugs.RemoveAt(i);
                if (item.feed == plug) item.feed = null;
                MelonLoader.MelonLogger.Warning(item.kind + ": no prop came for a plug of it, so it goes without");
            }
            // There is one try per item, so a fault in one item does not stop the rest. If
            // item.Tick throws, that item's plugs miss this frame.
            try
            {
                item.Tick(dt);
                foreach (var plug in item.plugs) plug.Tick(dt);
            }
            catch (System.Exception e) { MelonLoader.MelonLogger.Error(item.kind + " error: " + e); }
        }
    }

    public static void FixedUpdate()
    {
        float dt = UnityEngine.Time.fixedDeltaTime;
        foreach (var item in items)
        {
            // Dead items are only skipped here; Update is what removes and destroys them.
            if (!item.IsAlive) continue;
            try
            {
                item.FixedTick(dt);
                foreach (var plug in item.plugs) plug.FixedTick(dt);
            }
            catch (System.Exception e) { MelonLoader.MelonLogger.Error(item.kind + " error: " + e); }
        }
    }

    // Pulls every cord's slack back in.
    private static void TidyAll()
    {
        // Plugs with no cable are skipped.
        foreach (var item in items)
            foreach (var plug in item.plugs)
                plug.cable?.Tidy();
    }

    private static void StopAll()
    {
        // Only Generator items are touched; everything else is left as it is.
        foreach (var item in items) if (item is Generator g) g.Stop();
    }

    private static void RemoveAll()
    {
        // Each Destroy is tried on its own, so one failure is logged and the other items still
        // come apart before the list is emptied.
        foreach (var item in items)
        {
            try { item.Destroy(); }
            catch (System.Exception e) { MelonLoader.MelonLogger.Warning(item.kind + " did not come apart cleanly: " + e.Message); }
        }
        items.Clear();
    }
}
