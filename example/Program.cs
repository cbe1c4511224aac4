// The start: plays MelonLoader's and the game's part for the mod.
using BoneLib;
using BoneLib.BoneMenu;
using GravControl;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.XR;
using Object = UnityEngine.Object;

var host = new Host();
while (Console.ReadLine() is { } line)
{
    host.Run(line);
}

/// <summary>
/// Drives the mod the way the game would: each console line becomes a menu press, a trigger pull, a
/// wait or a scene reload, and is followed by one more frame and a printout of the state.
/// </summary>
public class Host
{
    private readonly Main _main = new();
    private readonly Page _page;

    public Host()
    {
        _main.OnInitializeMelon();
        // The mod's page is taken as the last page under the root, so OnInitializeMelon must add
        // it after any other page.
        _page = Page.Root.Pages[^1];
        LoadScene();
        Console.WriteLine(State());
    }

    private void LoadScene()
    {
        // Every live object is destroyed first, so NPCs, bodies and colliders from an earlier
        // scene don't carry over into the new one.
        Array.ForEach(Object.FindObjectsOfType<Object>(), Object.Destroy);
        Player.RightHand = new Transform();
        SpawnNpc(5.0f);
        SpawnNpc(10.0f);
        Time.time += 1.0f; // loading time
        _main.OnSceneWasInitialized(0, "Scene");
    }

    /// <summary>
    /// An NPC is a root holding the PuppetMaster and AIBrain, with a child body that holds a
    /// non-kinematic Rigidbody and a 0.5 radius Collider. Both sit on the z axis at the given
    /// distance.
    /// </summary>
    public AIBrain SpawnNpc(float distance)
    {
        var root = new Transform { position = new Vector3(0.0f, 0.0f, distance) };
        var body = new Transform { parent = root, position = root.position };
        body.AddComponent<Rigidbody>();
        body.AddComponent<Collider>().radius = 0.5f;
        root.AddComponent<PuppetMaster>();
        return root.AddComponent<AIBrain>();
    }

    public void Run(string line)
    {
        var cut = line.LastIndexOf(' ');
        // A whole number after the last space is read as a step count, so "Global NPC Gravity -8"
        // presses that element with -8 steps. A line such as "wait 1" also splits here, finds no
        // element named "wait", and falls through to the branches below.
        var stepped = int.TryParse(line[(cut + 1)..], out var steps) && cut > 0;
        var element = _page.Elements.Find(e => e.Name == (stepped ? line[..cut] : line));
        var device = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
        if (element != null)
        {
            element.Press(stepped ? steps : 1);
        }
        else if (line == "trigger")
        {
            // The trigger is held for exactly one frame. It is then released for the closing frame
            // that Run always adds.
            device.triggerPressed = true;
            Frame();
            device.triggerPressed = false;
        }
        else if (line.StartsWith("wait ") && float.TryParse(line[5..], out var seconds))
        {
            // For "wait 1" this runs round(1 / 0.02) = 50 frames, which makes 51 with Run's
            // closing frame.
            for (var i = 0; i < MathF.Round(seconds / Time.fixedDeltaTime); i++)
            {
                Frame();
            }
        }
        else if (line == "scene")
        {
            LoadScene();
        }
        else
        {
            Console.WriteLine($"No such command: {line}");
        }

        Frame();
        Console.WriteLine(State());
    }

    private void Frame()
    {
        // Each frame advances time, runs OnFixedUpdate, applies gravity to every non-kinematic
        // body, and runs OnUpdate last.
        Time.time += Time.fixedDeltaTime;
        _main.OnFixedUpdate();
        foreach (var rb in Object.FindObjectsOfType<Rigidbody>().Where(rb => !rb.isKinematic))
        {
            rb.velocity += Physics.gravity * Time.fixedDeltaTime;
        }

        _main.OnUpdate();
    }

    public string State()
    {
        // Menu elements come first, each printed through its ToString. Then comes one line per
        // NPC, giving the muscle weight from the PuppetMaster above the brain and the vertical
        // velocity of the first Rigidbody under it.
        return string.Join("\n", _page.Elements.Concat<object>(Object.FindObjectsOfType<AIBrain>().Select(brain =>
            $"NPC at {brain.transform.position.z}: brain {(brain.enabled ? "on" : "off")}, muscle weight "
            + $"{brain.GetComponentInParent<PuppetMaster>().muscleWeight}, vertical velocity "
            + $"{brain.transform.GetComponentInChildren<Rigidbody>().velocity.y:0.00}")));
    }
}
