// Stand-in for UnityEngine.XR: the right controller, whose trigger the host sets.
namespace UnityEngine.XR;

public enum XRNode
{
    RightHand
}

public enum CommonUsages
{
    triggerButton
}

public class InputDevice
{
    public bool isValid = true;
    public bool triggerPressed;

    /// <summary>
    /// Any usage reads the trigger; Unity reads the feature asked for.
    /// </summary>
    public bool TryGetFeatureValue(CommonUsages usage, out bool value)
    {
        value = triggerPressed;
        return isValid;
    }
}

public static class InputDevices
{
    private static readonly InputDevice _rightHand = new();

    public static InputDevice GetDeviceAtXRNode(XRNode node) => _rightHand;
}
