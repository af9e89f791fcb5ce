// Stand-in for the game's wrappers around engine bodies and joints.
using UnityEngine;

namespace Il2CppSLZ.Marrow.Interaction;

public sealed class MarrowBody : MonoBehaviour
{
    public bool TryGetRigidbody(out Rigidbody body) => (body = GetComponent<Rigidbody>()) != null;
}

public sealed class MarrowJoint : MonoBehaviour
{
    public bool TryGetConfigurableJoint(out ConfigurableJoint joint) => (joint = GetComponent<ConfigurableJoint>()) != null;
}
