using UnityEngine;

// One instance of SphereInstancer's mesh: its matrix for DrawMeshInstanced (lost from the first commit).
public struct InstanceData
{
    public Matrix4x4 mat;

    public InstanceData(Vector3 position, Vector3 scale, Quaternion rotation)
    {
        // TRS scales first, then rotates, then translates.
        mat = Matrix4x4.TRS(position, rotation, scale);
    }
}
