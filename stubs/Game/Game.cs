// Stand-in for the game's assemblies (Il2CppSLZ.Marrow, Il2CppSLZ.Bonelab), which these machines
// lack: plain fields that the example host sets, and a physics rig that keeps its state. Only the
// members Hl2Hud and the example host call.
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public Health health;
        public PhysicsRig physicsRig;
    }

    public class Health : MonoBehaviour
    {
        public bool alive = true, deathIsImminent;
        public float curr_Health = 100f, max_Health = 100f;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public bool shutdown, ragdolled;
        /// <summary>How many times RagdollRig ran.</summary>
        public int ragdolls;
        public Torso torso;
        public GameObject knee;
        public Hand rightHand, leftHand;
        public void ShutdownRig() => shutdown = true;
        public void TurnOnRig() => shutdown = false;
        public void RagdollRig() { ragdolled = true; ragdolls++; }
        public void UnRagdollRig() => ragdolled = false;
    }

    public class Torso { public GameObject gPelvis; }

    public class Hand : MonoBehaviour
    {
        public Component AttachedReceiver;
        public GameObject m_CurrentAttachedGO;
    }

    public class MagazineState
    {
        public CartridgeData cartridgeData;
        public int count;
    }

    public class Gun : MonoBehaviour
    {
        public MagazineState MagazineState;
        public CartridgeData defaultCartridge;
        /// <summary>The rounds in the magazine; 0 with none.</summary>
        public int AmmoCount() => MagazineState != null ? MagazineState.count : 0;
    }

    public class AmmoGroup { public List<CartridgeData> cartridges = new(); }

    public class AmmoInventory : MonoBehaviour
    {
        public static AmmoInventory Instance;
        public AmmoGroup lightAmmoGroup = new();
        public readonly Dictionary<CartridgeData, int> counts = new();
        public int GetCartridgeCount(CartridgeData c) => counts.TryGetValue(c, out int n) ? n : 0;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class CartridgeData : Object { }
}

namespace Il2CppSLZ.Bonelab
{
    public class Player_Health : Il2CppSLZ.Marrow.Health { public Renderer vigRend; }
    public class LoadingScene : MonoBehaviour { }
}
