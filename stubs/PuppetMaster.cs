// Stand-in for BONELAB's PuppetMaster: an NPC's muscles.
using UnityEngine;

namespace Il2CppSLZ.Marrow.PuppetMasta;

public class PuppetMaster : MonoBehaviour
{
    public float muscleWeight = 1.0f;
}
