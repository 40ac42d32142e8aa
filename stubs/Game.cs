// Stand-in for the game's own types (the game's assemblies cannot be had here): rig, hands,
// controllers, grips, interactable hosts, health, pooling, crates and barcodes, scene streaming and the
// radial-menu UI. They hold only the state the mods read or change; the host creates the components with
// AddComponent, wires their references and sets the controller input through the internal hooks.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    [System.Flags]
    public enum InteractionOptions
    {
        ForcePull = 1
    }

    public class BaseController : MonoBehaviour
    {
        /// <summary>
        /// In this stub the buttons are only these fields, set by the host and partly cleared by
        /// EndFrame, where the game's controller reads them from XR controller input.
        /// </summary>
        internal bool primaryDown, aDown, grabbed;

        public bool GetPrimaryInteractionButtonDown()
        {
            return primaryDown;
        }

        public bool GetAButtonDown()
        {
            return aDown;
        }

        public bool GetGrabbedState()
        {
            return grabbed;
        }

        internal void EndFrame()
        {
            primaryDown = false;
            aDown = false;
        }
    }

    public class Hand : MonoBehaviour
    {
        public BaseController Controller { get; set; }
        public HandReciever AttachedReceiver { get; internal set; }

        protected internal override void OnDestroy()
        {
            if (AttachedReceiver is not null)
            {
                AttachedReceiver.Detach(this);
            }
            base.OnDestroy();
        }
    }

    public class HandReciever : MonoBehaviour
    {
        internal List<Hand> attachedHands = new List<Hand>();

        internal void Attach(Hand h)
        {
            if (h.AttachedReceiver is not null && (object)h.AttachedReceiver != this)
            {
                h.AttachedReceiver.Detach(h);
            }
            if (!attachedHands.Contains(h))
            {
                attachedHands.Add(h);
            }
            h.AttachedReceiver = this;
        }

        internal void Detach(Hand h)
        {
            attachedHands.Remove(h);
            if ((object)h.AttachedReceiver == this)
            {
                h.AttachedReceiver = null;
            }
        }

        protected internal override void OnCloned()
        {
            base.OnCloned();
            attachedHands = new List<Hand>();
        }

        protected internal override void OnDestroy()
        {
            foreach (Hand h in attachedHands.ToArray())
            {
                Detach(h);
            }
            base.OnDestroy();
        }
    }

    public class Grip : HandReciever
    {
        public InteractionOptions gripOptions { get; set; }
        public float gripDistance { get; set; }

        public bool HasAttachedHands()
        {
            return attachedHands.Count > 0;
        }

        public void ForceDetach()
        {
            foreach (Hand h in attachedHands.ToArray())
            {
                Detach(h);
            }
        }

        public void Snatch(Hand hand, bool isInstant)
        {
            Attach(hand);
        }
    }

    public class ForcePullGrip : MonoBehaviour
    {
        public Grip _grip { get; set; }
        public float maxForce { get; set; }
        public float maxSpeed { get; set; }
    }

    public class InteractableHost : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ForcePullGrip> _fpGrips { get; set; } = new Il2CppSystem.Collections.Generic.List<ForcePullGrip>();
        public bool IsFarHoverEnabled { get; internal set; }
        public bool IsStatic { get; set; }
        public bool HasRigidbody => gameObject.GetComponentInChildren<Rigidbody>(true) != null;

        public void EnableFarHover()
        {
            IsFarHoverEnabled = true;
        }

        protected internal override void OnCloned()
        {
            base.OnCloned();
            _fpGrips = new Il2CppSystem.Collections.Generic.List<ForcePullGrip>();
        }
    }

    public class WeaponSlot : MonoBehaviour
    {
        public InteractableHost interactableHost { get; set; }
    }

    public class InventorySlotReceiver : MonoBehaviour
    {
        public WeaponSlot _slottedWeapon { get; set; }
    }

    public class Health : MonoBehaviour
    {
    }

    public class Player_Health : Health
    {
        internal bool killed;
        internal int killCount;

        public void ApplyKillDamage()
        {
            killed = true;
            killCount++;
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Hand leftHand { get; set; }
        public Hand rightHand { get; set; }
    }

    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig { get; set; }
        public Health health { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode : Il2CppObjectBase
    {
        public string ID { get; set; }

        public Barcode()
        {
        }

        public Barcode(string id)
        {
            ID = id;
        }
    }

    public class SpawnableCrate : UnityEngine.Object
    {
        public Barcode Barcode { get; set; }
    }

    public class LevelCrate : UnityEngine.Object
    {
        public Barcode Barcode { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public Il2CppSLZ.Marrow.Warehouse.SpawnableCrate SpawnableCrate { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour
    {
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
    }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public class StreamSession : Il2CppObjectBase
    {
        public Il2CppSLZ.Marrow.Warehouse.LevelCrate Level { get; set; }
    }

    public static class SceneStreamer
    {
        public static StreamSession Session { get; internal set; }
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class PageView : MonoBehaviour
    {
        public bool m_IsActivated { get; set; }
    }

    public class PopUpMenuView : MonoBehaviour
    {
        public PageView radialPageView { get; set; }
    }

    public class UIRig : MonoBehaviour
    {
        public static UIRig Instance { get; internal set; }
        public PopUpMenuView popUpMenu { get; set; }
    }
}
