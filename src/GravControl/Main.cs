/*
 * Lets a player change how NPCs behave under physics from a BoneMenu page: extra gravity, forced
 * ragdolling, and an upward launch fired from the right hand. Menu callbacks write static
 * settings. OnFixedUpdate periodically rescans the scene for AIBrain objects into a cache keyed by
 * instance ID, then applies ragdoll state and extra gravity to each cached rigidbody. OnUpdate
 * watches the right-hand trigger and, when the launcher is on, raycasts for the nearest NPC and
 * sets its bodies' velocity. The cache is cleared on every scene load.
 */
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.XR;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace GravControl;

public class Main : MelonMod
{
    /// <summary>
    /// Cached per-NPC state: the rigidbodies found under the brain's root, plus the muscle weight
    /// and brain enabled flag saved when ragdolling began so they can be restored later.
    /// </summary>
    private class Npc
    {
        public AIBrain Brain;
        public PuppetMaster Puppet;
        public readonly List<Rigidbody> Bodies = new();
        public bool Ragdolled;
        public float OrigPin;
        public float OrigMuscle;
        public bool OrigBrainEnabled;
    }

    /// <summary>
    /// Keyed by the AIBrain's instance ID, which only holds within one scene, hence the clear on
    /// scene load.
    /// </summary>
    private readonly Dictionary<int, Npc> _npcs = new();

    /// <summary>
    /// Static settings written by menu callbacks; a gravity of 1.0 means normal gravity.
    /// </summary>
    private static float _npcGravity = DefaultGravity;
    private static bool _ragdolls;
    private static bool _launcher;
    private static float _velocityMult = DefaultVelocityMult;

    private const float DefaultGravity = 1.0f;
    private const bool DefaultRagdolls = false;
    private const bool DefaultLauncher = false;
    private const float DefaultVelocityMult = 1.0f;

    private FloatElement _gravElement;
    private BoolElement _ragdollElement;
    private BoolElement _launcherElement;
    private FloatElement _velElement;

    private float _refreshTimer;
    private const float RefreshInterval = 0.75f;

    private const float BaseLaunchSpeed = 12.0f;
    private const float ShotCooldown = 0.25f;
    private const float ShotRange = 100.0f;
    private float _lastShot;
    private bool _triggerWasDown;

    public override void OnInitializeMelon()
    {
        SetupMenu();
        LoggerInstance.Msg("GravControl loaded.");
    }

    private void SetupMenu()
    {
        var page = Page.Root.CreatePage("GravControl", Color.cyan);
        // Gravity ranges from -3 to 5 in steps of 0.25.
        _gravElement = page.CreateFloat("Global NPC Gravity", Color.white, DefaultGravity, 0.25f,
            -3.0f, 5.0f, v => _npcGravity = v);
        _ragdollElement = page.CreateBool("Ragdolls", Color.yellow, DefaultRagdolls, v => SetRagdolls(v));
        _launcherElement = page.CreateBool("NPC Launcher (Hand Gun)", Color.green, DefaultLauncher, v => _launcher = v);
        _velElement = page.CreateFloat("NPC Velocity Multiplier", Color.white, DefaultVelocityMult, 0.5f,
            0.5f, 10.0f, v => _velocityMult = v);
        page.CreateFunction("Reset", Color.red, ResetAll);
    }

    private void ResetAll()
    {
        _npcGravity = DefaultGravity;
        _velocityMult = DefaultVelocityMult;
        _launcher = DefaultLauncher;
        SetRagdolls(DefaultRagdolls);

        // Pushing values back into the elements keeps the menu display in step with the settings
        // reset above.
        _gravElement.Value = DefaultGravity;
        _velElement.Value = DefaultVelocityMult;
        _launcherElement.Value = DefaultLauncher;
        _ragdollElement.Value = DefaultRagdolls;

        LoggerInstance.Msg("GravControl settings reset to defaults.");
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        _npcs.Clear();
        _refreshTimer = 0.0f;
    }

    public override void OnFixedUpdate()
    {
        // With every feature at its default nothing runs, not even the rescan, so NPCs spawned
        // meanwhile are only picked up once a feature is enabled.
        if (!_ragdolls && !_launcher && Mathf.Approximately(_npcGravity, 1.0f))
        {
            return;
        }

        // The timer starts at zero, so the first active tick rescans immediately, then every 0.75
        // seconds.
        _refreshTimer -= Time.fixedDeltaTime;
        if (_refreshTimer <= 0.0f)
        {
            _refreshTimer = RefreshInterval;
            RefreshNpcs();
        }

        // Only the difference from normal gravity is added, since the engine already applies
        // Physics.gravity once. For example, a setting of 2 adds one more g, 0 cancels gravity,
        // and -1 gives a net upward pull of one g.
        var gravForce = Physics.gravity * (_npcGravity - 1.0f);
        var hasGravExtra = !Mathf.Approximately(_npcGravity, 1.0f);

        foreach (var npc in _npcs.Values)
        {
            if (npc.Brain == null)
            {
                continue;
            }

            if (_ragdolls)
            {
                // Reapplied every tick so muscle weight and brain stay off even if something else
                // turns them back on.
                Ragdoll(npc, true);
            }

            if (!hasGravExtra)
            {
                continue;
            }

            foreach (var rb in npc.Bodies)
            {
                if (rb != null && !rb.isKinematic)
                {
                    // Acceleration mode ignores mass, so every limb gets the same extra gravity.
                    rb.AddForce(gravForce, ForceMode.Acceleration);
                }
            }
        }
    }

