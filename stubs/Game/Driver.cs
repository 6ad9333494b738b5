// The game driver: a stand-in for the game itself. It loads a level, loads the mod from its
// assembly through the loader's MelonInfo, calls it, and runs frames as the game's loop does,
// with the player's head and hands played from outside (the example, or a test).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>One of the player's hands, as the player works it.</summary>
    public class PlayerHand
    {
        internal Hand hand;
        Vector3 from, to;
        double start, end;
        Vector3 lastAt;
        bool releaseB;

        public Hand Hand => hand;
        public Vector3 Palm => hand.palmPositionTransform.position;

        /// <summary>Moves the palm there in a straight line over the time given (at once for 0).</summary>
        public void MoveTo(Vector3 target, float seconds = 0f)
        {
            from = Palm; to = target; start = Game.Now; end = Game.Now + Math.Max(0f, seconds);
            if (seconds <= 0f) Place(Game.Now);
        }

        public void Turn(float pitch, float yaw, float roll) => hand.transform.rotation = Quaternion.Euler(pitch, yaw, roll);
        public void Grip(float value) => hand.Controller._gripForce = value;
        public void Trigger(float value) => hand.Controller._primaryAxis = value;
        /// <summary>B is down for the next frame, then up.</summary>
        public void PressB() { hand.Controller._bButton = true; releaseB = true; }

        internal void Reset(Hand made) { hand = made; from = to = Palm; start = end = 0; lastAt = Palm; releaseB = false; }

        internal void Place(double now)
        {
            if (end > start && now <= end + 1e-9) hand.transform.position = Vector3.Lerp(from, to, (float)((now - start) / (end - start)));
            else if (now >= end) hand.transform.position = to;
        }

        internal void Step(double now, float dt)
        {
            Place(now);
            hand.rb.velocity = (hand.transform.position - lastAt) / dt;
            lastAt = hand.transform.position;
            hand.Carry();
        }

        internal void EndFrame() { if (releaseB) { hand.Controller._bButton = false; releaseB = false; } }
    }

    public static class Game
    {
        public const string BaseballBarcode = "c1534c5a-837c-43ca-b4b5-33d842617365";
        const double FrameTime = 1.0 / 60.0, FixedStep = 0.02;

        static double now, fixedNow;
        static bool warehouseRaised;

        public static MelonMod Mod { get; private set; }
        public static double Now => now;
        public static readonly List<string> Log = new List<string>();
        public static PlayerHand Left { get; } = new PlayerHand();
        public static PlayerHand Right { get; } = new PlayerHand();
        public static SpawnGun Gun { get; private set; }
        public static bool Started => Mod != null;

        /// <summary>Builds the first level, loads the mod from its assembly by MelonInfo and initialises it.</summary>
        public static void Start(Assembly modAssembly, string gameFolder = null)
        {
            if (gameFolder != null) MelonEnvironment.GameRootDirectory = gameFolder;
            Debug.Logged += line => { lock (Log) Log.Add(line); };
            MakeWarehouse();
            BuildLevel();
            var info = modAssembly.GetCustomAttribute<MelonInfoAttribute>()
                       ?? throw new InvalidOperationException("The assembly has no MelonInfo, so no mod is loaded from it");
            MelonLogger.Name = info.Name;
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            Mod = mod;
            // Calls only OnInitializeMelon. MelonLoader also runs OnEarlyInitializeMelon before it
            // and OnLateInitializeMelon after it.
            mod.OnInitializeMelon();
        }

        /// <summary>One frame: time, the fixed steps that fall due, the hands, the gun, the mod, then the destroys.</summary>
        public static void Frame()
        {
            // Every frame is exactly 1/60 s, unlike Unity, where Time.deltaTime follows real frame
            // time. So the 0.02 s fixed steps fall due at a steady rate: one on most frames and
            // none on about one frame in six.
            now += FrameTime;
            while (fixedNow + FixedStep <= now + 1e-9)
            {
                fixedNow += FixedStep;
                Time.time = (float)fixedNow;
                Time.deltaTime = (float)FixedStep;
                Left.Step(fixedNow, (float)FixedStep);
                Right.Step(fixedNow, (float)FixedStep);
                Mod.OnFixedUpdate();
            }
            Time.time = (float)now;
            Time.deltaTime = (float)FrameTime;
            // Raised once, half a second into driver time. In BoneLib, OnWarehouseReady fires when
            // the game's asset warehouse has finished loading.
            if (!warehouseRaised && now >= 0.5)
            {
                warehouseRaised = true;
                Hooking.WarehouseReady();
            }
            foreach (var hand in new[] { Left, Right })
            {
                hand.hand.Interact();
                hand.Step(now, (float)FrameTime);
            }
            foreach (var hand in new[] { Left, Right })
                if (hand.hand.held is Grip held && held != null && Gun != null && held.transform.IsChildOf(Gun.transform))
                    Gun.OnHandAttachedUpdate(hand.hand);
            // Unity follows Update with LateUpdate, but this stub brings only OnFixedUpdate and
            // OnUpdate to the mod.
            Mod.OnUpdate();
            Left.EndFrame();
            Right.EndFrame();
            Object.EndFrame();
        }

        public static void Run(float seconds)
        {
            for (int frames = (int)Math.Round(seconds / FrameTime); frames > 0; frames--) Frame();
        }

        /// <summary>Level unloaded, the scene cleared (assets marked to survive stay), a new level built.</summary>
        public static void ChangeLevel()
        {
            Hooking.LevelUnloaded();
            Object.EndFrame();
            foreach (var o in Object.All<Object>())
                if (o is GameObject g ? g.transform.parent is null
                    : !(o is Component) && (o.hideFlags & HideFlags.DontUnloadUnusedAsset) == 0)
                    Object.DestroyImmediate(o);
            BuildLevel();
        }

        /// <summary>Places the head, looking along the yaw given (0 is +z).</summary>
        public static void Head(Vector3 position, float yaw = 0f)
        {
            Player.Head.position = position;
            Player.Head.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        public static Page Menu => Page.Root;

        /// <summary>Presses a function or toggles a bool at a menu path.</summary>
        public static void Press(string path)
        {
            switch (Page.Root.Find(path))
            {
                case FunctionElement f: f.OnElementSelected(); break;
                case BoolElement b: b.SetValue(!b.Value); break;
                default: throw new ArgumentException("No function or toggle at " + path);
            }
        }

        /// <summary>Sets a bool or a float at a menu path.</summary>
        public static void Set(string path, float value)
        {
            switch (Page.Root.Find(path))
            {
                case BoolElement b: b.SetValue(value != 0f); break;
                case FloatElement f: f.SetValue(value); break;
                default: throw new ArgumentException("No toggle or slider at " + path);
            }
        }

        /// <summary>The spawn gun selects the crate with that title.</summary>
        public static bool SelectCrate(string title)
        {
            var crate = AssetWarehouse.Instance.Crates.OfType<SpawnableCrate>().FirstOrDefault(c => c.Title == title);
            if (crate == null || Gun == null) return false;
            Gun.SelectCrate(crate);
            return true;
        }

        static void MakeWarehouse()
        {
            var warehouse = new AssetWarehouse();
            var pallet = Pallet.CreatePallet("Core Content", "SLZ", true);
            pallet.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var baseball = new SpawnableCrate
            {
                name = "Baseball", Title = "Baseball", Pallet = pallet, Barcode = new Barcode(BaseballBarcode),
                hideFlags = HideFlags.DontUnloadUnusedAsset, Description = "A baseball.",
                MainAsset = new MarrowAsset { AssetGUID = "baseball" },
                MainGameObject = new MarrowGameObject { AssetGUID = "baseball", build = Baseball },
                ColliderBounds = new Bounds(Vector3.zero, Vector3.one * 0.074f),
            };
            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            baseball.PreviewMesh = sphere.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(sphere);
            pallet.Crates.Add(baseball);
            warehouse.AddPallet(pallet);
            warehouse.AddCrate(baseball);
            AssetWarehouse.Instance = warehouse;
        }

        /// <summary>The baseball as the game builds it for its pool.</summary>
        static GameObject Baseball()
        {
            var root = new GameObject("Baseball");
            root.AddComponent<Poolee>();
            var host = root.AddComponent<InteractableHost>();
            var body = root.AddComponent<Rigidbody>();
            body.mass = 0.15f;
            root.AddComponent<SphereCollider>().radius = 0.037f;
            var look = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.DestroyImmediate(look.GetComponent<Collider>());
            look.name = "Baseball Mesh";
            look.transform.SetParent(root.transform, false);
            look.transform.localScale = Vector3.one * 0.074f;
            look.GetComponent<Renderer>().sharedMaterial = LevelLit();
            root.AddComponent<ImpactProperties>().surfaceData = new SurfaceData { name = "Leather" };
            var gripObject = new GameObject("Grip");
            gripObject.transform.SetParent(root.transform, false);
            var reach = gripObject.AddComponent<SphereCollider>();
            reach.radius = 0.06f;
            reach.isTrigger = true;
            var grip = gripObject.AddComponent<GenericGrip>();
            grip.handPose = Resources.FindObjectsOfTypeAll<HandPose>().FirstOrDefault(p => p.name == "BaseballGrip");
            gripObject.AddComponent<InteractableIcon>().IconSize = 0.02f;
            host.DecorateHostOnChildGrips(root.transform);
            return root;
        }

        static Material LevelLit() => Object.All<Material>().FirstOrDefault(m => m.name == "Level Lit");

        static void BuildLevel()
        {
            var lit = new Shader("SLZ/LitMAS/LitMAS Standard", "_BaseMap", "_BaseColor", "_BumpMap", "_MetallicGlossMap",
                                 "_DetailMap", "_EmissionMap", "_EmissionColor");
            new Shader("Universal Render Pipeline/Unlit", "_BaseMap", "_BaseColor", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite");
            var material = new Material(lit) { name = "Level Lit" };

            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Floor";
            floor.transform.position = new Vector3(0f, -0.1f, 0f);
            floor.transform.localScale = new Vector3(20f, 0.2f, 20f);
            floor.GetComponent<Renderer>().sharedMaterial = material;

            new HandPose { name = "CylinderGripSmall" };
            new HandPose { name = "BaseballGrip" };

            var rig = new GameObject("RigManager").AddComponent<RigManager>();
            var head = new GameObject("Head").transform;
            head.SetParent(rig.transform, false);
            Player.Head = head;
            Head(new Vector3(0f, 1.6f, 0f));
            Player.LeftHand = MakeHand(rig, "Hand (left)", new Vector3(-0.25f, 1.1f, 0.3f));
            Player.RightHand = MakeHand(rig, "Hand (right)", new Vector3(0.25f, 1.1f, 0.3f));
            Left.Reset(Player.LeftHand);
            Right.Reset(Player.RightHand);

            var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bar.name = "Steel Bar";
            bar.transform.position = new Vector3(1.5f, 1f, 1.5f);
            bar.transform.localScale = new Vector3(0.05f, 0.05f, 0.4f);
            bar.GetComponent<Renderer>().sharedMaterial = material;
            bar.AddComponent<Rigidbody>().mass = 2f;
            bar.AddComponent<ImpactProperties>().surfaceData = new SurfaceData { name = "Metal" };

            Gun = MakeGun(new Vector3(-0.6f, 1f, 0.5f), material);
        }

        static Hand MakeHand(RigManager rig, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(rig.transform, false);
            go.transform.position = at;
            var hand = go.AddComponent<Hand>();
            hand.rb = go.AddComponent<Rigidbody>();
            hand.rb.isKinematic = true;
            go.AddComponent<SphereCollider>().radius = 0.04f;
            var palm = new GameObject("Palm").transform;
            palm.SetParent(go.transform, false);
            hand.palmPositionTransform = palm;
            hand.Controller = go.AddComponent<BaseController>();
            return hand;
        }

        static SpawnGun MakeGun(Vector3 at, Material material)
        {
            var root = new GameObject("Spawn Gun");
            root.transform.position = at;
            root.AddComponent<Rigidbody>().mass = 1f;
            root.AddComponent<BoxCollider>().size = new Vector3(0.06f, 0.15f, 0.25f);
            var host = root.AddComponent<InteractableHost>();
            var gripObject = new GameObject("Grip");
            gripObject.transform.SetParent(root.transform, false);
            var reach = gripObject.AddComponent<BoxCollider>();
            reach.size = new Vector3(0.1f, 0.2f, 0.3f);
            reach.isTrigger = true;
            gripObject.AddComponent<TargetGrip>();
            host.DecorateHostOnChildGrips(root.transform);
            var gun = root.AddComponent<SpawnGun>();
            MeshFilter Preview(string name)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
                return go.AddComponent<MeshFilter>();
            }
            gun.previewMesh = Preview("Preview");
            gun.placerPreviewMesh = Preview("Placer Preview");
            gun.placerPreviewMesh2 = Preview("Placer Preview 2");
            return gun;
        }
    }
}
