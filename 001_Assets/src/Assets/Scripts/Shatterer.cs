/*
 * Breaks this object into a grid of small prefab cubes sized to its renderer bounds, each pushed
 * away from a hit point. ShatterAt builds one CubeData array of positions and impulses, on the CPU
 * or through an optional compute shader. It then destroys this object and spawns, pushes and times
 * one prefab instance per entry.
 */
using UnityEngine;

public class Shatterer : MonoBehaviour
{
    [Tooltip("Prefab of the small cubes (each should have Rigidbody + Collider + ParticleCube script).")]
    public GameObject particleCubePrefab;

    [Tooltip("Compute shader for calculating sub-cube positions/impulses. Optional.")]
    public ComputeShader subdivideShader;

    [Tooltip("Size of each subdivided cube (in meters).")]
    public float cubeSize = 0.1f;

    [Tooltip("Force (impulse) applied to each small cube away from the hit point.")]
    public float impulseStrength = 5f;

    [Tooltip("Base lifetime for the small cubes.")]
    public float baseLifetime = 5f;

    [Tooltip("Random +/- variation around the baseLifetime.")]
    public float lifetimeVariation = 1f;

    /// <summary>
    /// The renderer and prefab checks come before any allocation, so a failed check leaves this
    /// object intact.
    /// </summary>
    public void ShatterAt(Vector3 hitPoint)
    {
        Renderer objectRenderer = GetComponent<Renderer>();
        if (objectRenderer == null)
        {
            Debug.LogWarning(Localization.StringTable.gxt() + gameObject.name + Localization.StringTable.gxu());
            return;
        }

        Bounds bounds = objectRenderer.bounds;
        Vector3 boundsMin = bounds.min;
        Vector3 boundsMax = bounds.max;

        Vector3 boundsSize = bounds.size;

        // Counts round up so the grid covers the bounds fully: size 0.25 with cubeSize 0.1 gives
        // ceil(2.5)=3 cubes, spanning 0.3 and overshooting bounds.max by 0.05.
        int countX = Mathf.CeilToInt(boundsSize.x / cubeSize);
        int countY = Mathf.CeilToInt(boundsSize.y / cubeSize);
        int countZ = Mathf.CeilToInt(boundsSize.z / cubeSize);

        // A 1 m cube at 0.1 gives 10×10×10 = 1000 instances, so cost grows with the cube of the
        // size ratio.
        int totalCubes = countX * countY * countZ;

        if (particleCubePrefab == null)
        {
            Debug.LogError(Localization.StringTable.gxv());
            return;
        }

        CubeData[] cubes = new CubeData[totalCubes];

        if (subdivideShader == null)
        {
            int index = 0;
            for (int ix = 0; ix < countX; ix++)
            {
                for (int iy = 0; iy < countY; iy++)
                {
                    for (int iz = 0; iz < countZ; iz++)
                    {
                        // Centres sit half a cube in from each cell corner, offset from boundsMin;
                        // with x outermost and z innermost, index = (ix*countY+iy)*countZ+iz.
                        Vector3 position = new Vector3(ix + 0.5f, iy + 0.5f, iz + 0.5f) * cubeSize;
                        position += boundsMin;

                        // A cell centre equal to hitPoint normalizes to a zero vector, so that
                        // cube gets no impulse.
                        Vector3 direction = (position - hitPoint).normalized;

                        cubes[index] = new CubeData
                        {
                            position = position,
                            impulse = direction * impulseStrength
                        };
                        index++;
                    }
                }
            }
        }
        else
        {
            // Six floats per entry match two Vector3 fields, position then impulse, which GetData
            // copies into the CubeData array.
            ComputeBuffer buffer = new ComputeBuffer(totalCubes, sizeof(float) * 6);

            subdivideShader.SetVector(Localization.StringTable.gxw(), boundsMin);
            subdivideShader.SetVector(Localization.StringTable.gxx(), boundsMax);
            subdivideShader.SetFloat(Localization.StringTable.gxy(), cubeSize);
            subdivideShader.SetVector(Localization.StringTable.gxz(), hitPoint);
            subdivideShader.SetFloat(Localization.StringTable.gya(), impulseStrength);

            subdivideShader.SetInt(Localization.StringTable.gyb(), countX);
            subdivideShader.SetInt(Localization.StringTable.gyc(), countY);
            subdivideShader.SetInt(Localization.StringTable.gyd(), countZ);

            subdivideShader.SetBuffer(0, Localization.StringTable.gye(), buffer);

            // Group counts round up per 8, so countX 10 gives 2 groups.
            int groupsX = Mathf.CeilToInt(countX / 8f);
            int groupsY = Mathf.CeilToInt(countY / 8f);
            int groupsZ = Mathf.CeilToInt(countZ / 8f);

            subdivideShader.Dispatch(0, groupsX, groupsY, groupsZ);

            buffer.GetData(cubes);
            buffer.Release();
        }

        // Destroy is deferred to the end of the frame, so the spawn loop below still runs.
        Destroy(gameObject);

        for (int cubeIndex = 0; cubeIndex < cubes.Length; cubeIndex++)
        {
            CubeData cube = cubes[cubeIndex];

            GameObject instance = Instantiate(particleCubePrefab, cube.position, Quaternion.identity);

            Rigidbody body = instance.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.AddForce(cube.impulse, ForceMode.Impulse);
            }

            ParticleCube particle = instance.GetComponent<ParticleCube>();
            if (particle != null)
            {
                // With base 5 and variation 1, lifetimes fall between 4 and 6; if variation
                // exceeds base, the 0.1 floor keeps them positive.
                float lifetime = baseLifetime + Random.Range(-lifetimeVariation, lifetimeVariation);
                if (lifetime < 0.1f)
                {
                    lifetime = 0.1f;
                }
                particle.cnl(lifetime);
            }
        }
    }
}
