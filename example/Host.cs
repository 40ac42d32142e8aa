// The host's part, which the loader and the game do for real: loads the two mods as MelonLoader does,
// builds a stand-in level of blank placeholder objects, runs the mods' callbacks frame by frame and
// turns typed commands into the player's actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace Example
{
    // Blank stand-ins for the mask prefab's own put-on (under "if False") and take-off ("maskoff") scripts.
    public class PutOnScript : MonoBehaviour
    {
    }

    public class TakeOffScript : MonoBehaviour
    {
    }

    /// <summary>
    /// Holds the pretend player and UI that the mods look up, and the mods themselves in load
    /// order. It also keeps a set of every object it built itself, so Show can tell those apart
    /// from objects the mods create. Construction must finish before Frame or Run is called.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// One frame is a fixed 1/60 s, so a simulated second is always 60 frames, whatever the
        /// machine's speed.
        /// </summary>
        public const float Step = 1f / 60f;
        public const string Spawnable = "welroria.VannyMaskAR.Spawnable.";
        /// <summary>
        /// Maps the command words to full spawnable barcodes. Item looks kinds up here, so Item
        /// throws KeyNotFoundException for any kind other than "prop" that is not a key, for
        /// example "bot".
        /// </summary>
        private static readonly Dictionary<string, string> Barcodes = new Dictionary<string, string>
        {
            ["mask"] = Spawnable + "FreddyMaskNoSpringlocks",
            ["panel"] = Spawnable + "FreddyMask",
            ["wrench"] = Spawnable + "FreddyMaskSpringlockRemote",
            ["pallet"] = Spawnable + "FreddyMaskNightVision",
        };

        private readonly TextWriter _out;
        /// <summary>
        /// Every object made through Make, spawned items and their parts included. Show hides
        /// these, so what it lists are objects made some other way, such as by the mods.
        /// </summary>
        private readonly HashSet<GameObject> _ours = new HashSet<GameObject>();
        public readonly List<MelonMod> Mods = new List<MelonMod>();
        public RigManager Rig;
        public Camera Head;
        public Player_Health Health;
        public PageView Radial;
        /// <summary>
        /// Makes Dispose run the mods' OnDeinitializeMelon at most once, however often it is
        /// called.
        /// </summary>
        private bool _quit;

        public Host(TextWriter output)
        {
            _out = output;
            // Starts from an empty scene, destroying whatever an earlier Host left. The loop runs
            // over a snapshot so that destroying does not change the sequence being walked.
            foreach (var go in GameObject.Scene.ToArray()) go.DestroyNow();
            MelonPreferences.Reset();
            MelonLogger.Sink = _out.WriteLine;
            // The level is built before any mod is created, so the rig, camera, UI and level
            // barcode already exist when the mods' first callbacks look for them.
            BuildLevel("Level.Blank");
            // Each assembly is loaded by name and put into dependency order. The mod type named by
            // its MelonInfo attribute is then created and given the attribute and a logger under
            // the mod's name.
            foreach (var asm in LoadOrder(new[] { "MxesEntity", "VannyMask" }.Select(Assembly.Load)))
            {
                var info = asm.GetCustomAttribute<MelonInfoAttribute>();
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mod.Info = info;
                mod.LoggerInstance = new MelonLogger.Instance(info.Name);
                Mods.Add(mod);
            }
            // Every mod finishes OnInitializeMelon before any mod gets the scene callback, which
            // reports build index 0 named "Level.Blank".
            foreach (var mod in Mods) mod.OnInitializeMelon();
            foreach (var mod in Mods) mod.OnSceneWasInitialized(0, "Level.Blank");
        }

        // Dependencies named by MelonAdditionalDependencies load first.
        private static List<Assembly> LoadOrder(IEnumerable<Assembly> assemblies)
        {
            // Repeatedly takes the first remaining assembly whose every named dependency is
            // already ordered or is not among the given assemblies at all, so outside dependencies
            // are ignored. If VannyMask names MxesEntity, the order is MxesEntity then VannyMask;
            // if neither names the other, the given order stays. With a cycle no assembly
            // qualifies and First throws InvalidOperationException.
            var left = assemblies.ToList();
            var order = new List<Assembly>();
            while (left.Count > 0)
            {
                var next = left.First(a => (a.GetCustomAttribute<MelonAdditionalDependenciesAttribute>()?.AssemblyNames ?? new string[0])
                    .All(d => order.Any(o => o.GetName().Name == d) || left.All(l => l.GetName().Name != d)));
                left.Remove(next);
                order.Add(next);
            }
            return order;
        }

        private GameObject Make(string name, Transform parent, Vector3 local, PrimitiveType? shape = null, Vector3? size = null)
        {
            // A primitive comes with its mesh and collider; otherwise the object is empty. The
            // name argument is applied in both cases.
            var go = shape.HasValue ? GameObject.CreatePrimitive(shape.Value) : new GameObject(name);
            go.name = name;
            // worldPositionStays is false, so the position, and the scale below, are relative to
            // the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            if (size.HasValue) go.transform.localScale = size.Value;
            var mr = go.GetComponent<MeshRenderer>();
            // Only primitives have a MeshRenderer; each gets its own URP Lit material with a small
            // 2x2 texture.
            if (mr != null) mr.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { mainTexture = new Texture2D(2, 2) };
            _ours.Add(go);
            return go;
        }

        private void BuildLevel(string level)
        {
            // The cube's centre is at -0.5 and it is 1 m tall, so the floor's top is at y = 0.
            Make("Ground", null, new Vector3(0f, -0.5f, 0f), PrimitiveType.Cube, new Vector3(200f, 1f, 200f));
            var rig = Make("[RigManager (Blank)]", null, Vector3.zero);
            Rig = rig.AddComponent<RigManager>();
            Health = rig.AddComponent<Player_Health>();
            Rig.health = Health;
            var head = Make("Camera (head)", rig.transform, new Vector3(0f, 1.6f, 0f));
            head.tag = "MainCamera";
            Head = head.AddComponent<Camera>();
            var body = Make("Body", rig.transform, Vector3.zero).AddComponent<CapsuleCollider>();
            // Centre 0.9 with height 1.8 makes the body span from the floor to 1.8 m, just above
            // the head camera at 1.6 m.
            body.center = new Vector3(0f, 0.9f, 0f);
            body.height = 1.8f;
            body.radius = 0.2f;
            Make("Slot", rig.transform, new Vector3(0.2f, 1f, 0f)).AddComponent<InventorySlotReceiver>();
            var physics = Make("PhysicsRig", rig.transform, Vector3.zero);
            Rig.physicsRig = physics.AddComponent<PhysicsRig>();
            Make("Feet", physics.transform, new Vector3(0f, 0.1f, 0f)).AddComponent<SphereCollider>().radius = 0.1f;
            // The hands sit 0.25 m either side of the centre, 1.1 m up and 0.3 m forward. Each
            // hand's controller is a child at the hand's origin.
            Rig.physicsRig.leftHand = MakeHand("Hand (left)", physics.transform, -0.25f);
            Rig.physicsRig.rightHand = MakeHand("Hand (right)", physics.transform, 0.25f);
            // Gives the mods a current level barcode to read; the "level" command later changes
            // its ID in place.
            SceneStreamer.Session = new StreamSession { Level = new LevelCrate { Barcode = new Barcode(level) } };
            var ui = Make("UIRig", null, Vector3.zero);
            UIRig.Instance = ui.AddComponent<UIRig>();
            UIRig.Instance.popUpMenu = ui.AddComponent<PopUpMenuView>();
            // Radial is kept so that the "menu" command can switch the radial page's activated
            // flag.
            Radial = UIRig.Instance.popUpMenu.radialPageView = ui.AddComponent<PageView>();
        }

        private Hand MakeHand(string name, Transform parent, float x)
        {
            var go = Make(name, parent, new Vector3(x, 1.1f, 0.3f));
            go.AddComponent<SphereCollider>().radius = 0.05f;
            var hand = go.AddComponent<Hand>();
            hand.Controller = Make("Controller", go.transform, Vector3.zero).AddComponent<BaseController>();
            return hand;
        }

        public GameObject Spawn(string kind, Vector3 at, string barcode = null)
        {
            // "prop" and "npc" get no Poolee or barcode, so Item finds a prop only by its name and
            // never finds an npc. Every other kind gets a Poolee whose barcode is the given one,
            // else the mapped one, else "SLZ.Blank." plus the kind; "bot" gives "SLZ.Blank.bot".
            GameObject root = Make(kind, null, at);
            if (kind == "prop")
            {
                root.AddComponent<Rigidbody>();
                root.AddComponent<InteractableHost>();
                Make("mesh", root.transform, Vector3.zero, PrimitiveType.Cube, Vector3.one * 0.3f).AddComponent<Grip>();
                return root;
            }
            if (kind == "npc")
            {
                root.AddComponent<RigManager>();
                Make("body", root.transform, new Vector3(0f, 0.9f, 0f), PrimitiveType.Capsule, new Vector3(0.5f, 0.9f, 0.5f));
                return root;
            }
            var poolee = root.AddComponent<Poolee>();
            poolee.SpawnableCrate = new SpawnableCrate { Barcode = new Barcode(barcode ?? (Barcodes.TryGetValue(kind, out var code) ? code : "SLZ.Blank." + kind)) };
            var rb = root.AddComponent<Rigidbody>();
            switch (kind)
            {
                case "mask":
                    root.name = "Vanny Mask";
                    root.AddComponent<InteractableHost>();
                    // The art cube's own collider is switched off, which leaves the grip part
                    // below as the mask's collider. The grab command checks that collider.
                    Make("freddymaskart", root.transform, Vector3.zero, PrimitiveType.Cube, new Vector3(0.2f, 0.25f, 0.1f)).GetComponent<Collider>().enabled = false;
                    // The prefab's collider part is at the scale VannyMask restores while worn (its ArtScale, 39.549).
                    var col = Make("freddymaskColliderNormal", root.transform, Vector3.zero, null, Vector3.one * 39.549f);
                    // The box is divided by the part's scale so that its world size stays 0.2 x
                    // 0.25 x 0.1: 0.2 / 39.549 x 39.549 = 0.2.
                    col.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.25f, 0.1f) / 39.549f;
                    col.AddComponent<Grip>();
                    // The take-off part starts inactive. Frame and Remove act on its script's
                    // enabled flag, not on whether the part is active.
                    Make("maskoff", root.transform, Vector3.zero).AddComponent<TakeOffScript>().gameObject.SetActive(false);
                    // The worn look stays inactive until Wear turns it on; TakeOff turns it off
                    // again.
                    Make("mask", root.transform, Vector3.zero).SetActive(false);
                    Make("if False", root.transform, Vector3.zero).AddComponent<PutOnScript>();
                    break;
                case "panel":
                    root.name = "AR Inhibitor";
                    Make("freddymaskart", root.transform, new Vector3(0f, 0.5f, 0f), PrimitiveType.Cube, new Vector3(0.4f, 1f, 0.4f));
                    var panelCol = Make("freddymaskColliderNormal", root.transform, Vector3.zero);
                    panelCol.AddComponent<MeshCollider>();
                    panelCol.AddComponent<Grip>();
                    break;
                case "wrench":
                    root.name = "Faz Wrench";
                    var handle = Make("grip", root.transform, new Vector3(0f, 0.07f, 0f), PrimitiveType.Cube, new Vector3(0.03f, 0.15f, 0.03f));
                    handle.AddComponent<Grip>();
                    break;
                case "pallet":
                    root.name = "Pallet";
                    Make("freddymaskart", root.transform, new Vector3(0f, 0.1f, 0f), PrimitiveType.Cube, new Vector3(1.2f, 0.2f, 1.2f));
                    break;
                case "bot":
                    root.AddComponent<AIBrain>();
                    // The bot's body does not move under the host's simulated physics: Frame moves
                    // only non-kinematic held items.
                    rb.isKinematic = true;
                    Make("body", root.transform, new Vector3(0f, 0.9f, 0f), PrimitiveType.Capsule, new Vector3(0.5f, 0.9f, 0.5f));
                    break;
                default:
                    Make("mesh", root.transform, Vector3.zero, PrimitiveType.Cube, Vector3.one * 0.2f);
                    break;
            }
            return root;
        }

        /// <summary>
        /// Left hand first, then right; a new array is built on each read.
        /// </summary>
        private Hand[] Hands => new[] { Rig.physicsRig.leftHand, Rig.physicsRig.rightHand };

        public Hand HandOf(string side) => side == "left" ? Rig.physicsRig.leftHand : Rig.physicsRig.rightHand;

        public Transform Item(string kind)
        {
            // A prop is the first root object named "prop"; later props with the same name are
            // never returned.
            if (kind == "prop") return GameObject.Scene.FirstOrDefault(g => g.name == "prop" && g.transform.parent == null)?.transform;
            var code = Barcodes[kind];
            var all = UnityEngine.Object.FindObjectsOfType<Poolee>().Where(p => p.SpawnableCrate?.Barcode?.ID == code).ToList();
            // Of several objects with the same barcode, one with a hand on its first grip wins;
            // otherwise the first found. If there is none, the result is null.
            return (all.FirstOrDefault(p => p.GetComponentInChildren<Grip>(true)?.HasAttachedHands() == true) ?? all.FirstOrDefault())?.transform;
        }

        private static Transform Child(Transform root, string name)
        {
            // Searches inactive descendants too, and the root itself, returning the first match by
            // name or null.
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }

        // One frame as the game runs it: update, late update, GUI, then the end of the frame.
        public void Frame()
        {
            Time.Advance(Step);
            foreach (var hand in Hands)
            {
                // A hand drags a held item only when it is non-kinematic. This takes the place of
                // physics carrying it, so a worn or fixed item stays put while the hand stays
                // attached to it.
                var held = (hand.AttachedReceiver as Grip)?.GetComponentInParent<Rigidbody>();
                if (held != null && !held.isKinematic) held.transform.SetPositionAndRotation(hand.transform.position, hand.transform.rotation);
            }
            // A worn mask, which is kinematic, comes off here as soon as its take-off script is
            // enabled. This happens before the mods' OnUpdate in the same frame.
            foreach (var off in UnityEngine.Object.FindObjectsOfType<TakeOffScript>())
            {
                var rb = off.GetComponentInParent<Rigidbody>();
                if (off.enabled && rb.isKinematic) TakeOff(rb.transform);
            }
            foreach (var mod in Mods) mod.OnUpdate();
            foreach (var mod in Mods) mod.OnLateUpdate();
            foreach (var mod in Mods) mod.OnGUI();
            // Frame-end clearing comes last. Key presses and the trigger and A "down" flags
            // therefore last exactly one frame, while a controller's grabbed state stays until a
            // command clears it.
            UnityEngine.Object.EndOfFrame();
            Input.EndFrame();
            foreach (var hand in Hands) hand.Controller.EndFrame();
        }

        public void Wait(float seconds)
        {
            // The frame count is rounded: 0.5 s gives 30 frames, and anything under half a frame,
            // such as 0.005 s (0.3 frames), runs none.
            for (int i = 0, n = Mathf.RoundToInt(seconds / Step); i < n; i++) Frame();
        }

        // What the prefab's take-off script does: the mask turns non-kinematic and leaves the head.
        private void TakeOff(Transform mask)
        {
            // Being kinematic is what marks the mask as worn, so switching it off here ends the
            // worn state. The world pose is kept when the mask is unparented. With the camera at
            // (0,1.6,0) facing +z, the mask lands at (0,1.1,0.5).
            var cam = Head.transform;
            mask.GetComponent<Rigidbody>().isKinematic = false;
            Child(mask, "mask").gameObject.SetActive(false);
            Child(mask, "maskoff").gameObject.SetActive(false);
            mask.SetParent(null, true);
            mask.position = cam.position + cam.forward * 0.5f - cam.up * 0.5f;
        }

        private string Wear()
        {
            var mask = Item("mask");
            if (mask == null) return "no mask to wear";
            var cam = Head.transform;
            var grip = mask.GetComponentInChildren<Grip>(true);
            // While the put-on script is disabled, the mask is only held up. The right hand takes
            // it if no hand does, and every hand on its grip moves 0.1 m in front of the face.
            if (!Child(mask, "if False").GetComponent<PutOnScript>().enabled)
            {
                if (!grip.HasAttachedHands()) grip.Attach(HandOf("right"));
                foreach (var hand in Hands)
                    if (hand.AttachedReceiver == grip) hand.transform.position = cam.position + cam.forward * 0.1f;
                return "the mask is held to the face, but its put-on script is off";
            }
            // To wear the mask, every hand lets go of it and it is unparented. It is placed 0.05 m
            // in front of the camera with the camera's rotation and made kinematic, which is the
            // worn state that Remove, Frame and move test for.
            grip.ForceDetach();
            mask.SetParent(null, true);
            mask.SetPositionAndRotation(cam.position + cam.forward * 0.05f, cam.rotation);
            mask.GetComponent<Rigidbody>().isKinematic = true;
            Child(mask, "mask").gameObject.SetActive(true);
            return "the mask goes on the face";
        }

        private string Remove()
        {
            var mask = Item("mask");
            if (mask == null || !mask.GetComponent<Rigidbody>().isKinematic) return "no mask on the face";
            // Gives the mods one frame with the right grab held at the face before the grab is
            // released.
            if (Child(mask, "maskoff").GetComponent<TakeOffScript>().enabled)
            {
                TakeOff(mask);
                return "the mask comes off";
            }
            var hand = HandOf("right");
            hand.transform.position = Head.transform.position + Head.transform.forward * 0.1f;
            hand.Controller.grabbed = true;
            Frame();
            hand.Controller.grabbed = false;
            return "the mask's take-off script is off: it stays on";
        }

        // Where a held wrench sits so that its tip meets the dial of the nearest panel, upright.
        private string HandToWrench(Hand hand)
        {
            var wrench = Item("wrench");
            var panel = Item("panel");
            if (wrench == null) return "no wrench";
            var grip = wrench.GetComponentInChildren<Grip>(true);
            // Unless this hand already holds a movable wrench and a panel exists, the hand just
            // goes to the wrench's root position.
            if (hand.AttachedReceiver != grip || panel == null || wrench.GetComponent<Rigidbody>().isKinematic)
            {
                hand.transform.position = wrench.position;
                return "hand at the wrench";
            }
            // Uses a child named "VannyPlate" if the panel has one, else the panel itself.
            var plate = Child(panel, "VannyPlate") ?? panel;
            var rot = Quaternion.LookRotation(plate.TransformDirection(Vector3.up), plate.TransformDirection(Vector3.forward));
            var dial = plate.TransformPoint(new Vector3(0.21f, 0f, -0.028f));
            // The hand is set so that the grip-to-tip offset, rotated into place, ends on the
            // dial; the wrench follows in the next Frame. For a plate at the origin without
            // rotation, rot maps local y to +z and local z to +y. The offset becomes
            // (0,0.012,0.148), so the hand goes to (0.21,-0.012,-0.176).
            hand.transform.SetPositionAndRotation(dial - rot * new Vector3(0f, 0.148f, 0.012f), rot);
            return "wrench held to the dial";
        }

        /// <summary>
        /// Reads three numbers starting at index i. Invariant culture makes "0.5" parse the same on
        /// every locale.
        /// </summary>
        private static Vector3 Vec(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // Does one typed command and returns what it did.
        public string Run(string line)
        {
            // Splits on spaces and drops empty entries, so repeated spaces do not shift the word
            // indexes. A blank line or one starting with # gives null.
            var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return null;
            var cam = Head.transform;
            switch (a[0])
            {
                case "spawn":
                    // With five or more words, the position comes from words 2 to 4. Otherwise the
                    // item goes 1.5 m ahead on the level plane, dropped by 0.6 m for hand-held
                    // kinds or 1.6 m to the floor for others. With the head at (0,1.6,0) facing
                    // +z, a mask goes to (0,1.0,1.5) and a panel to (0,0,1.5).
                    var at = a.Length >= 5 ? Vec(a, 2) : cam.position + Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized * 1.5f + Vector3.down * (a[1] == "mask" || a[1] == "wrench" || a[1] == "prop" ? 0.6f : 1.6f);
                    Spawn(a[1], at);
                    return $"spawned {a[1]} at {at}";
                case "wear":
                    return Wear();
                case "remove":
                    return Remove();
                case "hand":
                    var hand = HandOf(a[1]);
                    // A hand holding an immovable (kinematic) item stays on its grip: only the controller moves.
                    var mover = (hand.AttachedReceiver as Grip)?.GetComponentInParent<Rigidbody>()?.isKinematic == true ? hand.Controller.transform : hand.transform;
                    // The controller is reset onto its hand before each move, so controller
                    // offsets from an earlier move or twist do not add up.
                    hand.Controller.transform.localPosition = Vector3.zero;
                    if (a[2] == "face") mover.position = cam.position + cam.forward * 0.1f;
                    else if (a[2] == "wrench") return HandToWrench(hand);
                    else mover.position = Vec(a, 2);
                    return mover == hand.transform ? $"{a[1]} hand at {hand.transform.position}" : $"{a[1]} controller at {mover.position}, the hand stays on the held item";
                case "press":
                    var ctrl = HandOf(a[1]).Controller;
                    // Trigger and A are one-frame "down" flags cleared at the end of Frame. Any
                    // other button sets grabbed for this single frame, and it is cleared right
                    // after.
                    if (a[2] == "trigger") ctrl.primaryDown = true;
                    else if (a[2] == "a") ctrl.aDown = true;
                    else ctrl.grabbed = true;
                    Frame();
                    ctrl.grabbed = false;
                    return $"{a[1]} {a[2]} pressed";
                case "grab":
                    var target = Item(a[2]);
                    var grip = target?.GetComponentInChildren<Grip>(true);
                    var gripCol = grip?.GetComponent<Collider>();
                    // A grip whose collider is disabled cannot be grabbed; a grip with no collider
                    // can.
                    if (grip == null || (gripCol != null && !gripCol.enabled)) return $"no {a[2]} to grab";
                    HandOf(a[1]).transform.position = grip.transform.position;
                    HandOf(a[1]).Controller.transform.localPosition = Vector3.zero;
                    // The hand and controller are snapped onto the grip first. Attaching also
                    // detaches the hand from whatever it held before.
                    grip.Attach(HandOf(a[1]));
                    return $"{a[1]} hand holds the {a[2]}";
                case "release":
                    var holder = HandOf(a[1]);
                    holder.AttachedReceiver?.Detach(holder);
                    return $"{a[1]} hand is empty";
                case "twist":
                    var wrench = Item("wrench");
                    var panel = Item("panel");
                    if (panel == null) return "no panel";
                    var axis = panel.TransformDirection(Vector3.forward);
                    foreach (var h in Hands)
                    {
                        // Twists the controller of the first hand, left before right, within 0.22
                        // m of the wrench's root, about the panel's forward axis. The rotation
                        // adds to the controller's current rotation.
                        if (wrench == null || Vector3.Distance(h.transform.position, wrench.position) > 0.22f) continue;
                        var c = h.Controller.transform;
                        c.rotation = Quaternion.AngleAxis(F(a[1]), axis) * c.rotation;
                        return $"{(h == Rig.physicsRig.leftHand ? "left" : "right")} controller twisted {a[1]} degrees";
                    }
                    return "no hand at the wrench";
                case "move":
                    // A mask on the face goes along, as it does while walking (VannyMask pins it to the head every frame).
                    var face = Item("mask");
                    // Only a kinematic mask within 0.8 m of the camera counts as worn. It is
                    // shifted by the same amount as the rig, and that amount must be taken from
                    // the rig's old position, before the line below moves it.
                    if (face != null && face.GetComponent<Rigidbody>().isKinematic && Vector3.Distance(face.position, cam.position) < 0.8f)
                        face.position += Vec(a, 1) - Rig.transform.position;
                    Rig.transform.position = Vec(a, 1);
                    return $"player at {Rig.transform.position}";
                case "turn":
                    // Multiplying on the left turns the rig about the world's up axis, whatever
                    // its current tilt.
                    Rig.transform.rotation = Quaternion.AngleAxis(F(a[1]), Vector3.up) * Rig.transform.rotation;
                    return $"player turned {a[1]} degrees";
                case "key":
                    // Key names are parsed case-sensitively as KeyCode names; an unknown name
                    // throws. The key is down for one frame.
                    Input.Press(Enum.Parse<KeyCode>(a[1]));
                    Frame();
                    return $"{a[1]} pressed";
                case "set":
                    // Everything after the entry name is joined with single spaces and stored in
                    // the VannyMask entry. The entry is read back so the reply shows the value it
                    // actually holds.
                    MelonPreferences.GetCategory("VannyMask").GetEntry(a[1]).BoxedValue = string.Join(" ", a.Skip(2));
                    return $"{a[1]} = {MelonPreferences.GetCategory("VannyMask").GetEntry(a[1]).BoxedValue}";
                case "level":
                    // Only the ID changes; no scene callback runs. The "scene" command below sends
                    // one separately, named "scene".
                    SceneStreamer.Session.Level.Barcode.ID = a[1];
                    return $"level barcode {a[1]}";
                case "scene":
                    foreach (var mod in Mods) mod.OnSceneWasInitialized(0, "scene");
                    return "scene initialized";
                case "menu":
                    Radial.m_IsActivated = a[1] == "open";
                    return $"radial menu {a[1]}";
                case "wait":
                    Wait(F(a[1]));
                    return $"t={Time.unscaledTime:F2}";
                case "show":
                    return Show();
                case "quit":
                    Dispose();
                    return "quit";
                default:
                    return "unknown command: " + line;
            }
        }

        // The live scene as the screen would show it.
        public string Show()
        {
            // The first line gives the clock, the killed flag and the rig's position. It is
            // followed by every root object not made by Make, and every such object directly under
            // one made by Make, with the distinct shader names of its renderers.
            var lines = new List<string> { $"t={Time.unscaledTime:F2} player {(Health.killed ? "killed" : "alive")} at {Rig.transform.position}" };
            foreach (var go in GameObject.Scene.Where(g => !_ours.Contains(g) && (g.transform.parent == null || _ours.Contains(g.transform.parent.gameObject))))
            {
                var shaders = go.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m != null && m.shader != null).Select(m => m.shader.name).Distinct();
                lines.Add($"  {go.name} active={go.activeInHierarchy} pos={go.transform.position} parent={go.transform.parent?.name ?? "-"} children={go.transform.childCount} shaders=[{string.Join(", ", shaders)}]");
            }
            foreach (var src in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                foreach (var (clip, volume, loop) in src.Sounding())
                    lines.Add($"  sound {clip.name} volume={volume:F2} loop={loop} on {src.name}");
            // The GUI line appears only if something was drawn during the current frame.
            if (GUI.LastDrawnFrame == Time.frameCount && GUI.LastDrawn != null) lines.Add($"  GUI draws {GUI.LastDrawn.name}");
            return string.Join(Environment.NewLine, lines);
        }

        public void Dispose()
        {
            if (_quit) return;
            _quit = true;
            foreach (var mod in Mods) mod.OnDeinitializeMelon();
        }
    }
}
