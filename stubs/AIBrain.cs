// Stand-in for BONELAB's AIBrain: an NPC's brain.
using UnityEngine;

namespace Il2CppSLZ.Marrow.AI;

public class AIBrain : MonoBehaviour
{
}
