/*
 * Tests the mod end to end through the host, which xUnit builds anew for each test along with NPCs
 * at 5 and 10. Each test presses Reset before redirecting the console, so only messages the test
 * itself causes are logged. Commands run as console lines. Expected vertical velocities are
 * counted in frames, where one frame of plain gravity is 0.1962 downward.
 */
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.XR;
using Xunit;
using Object = UnityEngine.Object;

namespace GravControl.Tests;

public class JobTests
{
    private const string Menu = "Global NPC Gravity: 1\nRagdolls: off\nNPC Launcher (Hand Gun): off\n"
        + "NPC Velocity Multiplier: 1\nReset\n";
    /// <summary>
    /// One frame of default gravity: 9.81 * 0.02 = 0.1962.
    /// </summary>
    private const float Fall = 9.81f * 0.02f;
    private readonly StringWriter _log = new();
    private readonly Host _host = new();
    private readonly AIBrain[] _npcs = Object.FindObjectsOfType<AIBrain>();

    public JobTests()
    {
        _host.Run("Reset");
        Console.SetOut(_log);
    }

    private void Run(params string[] lines) => Array.ForEach(lines, _host.Run);

    private static void Rises(float expected, Component npc) =>
        Assert.Equal(expected, npc.transform.GetComponentInChildren<Rigidbody>().velocity.y, 3);

    [Fact]
    public void Loading()
    {
        // A second host shows the menu as first loaded. It is built after redirection, so its
        // greeting lands in the log.
        Assert.StartsWith(Menu, new Host().State());
        Assert.Contains("GravControl loaded.", _log.ToString());
    }

    [Fact]
    public void Gravity()
    {
        Run("Global NPC Gravity -8", "wait 1");
        Rises(Fall * 51, _npcs[1]);
    }

    [Fact]
    public void GravityRules()
    {
        // A kinematic body inside the first NPC and a free body outside any NPC show which bodies
        // the mod leaves alone.
        var kinematic = new Transform { parent = _npcs[0].transform }.AddComponent<Rigidbody>();
        kinematic.isKinematic = true;
        var prop = new Transform().AddComponent<Rigidbody>();
        Run("Global NPC Gravity -4");
        var spawned = _host.SpawnNpc(20.0f);
        // Only the brain of the NPC at 10 is removed; its body and PuppetMaster stay.
        Object.Destroy(_npcs[1]);
        Run("wait 1");
        Rises(0.0f, kinematic);
        // The prop gets plain gravity for 52 frames: one closing the gravity press, then 51 from
        // "wait 1".
        Rises(-Fall * 52, prop);
        Rises(-Fall * 37, spawned);
        Rises(-Fall * 15, _npcs[1]);
    }

    [Fact]
    public void Ragdolls()
    {
        Run("Ragdolls");
        Assert.Contains("at 5: brain off, muscle weight 0,", _host.State());
        Run("Ragdolls");
        Assert.Contains("at 5: brain on, muscle weight 1,", _host.State());
    }

    [Fact]
    public void RagdollRules()
    {
        // Presetting the NPC at 5 to off with weight 0.6 checks that turning ragdolls off restores
        // these values, not the defaults.
        _npcs[0].enabled = false;
        _npcs[0].GetComponentInParent<PuppetMaster>().muscleWeight = 0.6f;
        Run("Ragdolls");
        _host.SpawnNpc(20.0f);
        Object.Destroy(_npcs[1]);
        Run("wait 0.75");
        Assert.Contains("at 20: brain off, muscle weight 0,", _host.State());
        Assert.True(_npcs[1].enabled);
        Run("Ragdolls");
        Assert.Contains("at 5: brain off, muscle weight 0.6,", _host.State());
    }

    [Fact]
    public void Launcher()
    {
        // A bare collider at z 2 lies first on the hand's forward ray from the origin, ahead of
        // the NPC bodies at 5 and 10.
        new Transform { position = new Vector3(0.0f, 0.0f, 2.0f) }.AddComponent<Collider>().radius = 0.5f;
        Run("trigger", "NPC Launcher (Hand Gun)", "NPC Velocity Multiplier +2", "trigger");
        Rises(24.0f - Fall, _npcs[0]);
        // The NPC at 10 only falls, for all seven frames since the constructor's Reset: one for
        // Reset, two per trigger, and one each for the two presses.
        Rises(-Fall * 7, _npcs[1]);
    }

    [Fact]
    public void LauncherRules()
    {
        var device = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
        device.triggerPressed = true;
        Run("NPC Launcher (Hand Gun)", "wait 0.5");
        device.triggerPressed = false;
        Rises(12.0f - Fall * 26, _npcs[0]);
        Run("NPC Velocity Multiplier +2", "trigger", "trigger");
        // The second quick pull adds no launch: the velocity is 24 from the first pull, less three
        // frames of gravity.
        Rises(24.0f - Fall * 3, _npcs[0]);
    }

    [Fact]
    public void Reset()
    {
        Run("Global NPC Gravity -4", "Ragdolls", "NPC Launcher (Hand Gun)", "NPC Velocity Multiplier +4", "Reset",
            "trigger");
        Assert.Contains("GravControl settings reset to defaults.", _log.ToString());
        // The menu text matches the loaded state, so Reset returns every element to its starting
        // value.
        Assert.StartsWith(Menu + "NPC at 5: brain on, muscle weight 1, vertical velocity -0.78", _host.State());
    }
}