    public override void OnUpdate()
    {
        if (!_launcher)
        {
            _triggerWasDown = false;
            return;
        }

        var device = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
        var triggerDown = false;
        if (device.isValid)
        {
            device.TryGetFeatureValue(CommonUsages.triggerButton, out triggerDown);
        }

        // Rising-edge detection: holding the trigger fires once per press, and presses within 0.25
        // seconds of the last shot are dropped.
        var pressed = triggerDown && !_triggerWasDown;
        _triggerWasDown = triggerDown;

        if (pressed && Time.time - _lastShot >= ShotCooldown)
        {
            _lastShot = Time.time;
            FireAtNpc();
        }
    }

    private void FireAtNpc()
    {
        var hand = Player.RightHand;
        if (hand == null)
        {
            return;
        }

        var aim = hand.transform;

        AIBrain nearest = null;
        var nearestDist = float.MaxValue;
        // The loop keeps the closest hit that belongs to an NPC; hits without an AIBrain parent
        // are skipped, so non-NPC geometry in front doesn't block the shot.
        foreach (var hit in Physics.RaycastAll(aim.position, aim.forward, ShotRange))
        {
            var brain = hit.collider.GetComponentInParent<AIBrain>();
            if (brain == null || hit.distance >= nearestDist)
            {
                continue;
            }

            nearestDist = hit.distance;
            nearest = brain;
        }

        if (nearest == null)
        {
            return;
        }

        // Velocity is set, not added, so each limb moves straight up at 12 times the multiplier,
        // e.g. 24 units per second at 2.0.
        var launch = Vector3.up * (BaseLaunchSpeed * _velocityMult);
        // Rigidbodies are gathered fresh from the root rather than from the cache, so this works
        // even for NPCs not yet scanned.
        foreach (var rb in nearest.transform.root.GetComponentsInChildren<Rigidbody>())
        {
            if (rb != null && !rb.isKinematic)
            {
                rb.velocity = launch;
            }
        }
    }

    private void SetRagdolls(bool on)
    {
        _ragdolls = on;
        foreach (var npc in _npcs.Values)
        {
            if (npc.Brain != null)
            {
                Ragdoll(npc, on);
            }
        }
    }

    /// <summary>
    /// Originals are saved only on the first switch on, so calls on every tick don't overwrite them
    /// with zeroed values. Switching on then falls through to the last block, which zeroes muscle
    /// weight and disables the brain; switching off restores the saved values and returns.
    /// </summary>
    private static void Ragdoll(Npc npc, bool on)
    {
        if (on && !npc.Ragdolled)
        {
            if (npc.Puppet != null)
            {
                npc.OrigMuscle = npc.Puppet.muscleWeight;
            }

            npc.OrigBrainEnabled = npc.Brain.enabled;
            npc.Ragdolled = true;
        }
        else if (!on && npc.Ragdolled)
        {
            if (npc.Puppet != null)
            {
                npc.Puppet.muscleWeight = npc.OrigMuscle;
            }

            npc.Brain.enabled = npc.OrigBrainEnabled;
            npc.Ragdolled = false;
            return;
        }

        if (on && npc.Ragdolled)
        {
            if (npc.Puppet != null)
            {
                npc.Puppet.muscleWeight = 0.0f;
            }

            npc.Brain.enabled = false;
        }
    }

    private void RefreshNpcs()
    {
        // IDs found in this pass; anything cached but not found is removed below.
        var seen = new HashSet<int>();
        foreach (var brain in Object.FindObjectsOfType<AIBrain>())
        {
            if (brain == null)
            {
                continue;
            }

            var id = brain.GetInstanceID();
            seen.Add(id);

            var root = brain.transform.root;
            if (!_npcs.TryGetValue(id, out var npc))
            {
                npc = new Npc
                {
                    Brain = brain,
                    Puppet = root.GetComponentInChildren<PuppetMaster>()
                };
                _npcs[id] = npc;
            }

            // Bodies are rebuilt on every rescan so limbs added or destroyed since the last pass
            // are tracked.
            npc.Bodies.Clear();
            foreach (var rb in root.GetComponentsInChildren<Rigidbody>())
            {
                if (rb != null)
                {
                    npc.Bodies.Add(rb);
                }
            }
        }

        // Stale IDs are collected first because the dictionary can't be modified while its keys
        // are being enumerated.
        var stale = new List<int>();
        foreach (var id in _npcs.Keys)
        {
            if (!seen.Contains(id))
            {
                stale.Add(id);
            }
        }

        foreach (var id in stale)
        {
            // A ragdolled NPC is restored before it is forgotten, since its saved values go with
            // the cache entry.
            if (_npcs[id].Brain != null)
            {
                Ragdoll(_npcs[id], false);
            }

            _npcs.Remove(id);
        }
    }
}
