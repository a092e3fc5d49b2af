/*
 * Stand-in for the game's own types: the fields the plugin reads and the methods it patches, each
 * patched method kept out of inlining so patches take. The host calls Start, Update and LateUpdate
 * as the engine's frame loop would.
 */
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Suffocation, Blast, Gunshots, Drowning, Kicking }

public class StartOfRound : MonoBehaviour
{
    public Camera spectateCamera;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class RoundManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class GrabbableObject : MonoBehaviour
{
    public bool grabbable = true;
    public bool grabbableToEnemies = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class JetpackItem : GrabbableObject { }

public class Landmine : MonoBehaviour { }

public class RadMechAI : MonoBehaviour { }

public class NutcrackerEnemyAI : MonoBehaviour
{
    public bool isEnemyDead;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerDead;
        public bool isSinking;
        public float sinkingValue;
        public bool isUnderwater;
        public StartOfRound playersManager;

        /// <summary>Marks the player dead and spawns a body for it only when spawnBody is true.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            isPlayerDead = true;
            if (spawnBody) new GameObject("PlayerBody").AddComponent<DeadBodyInfo>().playerScript = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }
    }
}
