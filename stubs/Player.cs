// Stand-in for BoneLib's Player: the hand that the host sets.
using UnityEngine;

namespace BoneLib;

public static class Player
{
    public static Component RightHand;
}
