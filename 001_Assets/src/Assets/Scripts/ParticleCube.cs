using UnityEngine;

// One piece of a shattered object (lost from the first commit): where it starts and the push it gets.
public struct CubeData
{
    public Vector3 position;
    public Vector3 impulse;
}

// A piece that lives for a while, then goes.
public class ParticleCube : MonoBehaviour
{
    public void cnl(float lifetime)
    {
        Destroy(gameObject, lifetime);
    }
}
