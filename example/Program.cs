// The start: plays the game's part through the stand-in game driver. It loads the mod, then reads
// the player's commands from standard input, one a line, and prints the mod's log and what a
// player would see.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Reads player commands, one per line, and drives the game through Game. Commands that change
/// something run at least one Game.Frame, so the mod's update sees the change before the next
/// command. The menu listing and look only print.
/// </summary>
static class Program
{
    /// <summary>
    /// Uses the invariant culture so "0.5" parses the same under any locale. A malformed number
    /// throws FormatException, which Main prints as "! " plus the message.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Main()
    {
        // This call sits outside the try below, so a failed load or start ends the program instead
        // of being printed.
        Game.Start(Assembly.Load("Electricity"));
        string line;
        // Input ends either at end of stream, when ReadLine gives null, or at a "quit" line.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed, so scripts
            // can carry notes.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Each command is echoed before it runs, so whatever it prints follows its own "> "
            // line.
            Console.WriteLine("> " + line);
            if (line == "quit") break;
            // Any failure in one command is printed and the loop goes on with the next line. This
            // includes an IndexOutOfRangeException from missing words and an ArgumentException
            // from a bad menu path.
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
        }
    }

    static void Run(string line)
    {
        // Main has already dropped empty lines, so words[0] always exists here.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "menu" when words.Length == 1: Tree(Page.Root, ""); break;
            case "menu":
                // Substring(5) takes everything after "menu ", so spaces inside element names
                // survive. For example, "menu A/B = 0.5" gives "A/B = 0.5".
                var rest = line.Substring(5);
                // Splits at the last " = ", so a name that itself holds " = " still separates from
                // its value.
                var equals = rest.LastIndexOf(" = ", StringComparison.Ordinal);
                if (equals < 0) Game.Press(rest.Trim());
                else
                {
                    var value = rest.Substring(equals + 3).Trim();
                    // "true" and "false" become 1 and 0; Game.Set turns any nonzero value into
                    // true for a toggle.
                    Game.Set(rest.Substring(0, equals).Trim(), value == "true" ? 1f : value == "false" ? 0f : F(value));
                }
                Game.Frame();
                break;
            // Game.Run rounds to whole 1/60 s frames, so "wait 0.5" runs 30 frames.
            case "wait": Game.Run(F(words[1])); break;
            case "head":
                // The optional fourth number is the yaw in degrees, where 0 faces +z.
                Game.Head(new Vector3(F(words[1]), F(words[2]), F(words[3])), words.Length > 4 ? F(words[4]) : 0f);
                Game.Frame();
                break;
            case "hand": Hand(words); break;
            case "gun":
                // Substring(4) keeps spaces in the crate title, so "gun Baseball" matches by the
                // full title.
                if (!Game.SelectCrate(line.Substring(4).Trim())) Console.WriteLine("! no such crate");
                Game.Frame();
                break;
            case "look": Look(); break;
            case "level": Game.ChangeLevel(); Game.Frame(); break;
            default: Console.WriteLine("! unknown command"); break;
        }
    }

    static void Hand(string[] words)
    {
        // Any word other than left or right throws, and the caller prints "! left or right".
        var hand = words[1] == "left" ? Game.Left : words[1] == "right" ? Game.Right : throw new ArgumentException("left or right");
        switch (words[2])
        {
            case "turn": hand.Turn(F(words[3]), F(words[4]), F(words[5])); Game.Frame(); break;
            case "grip": hand.Grip(F(words[3])); Game.Frame(); break;
            case "trigger": hand.Trigger(F(words[3])); Game.Frame(); break;
            // PressB holds B down only until the end of the first frame. The second frame lets the
            // mod see B up again.
            case "b": hand.PressB(); Game.Frame(); Game.Frame(); break;
            default:
                // In the default form, words 2 to 4 are the palm's target x, y and z, and an
                // optional fifth number gives the seconds the move takes.
                var seconds = words.Length > 5 ? F(words[5]) : 0f;
                hand.MoveTo(new Vector3(F(words[2]), F(words[3]), F(words[4])), seconds);
                // Runs at least one frame, so an instant move is still stepped. For example, "hand
                // left 0 1 0.5 0.25" runs 15 frames.
                Game.Run(Math.Max(seconds, 1f / 60f));
                break;
        }
    }

    /// <summary>
    /// Prints the menu depth first, two spaces deeper for each page. Pages end in "/", so the
    /// printed names joined by "/" form the paths that the menu command accepts.
    /// </summary>
    static void Tree(Page page, string indent)
    {
        foreach (var element in page.Elements)
        {
            var shown = element switch
            {
                Page p => p.Name + "/",
                BoolElement b => $"{b.ElementName} = {(b.Value ? "true" : "false")}",
                FloatElement f => $"{f.ElementName} = {f.Value.ToString("0.###", CultureInfo.InvariantCulture)} ({f.MinValue.ToString(CultureInfo.InvariantCulture)} .. {f.MaxValue.ToString(CultureInfo.InvariantCulture)}, step {f.Increment.ToString(CultureInfo.InvariantCulture)})",
                _ => element.ElementName,
            };
            Console.WriteLine(indent + shown);
            if (element is Page inner) Tree(inner, indent + "  ");
        }
    }

    /// <summary>What a player sees near the head: bodies, lights, sounds, guide rings and grab dots.</summary>
    static void Look()
    {
        // Bodies are filtered by their distance from the player's head.
        var head = Player.Head.position;
        foreach (var body in Object.FindObjectsOfType<Rigidbody>())
        {
            // Skips bodies more than 6 units from the head, and any under a RigManager, which
            // includes the player's own hands.
            if ((body.position - head).magnitude > 6f || body.GetComponentInParent<RigManager>() != null) continue;
            // Lists only active direct children whose names start with "ValneLio".
            var built = Enumerable.Range(0, body.transform.childCount).Select(body.transform.GetChild)
                .Where(c => c.name.StartsWith("ValneLio") && c.gameObject.activeSelf).Select(c => c.name).ToList();
            // A hand counts as holding this body when the nearest Rigidbody above its attached
            // object is this body.
            var held = new[] { Game.Left, Game.Right }.Where(h => h.Hand.m_CurrentAttachedGO != null
                && h.Hand.m_CurrentAttachedGO.GetComponentInParent<Rigidbody>() == body).Select(h => h == Game.Left ? "left" : "right");
            Console.WriteLine($"body {body.name} at {body.position}" + (built.Count > 0 ? " built: " + string.Join(", ", built) : "")
                + (held.Any() ? " held by " + string.Join(", ", held) : ""));
        }
        // Cords are found by their mesh filter's name, and their two ends are printed from the
        // mesh bounds' min and max.
        foreach (var cord in Object.FindObjectsOfType<MeshFilter>().Where(f => f.name == "ValneLioCord"))
        {
            var tint = cord.GetComponent<MeshRenderer>().sharedMaterial?.GetColor("_BaseColor");
            // The colour is named by the first ElectricAssets.Colours entry whose tint equals the
            // cord material's _BaseColor.
            var colour = ValvaRel.Power.ElectricAssets.Colours.FirstOrDefault(c => c.tint == tint).name ?? "untinted";
            Console.WriteLine($"cord from {cord.sharedMesh.bounds.min} to {cord.sharedMesh.bounds.max}, {colour}");
        }
        // A light counts as on only when its intensity is above zero.
        foreach (var light in Object.FindObjectsOfType<Light>().Where(l => l.intensity > 0f))
            Console.WriteLine($"light {light.name} on, intensity {light.intensity.ToString("0.00", CultureInfo.InvariantCulture)}");
        foreach (var sound in Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying))
            Console.WriteLine($"sound {sound.clip.name} playing, volume {sound.volume.ToString("0.00", CultureInfo.InvariantCulture)}");
        // Only shown renderers with one of the two names are printed. Guide rings add their
        // material's alpha.
        foreach (var shown in Object.FindObjectsOfType<Renderer>().Where(r => r.Shown && (r.name == "ValneLioSocketGuide" || r.name == "ValneLioGrabDot")))
            Console.WriteLine($"{(shown.name == "ValneLioGrabDot" ? "grab dot" : "guide ring")} at {shown.transform.position}"
                + (shown.name == "ValneLioSocketGuide" ? $" ({shown.sharedMaterial?.GetColor("_BaseColor").a.ToString("0.00", CultureInfo.InvariantCulture)} alpha)" : ""));
        foreach (var icon in Object.FindObjectsOfType<Il2CppSLZ.Interaction.InteractableIcon>().Where(i => i.name == "ValneLioGrip" && i.targetCenter != null))
            Console.WriteLine($"grip dot at {icon.targetCenter.position}");
        // Prints each hand's palm, what it holds and that object's body, and how many grips it is
        // kept away from.
        foreach (var hand in new[] { Game.Left, Game.Right })
        {
            var held = hand.Hand.m_CurrentAttachedGO;
            Console.WriteLine($"hand {(hand == Game.Left ? "left" : "right")} at {hand.Palm}"
                + (held != null ? $" holding {held.name} of {held.GetComponentInParent<Rigidbody>()?.name}" : "")
                + (hand.Hand.ignoredRecievers.Count > 0 ? $", kept off {hand.Hand.ignoredRecievers.Count} grips of an item the other hand carries" : ""));
        }
        // The gun preview is printed only once a crate has given the preview a mesh.
        if (Game.Gun != null && Game.Gun.previewMesh.sharedMesh != null)
            Console.WriteLine($"spawn gun preview {Game.Gun.previewMesh.sharedMesh.name}, placer {Game.Gun.placerPreviewMesh.sharedMesh?.name}");
    }
}
