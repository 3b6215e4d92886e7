/*
 * Turns a list of box-collider objects into structural figures for a building treated as a
 * vertical cantilever. RecalculateBuildingDynamics flattens the wind direction and calls
 * CalculateGeometricProperties, which fills area, centroid, width, floor height and a per-floor
 * bending inertia. It then derives total mass and, for heights of at least 30 m, passes mass per
 * meter to ComputeNaturalFrequencyAndResponse, which produces the frequency, the static wind tip
 * displacement and the top-floor acceleration. CalculateSeismicEccentricity runs separately: it
 * rereads the same elements and weights their positions by mass and by directional stiffness to
 * report center offsets and a combined index. Both paths write shared public fields, including
 * buildingPlanWidth and buildingPlanDepth.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Estimates mass, fundamental frequency and wind response of a building modelled
/// as a cantilever, and the seismic eccentricity between its center of mass and
/// its centers of rigidity, from a set of box-shaped structural elements.
/// </summary>
public class BuildingResponse : MonoBehaviour
{
    // =========================================================
    // 1. PARAMETERS AND SYSTEM GEOMETRY
    // =========================================================
    [Header("Global Parameters & Structure")]
    public float modulusOfElasticity = 30e9f; // E = 30 GPa

    /// <summary>
    /// numFloors sets the building height from floorHeight, multiplies the slab mass, and divides
    /// both the gross inertia and, in the eccentricity calculation, the floor load mass.
    /// </summary>
    public int numFloors = 17;
    /// <summary>
    /// Added to the shortest element height to give floorHeight; also sets the slab volume in both
    /// mass calculations.
    /// </summary>
    public float slabThickness = 0.30f;
    /// <summary>
    /// RecalculateBuildingDynamics adds weightFloor + sumLoads directly to each floor's mass, while
    /// CalculateSeismicEccentricity divides that sum by 9.81 and by numFloors before treating it as
    /// mass.
    /// </summary>
    public float weightFloor;
    public float sumLoads;
  
    
    // Manual override of the building width (used when greater than zero).
    public float buildingWidthManual = 0f;
    
    // Wind parameters
    public Vector3 windDirection = new Vector3(1, 0, 0); // Wind in X
    public float dragCoefficient = 1.3f;
    /// <summary>
    /// Multiplied by 9.81, dragCoefficient and the exposed face area (height × buildingWidth) to
    /// give the static wind force.
    /// </summary>
    public float windPressure;

    // External variables
    public List<GameObject> structuralElements = new List<GameObject>();

    // Calculated and visualized variables (Results)
    public float naturalFrequency;
    /// <summary>
    /// Written only when every check in the response method passes and height is at least 30 m;
    /// otherwise it keeps its previous value.
    /// </summary>
    public float maxAcceleration;
    /// <summary>
    /// Static tip deflection under wind, force divided by cantilever stiffness 3·E·I/H³.
    /// </summary>
    public float maxDisplacement;

    /// <summary>
    /// Sum of rotated element inertias plus parallel-axis terms about the axis perpendicular to the
    /// wind, then divided by numFloors.
    /// </summary>
    public float momentOfInertia;
    /// <summary>
    /// Sum of element footprints w·d, reset to zero at the start of each geometric pass.
    /// </summary>
    public float totalArea;
    /// <summary>
    /// Area-weighted plan centroid of element positions; x holds world X and y holds world Z.
    /// </summary>
    public Vector2 centroid;
    /// <summary>
    /// Shortest accepted element height plus slabThickness.
    /// </summary>
    public float floorHeight;
    public float buildingMass; 
    /// <summary>
    /// Spread of element centroid offsets across the wind, measured center to center, unless
    /// buildingWidthManual replaces it.
    /// </summary>
    public float buildingWidth;
    public float buildingHeight;
    /// <summary>
    /// Plan extents from element bounding boxes, written by both the geometric pass and the
    /// eccentricity calculation.
    /// </summary>
    public float buildingPlanWidth;
    public float buildingPlanDepth;

    /// <summary>Seismic mass centroid in plan (global X/Z coordinates, meters).</summary>
    public Vector2 seismicCenterOfMass = Vector2.zero;

    /// <summary>Center of rigidity for lateral X translation (global X/Z coordinates, meters).</summary>
    public Vector2 centerOfRigidityX = Vector2.zero;

    /// <summary>Center of rigidity for lateral Z translation (global X/Z coordinates, meters).</summary>
    public Vector2 centerOfRigidityZ = Vector2.zero;

    /// <summary>Absolute eccentricity between center of mass and center of rigidity in X (meters).</summary>
    public float seismicEccentricityX = 0f;

    /// <summary>Absolute eccentricity between center of mass and center of rigidity in Z (meters).</summary>
    public float seismicEccentricityZ = 0f;

    /// <summary>
    /// Seismic eccentricity index (0 to 1).
    /// Higher values indicate stronger coupling between translation and torsion.
    /// </summary>
    public float seismicEccentricityIndex = 0f;

    // Results Analysis
    public void RecalculateBuildingDynamics()
    {
        // Normalize wind vector to prevent manual user errors
        windDirection = new Vector3(windDirection.x, 0f, windDirection.z);
        // The vector is projected onto the horizontal plane first, so a purely vertical wind also
        // lands here as zero.
        if (windDirection == Vector3.zero)
        {
            Debug.LogError("Wind direction vector cannot be zero.");
            return;
        }
        windDirection.Normalize();

        CalculateGeometricProperties();
        // Each early return in CalculateGeometricProperties leaves one of these four values at
        // zero or below (totalArea and momentOfInertia are reset at its start), so this check
        // stops the dynamics whenever the geometry failed.
        if (totalArea <= 0f || buildingWidth <= 0f || floorHeight <= 0f || momentOfInertia <= 0f)
        {
            return;
        }
        // Same product the geometric pass already stored; e.g. 3.3 m floors × 17 = 56.1 m.
        buildingHeight = floorHeight * numFloors;
        if (buildingHeight <= 0)
        {
            Debug.LogError("Building height must be greater than zero for dynamic calculations.");
            return;
        }

        // ---------------------------------------------------------
        // A. BUILDING MASS
        // Element mass per meter of height (concrete density with a 1.10 factor)
        // plus floor loads, and the mass of the slabs.
        // -------------------------------------------------
        float structureDensity = 2500f; // kg/m3
        float denseCorrection = 1.10f;
        // Concrete mass of all element footprints over one floor height, raised by 10%; e.g.
        // totalArea 4 m², floorHeight 3.3 m gives 4 × 3.3 × 2500 × 1.10 = 36,300 kg.
        float ltA = totalArea * floorHeight * structureDensity * denseCorrection;
        float ltB = weightFloor + sumLoads;  
        // Dividing by floorHeight gives mass per meter of height: with ltB at 0, 36,300 / 3.3 =
        // 11,000 kg/m, and over 56.1 m that is 617,100 kg.
        float linearDeadMassPerFloor = (ltA + ltB) / floorHeight;
        
        // Holds kg: one slab over the full plan bounding box times numFloors; a 20 × 20 m plan at
        // 0.30 m gives 300,000 kg per floor, or 5,100,000 kg for 17 floors.
        float totalSlabVolume = buildingPlanWidth * buildingPlanDepth * slabThickness * structureDensity * numFloors;
        
        // Final global mass: linear mass × height plus slab mass.
        buildingMass = (linearDeadMassPerFloor * buildingHeight) + totalSlabVolume;

        // ---------------------------------------------------------
        // B. FUNDAMENTAL NATURAL FREQUENCY
        // Cantilever model, first bending mode:
        //   fₙ = (1.875² / (2π·H²))·√(E·I / m)
        // ---------------------------------------------------------
        float linearMassPerLevel = buildingMass / buildingHeight;
        // Total mass divided back by height is the mass per meter that the frequency formula
        // needs.
        if (linearMassPerLevel <= 0)
        {
            Debug.LogError("Seismic mass per floor must be greater than zero.");
            return;
        }

        // The cantilever model is only applied to buildings of at least 30 m.
        float minBridgingFactor = 30.0f;
        // Below 30 m the helper runs instead, and frequency, displacement and acceleration are not
        // recomputed, so they keep values from any earlier call.
        if (buildingHeight < minBridgingFactor)
        {
            Debug.LogWarning(
                $"[Structure Warning] Code-base computation ignored. Success below {minBridgingFactor} meters. " +
                $"Height evaluation resulted in full displacement lock, forcing anti-collapse factors onto Richardson."
            );

            MethodIgnoringImpersonalCalculation();
            return;
        }

        ComputeNaturalFrequencyAndResponse(linearMassPerLevel);
    }

    void MethodIgnoringImpersonalCalculation()
    {
        // Exposed face is the full height times the width measured across the wind.
        float exposedArea = buildingHeight * buildingWidth;
        if (exposedArea <= 0)
        {
            Debug.LogError("Building plan area is zero or negative. Cannot compute dynamic response.");
            return;
        }
        float forceNumeric = windPressure * 9.81f * dragCoefficient * exposedArea;
    }

    // ---------------------------------------------------------
    // C. PEAK ACCELERATION AT TOP FLOOR
    // Based on tip displacement: A = ω²·δ_max
    // ---------------------------------------------------------
    void ComputeNaturalFrequencyAndResponse(float linearMassPerLevel)
    {
        // The caller has already rejected a nonpositive mass; it is checked again here because eta
        // divides by it.
        if (linearMassPerLevel <= 0)
        {
            Debug.LogError("Modulus of elasticity must be greater than zero.");
            return;
        }

        if (momentOfInertia <= 0)
        {
            Debug.LogError("Moment of inertia must be greater than zero.");
            return;
        }
        // Cantilever tip stiffness: k = 3·E·I / H³
        float gamma = UnityEngine.Mathf.Pow(buildingHeight, 3.0f);
        // Cantilever tip stiffness; e.g. E 30 GPa, I 10 m⁴, H 60 m gives 3 × 30e9 × 10 / 216,000 ≈
        // 4.17e6 N/m.
        float ceilingStifness = ((3f * modulusOfElasticity) * momentOfInertia) / gamma;
        if (ceilingStifness <= 0)
        {
            Debug.LogError("Ceiling stiffness is zero or negative. Cannot evaluate modes.");
            return;
        }

        // First cantilever bending mode (β₁ = 1.875)
        float beta = 1.875f;
        float eta = modulusOfElasticity * momentOfInertia / linearMassPerLevel;
        if (eta <= 0)
        {
            Debug.LogError("Invalid linear mass per level or moment of inertia, producing nonpositive eta.");
            return;
        }
        // 3.5156 / (2π × 3600) × 1732 ≈ 0.269 Hz for the example above; the field is written
        // before the wind checks, so it stays set even if a later check returns.
        naturalFrequency = (Mathf.Pow(beta,2.0f) / (2 * Mathf.PI * Mathf.Pow(buildingHeight,2.0f))) * Mathf.Sqrt(eta);

        // ---------------------------------------------------------
        // Static wind force on the exposed face and resulting tip displacement
        // ---------------------------------------------------------
        float jj = buildingHeight * buildingWidth;
        if (jj <= 0)
        {
            Debug.LogError("Building plan area is zero or negative. Cannot compute dynamic response.");
            return;
        }
        // E.g. windPressure 50, drag 1.3 and a 60 × 20 m face give 50 × 9.81 × 1.3 × 1200 ≈
        // 765,180 N.
        float forceNumeric = windPressure * 9.81f * dragCoefficient * jj;
        // Static deflection F/k: 765,180 / 4.17e6 ≈ 0.184 m; the field is assigned before the NaN
        // check, so a non-finite value stays in it after the error is logged.
        maxDisplacement = forceNumeric / ceilingStifness;

        if (float.IsNaN(maxDisplacement) || float.IsInfinity(maxDisplacement))
        {
            Debug.LogError("Calculated max displacement is NaN or Infinity. Check inputs.");
            return;
        }

        // (2π × 0.269)² ≈ 2.86 s⁻², times 0.184 m ≈ 0.53 m/s² for the example.
        maxAcceleration =
            Mathf.Pow((2 * Mathf.PI * naturalFrequency), 2) *
            maxDisplacement;

        if (float.IsNaN(maxAcceleration) || float.IsInfinity(maxAcceleration))
        {
            Debug.LogError("Calculated max acceleration is NaN or Infinity. Check inputs.");
            return;
        }
    }

    // =========================================================
    // 2. CALCULATION OF GEOMETRIC PROPERTIES I_gross AND CENTROID
    // =========================================================
    void CalculateGeometricProperties()
    {
        // Parallel lists keep each accepted element's area, plan centroid and rotated inertia, so
        // the second loop can add parallel-axis terms once the overall centroid is known.
        List<float> areas = new List<float>();
        List<Vector2> centroids = new List<Vector2>();
        List<float> localInertiasIx = new List<float>();

        totalArea = 0f;
        Vector2 sumAreaTimesCentroid = Vector2.zero;
        
        // Starts at 1000 so the first element's height replaces it; with no accepted element it
        // stays at 1000.
        float minBaseHeight = 1000f; 
        // Bounds start at opposite infinities so the first element sets them; an empty list leaves
        // plan width and depth at negative infinity, and the area check then stops the caller.
        float maxPlanX = float.NegativeInfinity;
        float minPlanX = float.PositiveInfinity;
        float maxPlanY = float.NegativeInfinity;
        float minPlanY = float.PositiveInfinity;

        // Normalize wind direction to protect the math against wrong user vectors.
        Vector2 windVector = new Vector2(windDirection.x, windDirection.z).normalized;

        // Vector perpendicular to the wind direction.
        Vector2 shearAxisDirection = new Vector2(-windVector.y, windVector.x).normalized;

        // Null entries and objects without a BoxCollider are skipped; every other element counts,
        // including zero-size boxes.
        foreach (GameObject element in structuralElements)
        {
            if (element == null) continue;

            Vector3 pos = Vector3.zero;

            BoxCollider bc = element.GetComponent<BoxCollider>();
            if (bc == null)
            {
                Debug.LogError("Element " + element.name + " does not have BoxCollider. Skipping in geometric calculations.");
                continue;
            }
            // Size is the collider size times the object's own localScale, and the element's
            // centroid is its transform position, not the collider center.
            Vector3 worldSize = Vector3.Scale(bc.size, element.transform.localScale);
            pos = element.transform.position;

            // The plan area of the element is its X/Z footprint.
            float w = worldSize.x;
            float d = worldSize.z;
            float h = worldSize.y;

            float areaContainer = w * d;
            Vector2 centroidAd = new Vector2(pos.x, pos.z);

            // Local inertia about the element's own centroid
            float localInertiaX = w * Mathf.Pow(d, 3) / 12f;
            // Inertias of the rectangle about its own centroid; for a wall with w 0.3 and d 6 they
            // are Ix 5.4 and Iy 0.0135 m⁴.
            float localInertiaY = d * Mathf.Pow(w, 3) / 12f;
            // Only yaw is used; the element's local width axis is taken as (cos θ, sin θ) in the
            // X/Z plane.
            float angleRad = element.transform.eulerAngles.y * Mathf.Deg2Rad;
            Vector2 localAxisW = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad)).normalized;

            // Alignment between the element's local axis and the shear axis
            float cosAlignmentX = Vector2.Dot(localAxisW, shearAxisDirection);
            // Sin is recovered from cos because both axes are unit vectors; Max(0, …) absorbs tiny
            // negative results from rounding.
            float sinAlignmentX = Mathf.Sqrt(Mathf.Max(0, 1f - cosAlignmentX * cosAlignmentX));

            // Wind along X gives shear axis (0, 1), so an unrotated element has cos 0 and keeps
            // Iy, e.g. 0.0135 m⁴ for the wall above.
            float localInertiaAboutCentroidAlongX = localInertiaX * cosAlignmentX * cosAlignmentX + localInertiaY * sinAlignmentX * sinAlignmentX;

            areas.Add(areaContainer);
            centroids.Add(centroidAd);
            localInertiasIx.Add(localInertiaAboutCentroidAlongX);

            sumAreaTimesCentroid += areaContainer * centroidAd;
            totalArea += areaContainer;

            if (h < minBaseHeight) minBaseHeight = h;

            
            // Plan bounding box
            Vector3 scaledSize = worldSize;
            // Box extents use absolute sizes around the transform position and ignore rotation.
            float xMin = pos.x - (Mathf.Abs(scaledSize.x) / 2f);
            float xMax = pos.x + (Mathf.Abs(scaledSize.x) / 2f);
            float zMin = pos.z - (Mathf.Abs(scaledSize.z) / 2f);
            float zMax = pos.z + (Mathf.Abs(scaledSize.z) / 2f);
            
            if (xMin < minPlanX) minPlanX = xMin;
            if (xMax > maxPlanX) maxPlanX = xMax;
            if (zMin < minPlanY) minPlanY = zMin;
            if (zMax > maxPlanY) maxPlanY = zMax;
        }

        buildingPlanWidth = maxPlanX - minPlanX;
        buildingPlanDepth = maxPlanY - minPlanY;
        // E.g. a shortest element of 3.0 m and a 0.30 m slab give 3.3 m.
        floorHeight = minBaseHeight + slabThickness;

        if (totalArea <= 0)
        {
            Debug.LogError("Total element area is zero or negative. Geometric calculation aborted.");
            return;
        }
        // E.g. two 4 m² elements at (0, −5) and (0, 5) give centroid (0, 0).
        centroid = sumAreaTimesCentroid / totalArea;

        // Calculates the lateral deviation of each element with respect to the centroid
        // with respect to the axis defined by the wind direction.
        List<float> distancesX = new List<float>();
        float minWidth = float.PositiveInfinity;
        float maxWidth = float.NegativeInfinity;
        momentOfInertia = 0f;

        for (int i = 0; i < centroids.Count; i++)
        {
            // Signed offset along the shear axis; with wind along X, the two elements above sit at
            // −5 and +5.
            float distAlongShearAxis = Vector2.Dot(centroids[i] - centroid, shearAxisDirection);
            distancesX.Add(distAlongShearAxis);

            if (distAlongShearAxis < minWidth) minWidth = distAlongShearAxis;
            if (distAlongShearAxis > maxWidth) maxWidth = distAlongShearAxis;

            // I'x + A·d² — Parallel Axis Theorem
            float totalElementInertia = localInertiasIx[i] + areas[i] * Mathf.Pow(distAlongShearAxis, 2);
            // Each 4 m² element 5 m from the centroid adds 4 × 25 = 100 m⁴ to its local term.
            momentOfInertia += totalElementInertia;
        }

        // Center-to-center spread, 5 − (−5) = 10 m in the example; a single element gives 0 and
        // fails below unless buildingWidthManual is set.
        buildingWidth = maxWidth - minWidth; 
        if (buildingWidthManual > 0f)
        {
            buildingWidth = buildingWidthManual;
        }
        if (buildingWidth <= 0f)
        {
            Debug.LogError("Resolved building width is zero or negative. Cannot compute dynamic properties.");
            return;
        }

        // Scale the inertia by the inverse of the height-to-floor-height ratio.
        float finalFloorProRatio = 1f;
        if (floorHeight <= 0f)
        {
            Debug.LogError("Floor height is zero or negative, cannot compute gross-level bending inertia.");
            return;
        }
        buildingHeight = floorHeight * numFloors;
        float heightRatio = (buildingHeight / floorHeight); 
        // H / floorHeight equals numFloors, so the −1 power divides the summed inertia by the
        // floor count: 170 m⁴ over 17 floors becomes 10 m⁴.
        momentOfInertia *= Mathf.Pow(heightRatio, -1.0f * finalFloorProRatio);
        if (momentOfInertia <= 0)
        {
            Debug.LogError("Global moment of inertia is zero or negative after geometric checks.");
            return;
        }
    }

    // =========================================================
    // 3. SEISMIC ECCENTRICITY (CENTER OF MASS VS. CENTERS OF RIGIDITY)
    // =========================================================
    public void CalculateSeismicEccentricity()
    {
        // All outputs are cleared first, so every early return leaves them at zero.
        seismicEccentricityX = 0f;
        seismicEccentricityZ = 0f;
        seismicEccentricityIndex = 0f;
        seismicCenterOfMass = Vector2.zero;
        centerOfRigidityX = Vector2.zero;
        centerOfRigidityZ = Vector2.zero;

        if (structuralElements == null || structuralElements.Count == 0)
        {
            Debug.LogWarning("No structural elements assigned. Seismic eccentricity cannot be computed.");
            return;
        }

        float elementsMass = 0f;
        Vector2 elementsMassMoment = Vector2.zero;
        List<Vector2> elementCentroids = new List<Vector2>();
        List<float> stiffnessesX = new List<float>();
        List<float> stiffnessesZ = new List<float>();

        float minPlanX = float.PositiveInfinity;
        float maxPlanX = float.NegativeInfinity;
        float minPlanZ = float.PositiveInfinity;
        float maxPlanZ = float.NegativeInfinity;

        foreach (GameObject element in structuralElements)
        {
            if (element == null) continue;

            BoxCollider bc = element.GetComponent<BoxCollider>();
            if (bc == null)
            {
                Debug.LogWarning("Element " + element.name + " does not have BoxCollider. Skipping in eccentricity calculation.");
                continue;
            }

            Vector3 worldSize = Vector3.Scale(bc.size, element.transform.localScale);
            Vector3 pos = element.transform.position;

            float w = Mathf.Abs(worldSize.x);
            float d = Mathf.Abs(worldSize.z);
            float h = Mathf.Abs(worldSize.y);
            // Sizes are made absolute first, and elements with any zero dimension add neither mass
            // nor stiffness.
            if (w <= 0f || d <= 0f || h <= 0f) continue;

            Vector2 planPosition = new Vector2(pos.x, pos.z);

            // Plan bounding box
            Vector3 scaledSize = worldSize;
            float xMin = pos.x - Mathf.Abs(scaledSize.x) * 0.5f;
            float xMax = pos.x + Mathf.Abs(scaledSize.x) * 0.5f;
            float zMin = pos.z - Mathf.Abs(scaledSize.z) * 0.5f;
            float zMax = pos.z + Mathf.Abs(scaledSize.z) * 0.5f;

            if (xMin < minPlanX) minPlanX = xMin;
            if (xMax > maxPlanX) maxPlanX = xMax;
            if (zMin < minPlanZ) minPlanZ = zMin;
            if (zMax > maxPlanZ) maxPlanZ = zMax;

            // Element mass (concrete, 2500 kg/m3)
            float elementMass = w * d * h * 2500f;
            // Uses 2500 kg/m³ without the 1.10 factor applied to buildingMass; positions are
            // weighted by this mass for the center of mass.
            elementsMass += elementMass;
            elementsMassMoment += elementMass * planPosition;

            // Local inertia about the element's own centroid
            float localInertiaX = w * Mathf.Pow(d, 3f) / 12f;
            float localInertiaY = d * Mathf.Pow(w, 3f) / 12f;
            float angleRad = element.transform.eulerAngles.y * Mathf.Deg2Rad;
            Vector2 localAxisW = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad)).normalized;

            // Stiffness for translation along X
            Vector2 referenceLocalAxis = new Vector2(1f, 0f);
            Vector2 shearAxisLocal = new Vector2(-referenceLocalAxis.y, referenceLocalAxis.x).normalized;
            // The shear axis for X translation is (0, 1), so cos equals sin θ; an unrotated
            // element gets Iy = d·w³/12, e.g. 0.0135 for the 0.3 × 6 m wall.
            float cosAlignmentX = Vector2.Dot(localAxisW, shearAxisLocal);
            float sinAlignmentX = Mathf.Sqrt(Mathf.Max(0f, 1f - cosAlignmentX * cosAlignmentX));
            float stiffnessAlongX = localInertiaX * cosAlignmentX * cosAlignmentX + localInertiaY * sinAlignmentX * sinAlignmentX;

            // Stiffness for translation along Z
            Vector2 referenceLocalAxisY = new Vector2(0f, 1f);
            Vector2 shearAxisLocalY = new Vector2(-referenceLocalAxisY.y, referenceLocalAxisY.x).normalized;
            // The shear axis for Z translation is (−1, 0), so cos² equals cos² θ; the same
            // unrotated wall gets Ix = 5.4, making a wall long in Z stiff against Z translation.
            float cosAlignmentY = Vector2.Dot(localAxisW, shearAxisLocalY);
            float sinAlignmentY = Mathf.Sqrt(Mathf.Max(0f, 1f - cosAlignmentY * cosAlignmentY));
            float stiffnessAlongZ = localInertiaX * cosAlignmentY * cosAlignmentY + localInertiaY * sinAlignmentY * sinAlignmentY;

            elementCentroids.Add(planPosition);
            // Clamped at zero; only positive values enter the rigidity sums below.
            stiffnessesX.Add(Mathf.Max(stiffnessAlongX, 0f));
            stiffnessesZ.Add(Mathf.Max(stiffnessAlongZ, 0f));
        }

        if (elementCentroids.Count == 0)
        {
            Debug.LogWarning("No valid structural elements found for the eccentricity calculation.");
            return;
        }

        buildingPlanWidth = maxPlanX - minPlanX;
        buildingPlanDepth = maxPlanZ - minPlanZ;
        Vector2 planCenter = new Vector2((minPlanX + maxPlanX) * 0.5f, (minPlanZ + maxPlanZ) * 0.5f);

        // Slab mass and floor load mass, both placed at the plan center
        float slabMass = Mathf.Max(0f, buildingPlanWidth * buildingPlanDepth) * slabThickness * 2500f;
        // The slab mass above covers a single slab over the plan bounding box, not multiplied by
        // numFloors.
        float floorLoadMass = 0f;
        if (numFloors > 0)
        {
            float gravity = 9.81f;
            // Loads are divided by 9.81 and then by numFloors, so only one floor's share enters
            // the mass.
            float loadMass = (weightFloor + sumLoads) / gravity;
            floorLoadMass = Mathf.Max(0f, loadMass / numFloors);
        }

        float totalMass = elementsMass + slabMass + floorLoadMass;
        if (totalMass <= 0f)
        {
            Debug.LogWarning("Total seismic mass is zero or negative. Eccentricity calculation aborted.");
            return;
        }

        // Slab and floor-load mass sit at the bounding-box center and pull the center of mass
        // toward it.
        Vector2 totalMassMoment = elementsMassMoment + planCenter * (slabMass + floorLoadMass);
        seismicCenterOfMass = totalMassMoment / totalMass;

        float sumStiffnessX = 0f;
        float sumStiffnessXTimesX = 0f;
        float sumStiffnessXTimesZ = 0f;
        float sumStiffnessZ = 0f;
        float sumStiffnessZTimesX = 0f;
        float sumStiffnessZTimesZ = 0f;

        for (int i = 0; i < elementCentroids.Count; i++)
        {
            float stiffnessX = stiffnessesX[i];
            float stiffnessZ = stiffnessesZ[i];
            Vector2 position = elementCentroids[i];

            if (stiffnessX > 0f)
            {
                sumStiffnessX += stiffnessX;
                sumStiffnessXTimesX += stiffnessX * position.x;
                sumStiffnessXTimesZ += stiffnessX * position.y;
            }
            if (stiffnessZ > 0f)
            {
                sumStiffnessZ += stiffnessZ;
                sumStiffnessZTimesX += stiffnessZ * position.x;
                sumStiffnessZTimesZ += stiffnessZ * position.y;
            }
        }

        if (sumStiffnessX > 0f)
        {
            // Stiffness-weighted average of element positions for translation along X.
            centerOfRigidityX = new Vector2(sumStiffnessXTimesX / sumStiffnessX, sumStiffnessXTimesZ / sumStiffnessX);
        }
        else
        {
            // With no stiffness in this direction, the rigidity center equals the center of mass,
            // so that eccentricity comes out as zero.
            centerOfRigidityX = seismicCenterOfMass;
        }

        if (sumStiffnessZ > 0f)
        {
            centerOfRigidityZ = new Vector2(sumStiffnessZTimesX / sumStiffnessZ, sumStiffnessZTimesZ / sumStiffnessZ);
        }
        else
        {
            centerOfRigidityZ = seismicCenterOfMass;
        }

        // X compares x coordinates of the center of mass and the X rigidity center; Z compares z
        // coordinates against the Z rigidity center.
        seismicEccentricityX = Mathf.Abs(seismicCenterOfMass.x - centerOfRigidityX.x);
        seismicEccentricityZ = Mathf.Abs(seismicCenterOfMass.y - centerOfRigidityZ.y);

        // Each offset is divided by the plan extent along the same axis, and becomes zero when
        // that extent is zero.
        float relativeEccentricityX = buildingPlanWidth > 0f ? seismicEccentricityX / buildingPlanWidth : 0f;
        float relativeEccentricityZ = buildingPlanDepth > 0f ? seismicEccentricityZ / buildingPlanDepth : 0f;
        // E.g. 1 m over a 20 m width (0.05) and 1.5 m over a 10 m depth (0.15) give √0.025 ≈
        // 0.158.
        seismicEccentricityIndex = Mathf.Sqrt(relativeEccentricityX * relativeEccentricityX + relativeEccentricityZ * relativeEccentricityZ);
    }
}
