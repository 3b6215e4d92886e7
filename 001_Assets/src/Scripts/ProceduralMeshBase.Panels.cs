/*
 * Builds procedural geometry for a MonoBehaviour that also runs in the editor. Subclasses
 * implement BuildShape, which calls the protected Add* helpers to append vertices, normals,
 * triangle indices and UVs to the shared Vertices, Normals, Triangles and uvs lists. Rebuild ties
 * the steps together: it lazily creates the Mesh, converts rotation into RotationQuaternion, runs
 * BuildShape, copies the lists into the Mesh, assigns it to any MeshFilter and MeshCollider, then
 * empties the lists. Each helper records Vertices.Count before appending, so its indices address
 * only its own vertices, which relies on the lists starting empty. Curved helpers compute rings of
 * points and pass them to strip and grid builders; flat helpers emit triangles directly.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;

[ExecuteInEditMode()]
public abstract partial class ProceduralMeshBase : MonoBehaviour
{
	/// <summary>
	/// Set to false at the end of Rebuild, once the Mesh matches the lists just built.
	/// </summary>
	private bool meshDirty = false;
	/// <summary>
	/// Cached by the first Rebuild that finds a MeshFilter; while none is found, every Rebuild
	/// looks again.
	/// </summary>
	private MeshFilter meshFilter;
	/// <summary>
	/// Created once on the first Rebuild and reused after that; each rebuild clears and refills it,
	/// so the MeshFilter and MeshCollider keep referencing the same Mesh object.
	/// </summary>
	protected Mesh GeneratedMesh;

	public Vector3 pivotOffset = Vector3.zero;
	/// <summary>
	/// Euler angles in degrees, converted into RotationQuaternion at the start of each Rebuild.
	/// </summary>
	public Vector3 rotation = Vector3.zero;
	/// <summary>
	/// Refreshed just before BuildShape runs, so shape code can read the current rotation while
	/// building.
	/// </summary>
	protected Quaternion RotationQuaternion;
	/// <summary>
	/// Each shape implements this to append its geometry through the Add* helpers; it runs after
	/// the quaternion update and before the lists are copied into the Mesh.
	/// </summary>
	protected abstract void BuildShape();

	/// <summary>
	/// Builds an open cylinder, or a slice of one, around the axis cross(axisX, axisY), centered on
	/// center and reaching length/2 each way. It computes a start ring and an end ring of
	/// radialSegments+1 points and passes them, with their centers and the cap flag, to
	/// AddRibbonBetweenCurves. axisX and axisY are used unnormalized in the offsets, so their
	/// lengths scale the radius.
	/// </summary>
	protected void AddTubeSegment(Vector3 center, Vector3 axisX, Vector3 axisY, float length, float radius, int radialSegments, int lengthSegments, bool useAngles, float startAngle, float endAngle, bool generateUVs, bool scaleUVs, Vector2 uvOffset, Vector2 uvScale, bool flipFaces, bool addCaps)
	{
		// A radius under 0.01 adds nothing at all, not even caps.
		if (radius < 0.01f) {
			return;
		}
        Vector3 axis = Vector3.Cross(axisX, axisY).normalized;
        float halfLength = length * 0.5f;
		Vector2[] directions = new Vector2[radialSegments + 1];
		Vector3[] startRing = new Vector3[radialSegments + 1];
		Vector3[] endRing = new Vector3[radialSegments + 1];
		Vector3 startCenter = center - axis * halfLength;
		Vector3 endCenter = center + axis * halfLength;
		// Without useAngles the sweep is a full 360 degrees, and any angles passed in are ignored.
		if (!useAngles)
		{
			startAngle = 0;
			endAngle = 360;
		}
		float startRad = startAngle * Mathf.Deg2Rad;
		float sweepRad = (endAngle - startAngle) * Mathf.Deg2Rad;
		// radialSegments divides the sweep, so it must be at least one; for example, 90 degrees
		// over 3 segments gives 30-degree steps.
		float stepRad = sweepRad / radialSegments;
		// The loop is inclusive and makes radialSegments+1 points; on a full sweep the last point
		// lands on the first, so the strip gets its own seam vertex.
		for (int index = 0; index <= radialSegments; index++)
		{
			float angle = startRad + stepRad * index;
			directions[index].x = Mathf.Sin(angle);
			directions[index].y = Mathf.Cos(angle);
			// Angle 0 points along axisX and 90 degrees along axisY, because the cosine weights
			// axisX and the sine weights axisY; both rings use the same offset, so the radius is
			// constant along the tube.
			Vector3 offset = (axisX * directions[index].y + axisY * directions[index].x) * radius;
			startRing[index] = startCenter + offset;
			endRing[index] = endCenter + offset;
		}
		// Makes the UV scale world-sized: x is multiplied by the arc length sweepRad*radius (180
		// degrees at radius 2 gives about 6.28) and y by the tube length. Vector2 is passed by
		// value, so the caller's vector is unchanged.
		if (scaleUVs)
		{
            uvScale.x *= sweepRad * radius;
            uvScale.y *= length;
		}

		// Reversing both rings reverses the point order around the tube, which flips the winding
		// of the surface built between them; flipFaces is also passed on.
		if (flipFaces)
		{
			startRing = startRing.Reverse().ToArray();
			endRing = endRing.Reverse().ToArray();
		}

		AddRibbonBetweenCurves(startRing, endRing, startCenter, endCenter, lengthSegments, generateUVs, uvOffset, uvScale, flipFaces, addCaps);
	}

	/// <summary>
	/// Builds a frustum-like surface between two rings with separate radii around startCenter and
	/// endCenter, using the same angles for both. The rings and the normalized cross(axisX, axisY)
	/// axis go to AddSweptSurface. Only the sum of the radii is tested, so one radius may be zero
	/// to make a cone; length does not affect the geometry and only scales UVs.
	/// </summary>
	protected void AddEllipticRing(Vector3 startCenter, Vector3 endCenter, Vector3 axisX, Vector3 axisY, float length, float startRadius, float endRadius, int radialSegments, int lengthSegments, bool useAngles, float startAngle, float endAngle, bool generateUVs, bool scaleUVs, Vector2 uvOffset, Vector2 uvScale, bool flipFaces, bool addCaps)
	{
		if (startRadius+endRadius < 0.01f) {
			return;
		}
        Vector3 axis = Vector3.Cross(axisX, axisY).normalized;
		Vector2[] directions = new Vector2[radialSegments + 1];
		Vector3[] startRing = new Vector3[radialSegments + 1];
		Vector3[] endRing = new Vector3[radialSegments + 1];
		if (!useAngles)
		{
			startAngle = 0;
			endAngle = 360;
		}
		float startRad = startAngle * Mathf.Deg2Rad;
		float sweepRad = (endAngle - startAngle) * Mathf.Deg2Rad;
		float stepRad = sweepRad / radialSegments;
		for (int index = 0; index <= radialSegments; index++)
        {
			float angle = startRad + stepRad * index;
			directions[index].x = Mathf.Sin(angle);
            directions[index].y = Mathf.Cos(angle);
            // The same unit-circle direction is scaled by each ring's own radius, so point i of
            // the start ring and point i of the end ring lie on one straight line.
            Vector3 direction = (axisX * directions[index].y + axisY * directions[index].x);
            startRing[index] = startCenter + direction * startRadius;
            endRing[index] = endCenter + direction * endRadius;
		}
		if (scaleUVs)
		{
            // U is scaled by the arc length at the mean radius: radii 1 and 3 over 360 degrees
            // give 2π·2 ≈ 12.57.
            uvScale.x *= sweepRad * (startRadius+endRadius) * 0.5f;
            uvScale.y *= length;
		}

		if (flipFaces)
		{
			startRing = startRing.Reverse().ToArray();
			endRing = endRing.Reverse().ToArray();
		}

		AddSweptSurface(startRing, endRing, startCenter, endCenter, axis, lengthSegments, generateUVs, uvOffset, uvScale, flipFaces, addCaps);
	}

	/// <summary>
	/// Wrapper around AddRoundedSlab with zero UV offset and unit UV scale.
	/// </summary>
	protected void AddGridSurface(Vector3 center, Vector3 axisX, Vector3 axisY, float width, float height, float cornerRadius, int segments, bool generateUVs, bool scaleUVs, bool flipFaces)
	{
        AddRoundedSlab(center, axisX, axisY, width, height, cornerRadius, segments, generateUVs, scaleUVs, Vector2.zero, Vector2.one, flipFaces);
    }

	/// <summary>
	/// A full 360-degree annulus: forwards to AddArc with useAngles off, zero UV offset and unit UV
	/// scale.
	/// </summary>
	protected void AddRingSurface(Vector3 center, Vector3 axisX, Vector3 axisY, float innerRadius, float outerRadius, int radialSegments, int ringSegments, bool generateUVs, bool scaleUVs, bool flipFaces)
	{
		AddArc(center, axisX, axisY, innerRadius, outerRadius, radialSegments, ringSegments, false, 0, 360, generateUVs, scaleUVs, Vector2.zero, Vector2.one, flipFaces);
    }

	/// <summary>
	/// Emits a (columns+1)×(rows+1) lattice of vertices over a four-corner patch with one shared
	/// normal, then two triangles per cell. The edge corner0→corner3 is row 0 and the edge
	/// corner1→corner2 is row rows; columns step along both edges, so the patch can be any
	/// quadrilateral. Vertices are stored column by column, at index startIndex + (rows+1)*column +
	/// row.
	/// </summary>
	protected void AddGrid(Vector3 corner0, Vector3 corner1, Vector3 corner2, Vector3 corner3, Vector3 normal, int columns, int rows, bool generateUVs, Vector2 uvOffset, Vector2 uvScale)
	{
		// The base index is taken before appending, so the indices below address only this patch's
		// vertices.
		int startIndex = Vertices.Count;
		// columns and rows are used as divisors here and below, so both must be at least one.
		Vector3 upperStep = (corner2-corner1) / columns;
		Vector3 lowerStep = (corner3-corner0) / columns;

		if (generateUVs)
		{
			Vector2 uStep = Vector2.right * uvScale.x / columns;
			// V runs downward: row rows (the corner1–corner2 edge) sits at uvOffset.y, and row 0
			// sits at uvOffset.y − uvScale.y.
			Vector2 vStep = Vector2.down * uvScale.y / rows;
			for (int column=0; column<=columns; column++)
			{
				Vector3 upper = corner1 + upperStep * column;
				Vector3 lower = corner0 + lowerStep * column;
				for (int row=0; row<=rows; row++)
				{
					// A linear blend between the two edge points; multiplying a Vector3 by an int
					// converts the int to float, so row/rows is never truncated to zero.
					Vector3 vertex = upper * row / rows + lower * (rows-row) / rows;
					Vertices.Add(vertex);
					Normals.Add(normal);
					uvs.Add(uvOffset + uStep * column + vStep * (rows-row));
				}
			}
		}
		else
		{
			// The same lattice without UV entries, so uvs gains nothing for these vertices.
			for (int column=0; column<=columns; column++)
			{
                Vector3 upper = corner1 + upperStep * column;
                Vector3 lower = corner0 + lowerStep * column;
                for (int row=0; row<=rows; row++)
                {
                    Vector3 vertex = upper * row / rows + lower * (rows-row) / rows;
                    Vertices.Add(vertex);
                    Normals.Add(normal);
                }
			}
		}
		
		for (int column=0; column<columns; column++)
		{
            for (int row=0; row<rows; row++)
            {
				int[] quad = new int[4];
				// Example with rows = 1 and startIndex 0: cell (0,0) uses vertices 0, 1, 3 and 2,
				// giving triangles (0,1,3) and (3,2,0).
				quad[0] = startIndex + (rows + 1) * column + row;
				quad[1] = startIndex + (rows + 1) * column + (row + 1);
				quad[2] = startIndex + (rows + 1) * (column + 1) + (row + 1);
				quad[3] = startIndex + (rows + 1) * (column + 1) + row;
                Triangles.Add(quad[0]);
                Triangles.Add(quad[1]);
                Triangles.Add(quad[2]);
				Triangles.Add(quad[2]);
				Triangles.Add(quad[3]);
				Triangles.Add(quad[0]);
            }
        }
	}

	/// <summary>
	/// Adds one flat-shaded triangle with its own three vertices and UVs chosen by the caller. The
	/// normal follows the right-hand rule on p0→p1 and p0→p2, matching the index order p0, p1, p2;
	/// for a degenerate triangle, normalized gives a zero vector.
	/// </summary>
	protected void AddTriangle3(Vector3 p0, Vector3 p1, Vector3 p2, Vector2 uv0, Vector2 uv1, Vector2 uv2)
	{
		int startIndex = Vertices.Count;
        Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0).normalized;

        Vertices.Add(p0);
        Vertices.Add(p1);
        Vertices.Add(p2);
		uvs.Add(uv0);
        uvs.Add(uv1);
        uvs.Add(uv2);
        Normals.Add(normal);
        Normals.Add(normal);
		Normals.Add(normal);

        Triangles.Add(startIndex);
        Triangles.Add(startIndex + 1);
		Triangles.Add(startIndex + 2);
    }

	/// <summary>
	/// Builds one flat rectangle centered on center, with length along axisY and width along axisX,
	/// facing cross(axisX, axisY). The corners are (−x,−y), (+x,−y), (+x,+y) and (−x,+y), and they
	/// go to AddPlanePatch with the segment counts and UV settings.
	/// </summary>
	protected void AddBeam(Vector3 center, Vector3 axisX, Vector3 axisY, float length, float width, int lengthSegments, int widthSegments, bool generateUVs, bool scaleUVs, Vector2 uvOffset, Vector2 uvScale, bool flipFaces)
	{
		Vector3 normal = Vector3.Cross(axisX, axisY).normalized;
        float halfWidth = width * 0.5f;
        float halfLength = length * 0.5f;

        Vector3 corner0 = center - axisY * halfLength - axisX * halfWidth;
        Vector3 corner1 = center - axisY * halfLength + axisX * halfWidth;
        Vector3 corner2 = center + axisY * halfLength + axisX * halfWidth;
        Vector3 corner3 = center + axisY * halfLength - axisX * halfWidth;

		if (scaleUVs)
		{
            // U is scaled by length and V by width, although in space length runs along axisY and
            // width along axisX.
            uvScale.x *= length;
            uvScale.y *= width;
        }

		// Flipping passes the corners in reverse order with the negated normal, so winding and
		// shading reverse together.
		if (flipFaces)
		{
            AddPlanePatch(corner3, corner2, corner1, corner0, -normal, lengthSegments, widthSegments, generateUVs, uvOffset, uvScale);
        }
		else{
			AddPlanePatch(corner0, corner1, corner2, corner3, normal, lengthSegments, widthSegments, generateUVs, uvOffset, uvScale);
		}
	}

	/// <summary>
	/// Runs the whole build: it creates the Mesh if needed, refreshes RotationQuaternion, lets
	/// BuildShape fill the shared lists, copies the lists into the Mesh and assigns the Mesh to any
	/// MeshFilter and MeshCollider on this GameObject.
	/// </summary>
	public void Rebuild()
	{
        if (GeneratedMesh == null)
        {
            GeneratedMesh = new Mesh();
        }

        // Must run before BuildShape so that shape code sees the current rotation field.
        RotationQuaternion = Quaternion.Euler(rotation);

        BuildShape();

        // Clear drops the previous data. Vertices are set before triangles because Unity checks
        // triangle indices against the vertex count already present.
        GeneratedMesh.Clear();
        GeneratedMesh.SetVertices(Vertices);
        GeneratedMesh.SetNormals(Normals);
        GeneratedMesh.SetTriangles(Triangles, 0);
        GeneratedMesh.SetUVs(0, uvs);

        if (meshFilter == null)
        {
            meshFilter = GetComponent<MeshFilter>();
        }

        if (meshFilter != null)
        {
            meshFilter.sharedMesh = GeneratedMesh;
        }

        // The collider is looked up each time rather than cached, so a collider added later is
        // picked up on the next Rebuild.
        MeshCollider meshCollider = GetComponent<MeshCollider>();
        if (meshCollider != null)
        {
            meshCollider.sharedMesh = GeneratedMesh;
        }

        // Emptying the lists is required: every Add* helper bases its indices on Vertices.Count,
        // so leftover data would offset the next build's triangles and repeat the old geometry.
        Vertices.Clear();
        Triangles.Clear();
        Normals.Clear();
        uvs.Clear();

        meshDirty = false;
    }

	/// <summary>
	/// Forwards to AddBox with zero UV offset and unit UV scale.
	/// </summary>
	protected void AddCylinderSurface(Vector3 center, Vector3 axisX, Vector3 axisY, float width, float height, int widthSegments, int heightSegments, bool generateUVs, bool scaleUVs, bool flipFaces)
	{
        AddBox(center, axisX, axisY, width, height, widthSegments, heightSegments, generateUVs, scaleUVs, Vector2.zero, Vector2.one, flipFaces);
    }

	/// <summary>
	/// Builds a torus, or a slice of one, around center in the axisX–axisY plane. It computes one
	/// tube cross-section of minorSegments+1 directions, places that section at majorSegments+1
	/// ring centers along the major sweep, and passes the ring grid to AddGridFromArrays. Both the
	/// major sweep (startAngle to endAngle) and the tube arc (tubeStartAngle to tubeEndAngle) are
	/// given in degrees and can be partial.
	/// </summary>
	protected void AddTorusSegment(Vector3 center, Vector3 axisX, Vector3 axisY, float majorRadius, float minorRadius, int majorSegments, int minorSegments, bool useAngles, float startAngle, float endAngle, bool generateUVs, bool scaleUVs, Vector2 uvOffset, Vector2 uvScale, bool flipFaces, bool addCaps, float tubeStartAngle, float tubeEndAngle)
	{
		if (minorRadius < 0.01f) {
			return;
		}
        // This tiny bump keeps the later division by majorRadius finite when the caller passes
        // zero.
        majorRadius += 1e-5f;
        Vector3 axis = Vector3.Cross(axisX, axisY).normalized;
        // Shifting by −π/2 sets where tube angles start: tube angle 0 gives direction (−1, 0), the
        // inner side facing center; 90 degrees gives (0, −1), the −axis side; 180 degrees gives
        // (1, 0), the outer side.
        tubeStartAngle = tubeStartAngle * Mathf.Deg2Rad - (0.5f * Mathf.PI);
        tubeEndAngle = tubeEndAngle * Mathf.Deg2Rad - (0.5f * Mathf.PI);
		float tubeStep = (tubeEndAngle - tubeStartAngle) / minorSegments;
		Vector2[] tubeDirections = new Vector2[minorSegments + 1];
		for (int tubeIndex = 0; tubeIndex <= minorSegments; tubeIndex++)
		{
			float tubeAngle = tubeStartAngle + tubeStep * tubeIndex;
			tubeDirections[tubeIndex].x = Mathf.Sin(tubeAngle);
			tubeDirections[tubeIndex].y = -Mathf.Cos(tubeAngle);
		}

        // V is first scaled by the fraction of a full circle the tube covers (0 to 180 degrees
        // gives 0.5), whether or not scaleUVs is set.
        uvScale.y *= (tubeEndAngle - tubeStartAngle) / (2 * Mathf.PI);
		Vector3[] ringCenters = new Vector3[majorSegments + 1];
		Vector3[][] rings = new Vector3[majorSegments + 1][];
		if (!useAngles)
		{
			startAngle = 0;
			endAngle = 360;
		}
		float startRad = startAngle * Mathf.Deg2Rad;
		float sweepRad = (endAngle - startAngle) * Mathf.Deg2Rad;
		float stepRad = sweepRad / majorSegments;
		for (int index = 0; index <= majorSegments; index++)
		{
			float angle = startRad + stepRad * index;
			float sin = Mathf.Sin(angle);
			float cos = Mathf.Cos(angle);
			// Ring centers lie on a circle of majorRadius; with unit, perpendicular axes,
			// (ringCenter − center)/majorRadius is the unit outward direction that the tube's x
			// component uses.
			ringCenters[index] = center + (axisX * cos + axisY * sin) * majorRadius;
			rings[index] = new Vector3[minorSegments + 1];
			for (int tubeIndex = 0; tubeIndex <= minorSegments; tubeIndex++)
			{
				rings[index][tubeIndex] = ringCenters[index] + (axis * tubeDirections[tubeIndex].y + (ringCenters[index] - center) / majorRadius * tubeDirections[tubeIndex].x) * minorRadius;
			}
		}
		if (scaleUVs)
		{
            // U becomes the outer arc length sweepRad*(majorRadius+minorRadius), and V is further
            // multiplied by the tube circumference 2π·minorRadius on top of the earlier fraction.
            uvScale.x *= sweepRad * (majorRadius+minorRadius);
            uvScale.y *= 360 * Mathf.Deg2Rad * minorRadius;
		}

		if (flipFaces)
		{
			// Only the order of rings along the major sweep is reversed; the centers are reversed
			// with them so each center stays paired with its ring.
			rings = rings.Reverse().ToArray();
			ringCenters = ringCenters.Reverse().ToArray();
		}

		AddGridFromArrays(rings, ringCenters, minorSegments, generateUVs, uvOffset, uvScale, flipFaces, addCaps);
	}

	/// <summary>
	/// Builds a flat annulus in the axisX–axisY plane as two parallel point lists, inner and outer
	/// boundary, which AddQuadStrip joins. A sample angle a gives the 2D direction (sin a, −cos a),
	/// which maps to −axisX·cos a + axisY·sin a, so angle 0 points along −axisX. Directions are
	/// stored in units of innerRadius and double as UVs. With clip set, clipStart and clipEnd are
	/// radians, and points are rescaled so that their axisX component matches the inner circle's at
	/// the clip angle.
	/// </summary>
	protected void AddClippedArc(Vector3 center, Vector3 axisX, Vector3 axisY, float innerRadius, float outerRadius, int segments, int ringSegments, bool clip, float clipStart, float clipEnd, bool generateUVs, bool scaleUVs, Vector2 uvOffset, Vector2 uvScale, bool flipFaces, bool keepOuterRadius = false)
	{
		if (innerRadius + outerRadius < 0.01f) {
			return;
		}
        Vector3 normal = Vector3.Cross(axisX, axisY).normalized;

        List<Vector2> innerDirections = new List<Vector2>();
        List<Vector3> innerPoints = new List<Vector3>();
        List<Vector2> outerDirections = new List<Vector2>();
        List<Vector3> outerPoints = new List<Vector3>();

        // One step of the full circle; 36 segments give 10 degrees.
        float stepAngle = 360 * Mathf.Deg2Rad / segments;
		// The outer circle's scale in inner-radius units, used as the outer boundary's multiplier
		// throughout.
		float radiusRatio = outerRadius / innerRadius;
		Vector3 centerOffset = new Vector3(0, 0, 0);
		float uvShift = 0;
		if (clip)
		{
			Vector2 startDirection = new Vector2(Mathf.Sin(clipStart), -Mathf.Cos(clipStart));
			Vector2 endDirection = new Vector2(Mathf.Sin(clipEnd), -Mathf.Cos(clipEnd));
			// The angle where the straight cut through the clipStart point meets the outer circle,
			// found by solving −cos θ · radiusRatio = startDirection.y. The clamp keeps Acos in
			// range when the cut misses the outer circle. Example: inner 1, outer 2 and clipStart
			// 120 degrees give startDirection.y = 0.5 and θ = acos(−0.25) ≈ 104.5 degrees.
			float startOuterAngle = Mathf.Acos(Mathf.Clamp(-startDirection.y / radiusRatio, -1, 1));
			float endOuterAngle = Mathf.Acos(Mathf.Clamp(-endDirection.y / radiusRatio, -1, 1));
			Vector2 startOuterDirection = new Vector2(Mathf.Sin(startOuterAngle), -Mathf.Cos(startOuterAngle));
			Vector2 endOuterDirection = new Vector2(Mathf.Sin(endOuterAngle), -Mathf.Cos(endOuterAngle));
            // clipStart lies in the first half-turn: samples before clipStart fall between the
            // outer circle and the start cut line.
            if (clipStart < 180 * Mathf.Deg2Rad)
            {
				float angle = 0;
				// keepOuterRadius skips the cut region and resumes at the first step after
				// clipStart.
				if (keepOuterRadius) { 
					angle = stepAngle * (Mathf.FloorToInt(clipStart / stepAngle) + 1); 
				}
				else if (startDirection.y > startOuterDirection.y)
				{
                    // When the start cut reaches the outer circle, the strip opens with a
                    // zero-width pair at that crossing, and sampling resumes at the next step; in
                    // the example, 104.5 degrees rounds up to 110 at 10-degree steps.
                    Vector3 radial = axisX * startOuterDirection.y + axisY * startOuterDirection.x;
                    angle = stepAngle * Mathf.CeilToInt(startOuterAngle / stepAngle);

                    innerDirections.Add(startOuterDirection * radiusRatio);
                    innerPoints.Add(center + radial * outerRadius);
                    outerDirections.Add(startOuterDirection * radiusRatio);
                    outerPoints.Add(center + radial * outerRadius);
                }
				// Inner points are pushed onto the start cut line (at 110 degrees, 0.5/0.342 ≈
				// 1.46 inner radii); outer points take the larger of the outer-circle scale and
				// the scale that reaches the clipEnd line.
				for (; angle < clipStart; angle += stepAngle)
				{
                    Vector2 direction = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
                    Vector3 radial = axisX * direction.y + axisY * direction.x;
					float innerScale = startDirection.y / direction.y;
                    float outerScale = endDirection.y / direction.y < radiusRatio ? radiusRatio : endDirection.y / direction.y;

                    innerDirections.Add(direction * innerScale);
                    innerPoints.Add(center + radial * (innerRadius*innerScale));
                    outerDirections.Add(direction * outerScale);
                    outerPoints.Add(center + radial * (innerRadius*outerScale));
                }
				Vector3 startRadial = axisX * startDirection.y + axisY * startDirection.x;
				float startOuterScale = endDirection.y / startDirection.y < radiusRatio || keepOuterRadius ? radiusRatio : endDirection.y / startDirection.y;
                // The exact clipStart point closes the cut edge before the ring continues along
                // the inner circle.
                innerDirections.Add(startDirection);
                innerPoints.Add(center + startRadial * innerRadius);
                outerDirections.Add(startDirection * startOuterScale);
                outerPoints.Add(center + startRadial * (innerRadius*startOuterScale));
				if(clipEnd < 360 * Mathf.Deg2Rad)
				{
					// Samples from here up to where the end cut meets the outer circle keep the
					// inner radius, while their outer points sit on the outer circle or beyond it,
					// on the end cut line.
					if(endOuterAngle > clipStart && !keepOuterRadius)
					{
						for (; angle < endOuterAngle; angle += stepAngle)
						{
							Vector2 direction = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
							Vector3 radial = axisX * direction.y + axisY * direction.x;
							float outerScale = endDirection.y / direction.y < radiusRatio ? radiusRatio : endDirection.y / direction.y;
							innerDirections.Add(direction);
							innerPoints.Add(center + radial * innerRadius);
							outerDirections.Add(direction * outerScale);
							outerPoints.Add(center + radial * (innerRadius * outerScale));
						}
                        Vector3 endOuterRadial = axisX * endOuterDirection.y + axisY * endOuterDirection.x;
                        float endOuterScale = endDirection.y / endOuterDirection.y < radiusRatio ? radiusRatio : endDirection.y / endOuterDirection.y;
                        innerDirections.Add(endOuterDirection);
                        innerPoints.Add(center + endOuterRadial * innerRadius);
                        outerDirections.Add(endOuterDirection * endOuterScale);
                        outerPoints.Add(center + endOuterRadial * (innerRadius * endOuterScale));
                    }
					for (; angle < clipEnd; angle += stepAngle)
					{
                        Vector2 direction = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
                        Vector3 radial = axisX * direction.y + axisY * direction.x;
                        float outerScale = endDirection.y / direction.y < radiusRatio || keepOuterRadius ? radiusRatio : endDirection.y / direction.y;
                        innerDirections.Add(direction);
                        innerPoints.Add(center + radial * innerRadius);
                        outerDirections.Add(direction * outerScale);
                        outerPoints.Add(center + radial * (innerRadius * outerScale));
                    }
                    // The clipEnd point ends the strip: with keepOuterRadius its outer point stays
                    // on the outer circle; otherwise both points of the pair coincide on the inner
                    // circle.
                    Vector3 endRadial = axisX * endDirection.y + axisY * endDirection.x;
					float endScale = keepOuterRadius ? radiusRatio : 1;
                    innerDirections.Add(endDirection);
                    innerPoints.Add(center + endRadial * innerRadius);
                    outerDirections.Add(endDirection * endScale);
                    outerPoints.Add(center + endRadial * (innerRadius * endScale));
				}
				else
				{
					// clipEnd reaches the full turn: samples up to clipEnd keep the plain inner
					// and outer radii.
					for (; angle < clipEnd; angle += stepAngle)
					{
                        Vector2 direction = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
                        Vector3 radial = axisX * direction.y + axisY * direction.x;
                        innerDirections.Add(direction);
                        innerPoints.Add(center + radial * innerRadius);
                        outerDirections.Add(direction * radiusRatio);
                        outerPoints.Add(center + radial * outerRadius);
                    }
                    Vector3 endRadial = axisX * endDirection.y + axisY * endDirection.x;
                    innerDirections.Add(endDirection);
                    innerPoints.Add(center + endRadial * innerRadius);
                    outerDirections.Add(endDirection * radiusRatio);
                    outerPoints.Add(center + endRadial * outerRadius);
					if (!keepOuterRadius)
					{
						for (; angle < endOuterAngle; angle += stepAngle)
						{
							Vector2 direction = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
							Vector3 radial = axisX * direction.y + axisY * direction.x;
							float innerScale = endDirection.y / direction.y;
							innerDirections.Add(direction);
							innerPoints.Add(center + radial * (innerRadius * innerScale));
							outerDirections.Add(direction * radiusRatio);
							outerPoints.Add(center + radial * outerRadius);
						}
						// A closing zero-width pair on the outer circle is added only when the end
						// cut crosses that circle.
						if (endDirection.y < endOuterDirection.y)
						{
							Vector3 endOuterRadial = axisX * endOuterDirection.y + axisY * endOuterDirection.x;
							innerDirections.Add(endOuterDirection * radiusRatio);
							innerPoints.Add(center + endOuterRadial * outerRadius);
							outerDirections.Add(endOuterDirection * radiusRatio);
							outerPoints.Add(center + endOuterRadial * outerRadius);
						}
					}
                }
            }
			else
            {
				// clipStart lies in the second half-turn: sampling begins at the first step after
				// clipStart, and the start point opens the strip, with zero width unless
				// keepOuterRadius holds its outer point on the outer circle.
				float angle = stepAngle * (Mathf.FloorToInt(clipStart / stepAngle) + 1);
				Vector3 startRadial = axisX * startDirection.y + axisY * startDirection.x;
				float startScale = keepOuterRadius ? radiusRatio : 1;
				innerDirections.Add(startDirection);
				innerPoints.Add(center + startRadial * innerRadius);
				outerDirections.Add(startDirection * startScale);
				outerPoints.Add(center + startRadial * (innerRadius*startScale));
				if (clipEnd > startOuterAngle && !keepOuterRadius)
				{
					
					for (; angle < startOuterAngle; angle += stepAngle)
					{
						Vector2 direction = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
						Vector3 radial = axisX * direction.y + axisY * direction.x;
						// Inner points stay on the inner circle until they pass the end cut line,
						// then they are pulled back onto it; outer points follow the start cut
						// line.
						float innerScale = endDirection.y > direction.y ? 1 : endDirection.y / direction.y;
						float outerScale = startDirection.y / direction.y;
						innerDirections.Add(direction);
						innerPoints.Add(center + radial * (innerRadius*innerScale));
						outerDirections.Add(direction * outerScale);
						outerPoints.Add(center + radial * (innerRadius*outerScale));
					}
                    Vector3 startOuterRadial = axisX * startOuterDirection.y + axisY * startOuterDirection.x;
					float startOuterScale = endDirection.y / startOuterDirection.y > -1 ? 1 : endDirection.y / startOuterDirection.y;
					innerDirections.Add(startOuterDirection * startOuterScale);
                    innerPoints.Add(center + startOuterRadial * (innerRadius*startOuterScale));
                    outerDirections.Add(startOuterDirection * radiusRatio);
                    outerPoints.Add(center + startOuterRadial * outerRadius);
                }
				// Outer points lie on the farther of the start cut line and the outer circle.
				for (; angle < clipEnd; angle += stepAngle)
				{
					Vector2 direction = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
					Vector3 radial = axisX * direction.y + axisY * direction.x;
					float innerScale = endDirection.y > direction.y ? 1 : endDirection.y / direction.y;
					float outerScale = startDirection.y / direction.y < radiusRatio || keepOuterRadius ? radiusRatio : startDirection.y / direction.y;
					innerDirections.Add(direction);
					innerPoints.Add(center + radial * (innerRadius*innerScale));
					outerDirections.Add(direction * outerScale);
					outerPoints.Add(center + radial * (innerRadius*outerScale));
				}
                Vector3 endRadial = axisX * endDirection.y + axisY * endDirection.x;
                float endOuterScale = startDirection.y / endDirection.y < radiusRatio || keepOuterRadius ? radiusRatio : startDirection.y / endDirection.y;
                innerDirections.Add(endDirection);
                innerPoints.Add(center + endRadial * innerRadius);
                outerDirections.Add(endDirection * endOuterScale);
                outerPoints.Add(center + endRadial * (innerRadius*endOuterScale));
				if (!keepOuterRadius)
				{
					for (; angle < endOuterAngle; angle += stepAngle)
					{
                        Vector2 direction = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
                        Vector3 radial = axisX * direction.y + axisY * direction.x;
						float innerScale = endDirection.y > direction.y ? 1 : endDirection.y / direction.y;
                        float outerScale = startDirection.y / direction.y < radiusRatio ? radiusRatio : startDirection.y / direction.y;
                        innerDirections.Add(direction);
                        innerPoints.Add(center + radial * (innerRadius*innerScale));
                        outerDirections.Add(direction * outerScale);
                        outerPoints.Add(center + radial * (innerRadius*outerScale));
                    }
					if(endDirection.y < endOuterDirection.y)
					{
                        Vector3 endOuterRadial = axisX * endOuterDirection.y + axisY * endOuterDirection.x;
                        innerDirections.Add(endOuterDirection * radiusRatio);
                        innerPoints.Add(center + endOuterRadial * outerRadius);
                        outerDirections.Add(endOuterDirection * radiusRatio);
                        outerPoints.Add(center + endOuterRadial * outerRadius);
                    }
                }
            }
        }
        else
        {
            // Without clipping: segments+1 samples over the full circle, with the last one
            // repeating the first so the strip closes on its own seam.
            for (int index = 0; index <= segments; index++)
            {
                Vector2 direction = new Vector2(Mathf.Sin(stepAngle * index), -Mathf.Cos(stepAngle * index));
                Vector3 radial = axisX * direction.y + axisY * direction.x;
                innerDirections.Add(direction);
                innerPoints.Add(center + radial * innerRadius);
                outerDirections.Add(direction * radiusRatio);
                outerPoints.Add(center + radial * outerRadius);
            }
        }

		// UVs are the stored 2D directions, so texture coordinates are planar positions in
		// inner-radius units, centered on the ring's center; both arrays are null when UVs are
		// off.
		Vector2[] innerUVs = generateUVs ? innerDirections.ToArray() : null;
		Vector2[] outerUVs = generateUVs ? outerDirections.ToArray() : null;

		if (scaleUVs)
		{
            // Multiplying by the inner circumference 2π·innerRadius makes one UV unit span that
            // length.
            uvScale *= innerRadius * (2 * Mathf.PI);
        }

		// Flipping reverses both boundary lists and their UVs in step, so the pairs stay matched,
		// and negates the normal.
		if(flipFaces)
		{
            normal = -normal;
            innerPoints.Reverse();
			outerPoints.Reverse();
			if(innerUVs != null)
			{
				innerUVs = innerUVs.Reverse().ToArray();
			    outerUVs = outerUVs.Reverse().ToArray();
			}       
        }

		// AddQuadStrip receives the negated normal, so unflipped arcs pass −cross(axisX, axisY)
		// and flipped ones pass +cross(axisX, axisY).
		AddQuadStrip(innerPoints.ToArray(), outerPoints.ToArray(), innerUVs, outerUVs, center + centerOffset, -normal, ringSegments, uvOffset, uvScale, uvShift);
	}

	/// <summary>
	/// Same torus construction as AddTorusSegment, also with angles in degrees, except that the
	/// cut-off for a vanishing tube is 0.0001 instead of 0.01, so thinner tubes are still built.
	/// </summary>
	protected void AddTorusSegmentDegrees(Vector3 center, Vector3 axisX, Vector3 axisY, float majorRadius, float minorRadius, int majorSegments, int minorSegments, bool useAngles, float startAngle, float endAngle, bool generateUVs, bool scaleUVs, Vector2 uvOffset, Vector2 uvScale, bool flipFaces, bool addCaps, float tubeStartAngle, float tubeEndAngle){
		if(minorRadius < 0.0001f){
			return;
		}

		majorRadius += 1e-5f;

        Vector3 axis = Vector3.Cross(axisX, axisY).normalized;

        tubeStartAngle = tubeStartAngle * Mathf.Deg2Rad - (0.5f * Mathf.PI);
        tubeEndAngle = tubeEndAngle * Mathf.Deg2Rad - (0.5f * Mathf.PI);
        float tubeStep = (tubeEndAngle - tubeStartAngle) / minorSegments;
        Vector2[] tubeDirections = new Vector2[minorSegments + 1];
        for (int tubeIndex = 0; tubeIndex <= minorSegments; tubeIndex++)
        {
            float tubeAngle = tubeStartAngle + tubeStep * tubeIndex;
            tubeDirections[tubeIndex].x = Mathf.Sin(tubeAngle);
            tubeDirections[tubeIndex].y = -Mathf.Cos(tubeAngle);
        }

        uvScale.y *= (tubeEndAngle - tubeStartAngle) / (2 * Mathf.PI);

        Vector3[] ringCenters = new Vector3[majorSegments + 1];
        Vector3[][] rings = new Vector3[majorSegments + 1][];
        if (!useAngles)
        {
            startAngle = 0;
            endAngle = 360;
        }
        float startRad = startAngle * Mathf.Deg2Rad;
        float sweepRad = (endAngle - startAngle) * Mathf.Deg2Rad;
        float stepRad = sweepRad / majorSegments;
        for (int index = 0; index <= majorSegments; index++)
        {
            float angle = startRad + stepRad * index;
            float sin = Mathf.Sin(angle);
            float cos = Mathf.Cos(angle);
            ringCenters[index] = center + (axisX * cos + axisY * sin) * majorRadius;
            rings[index] = new Vector3[minorSegments + 1];
            for (int tubeIndex = 0; tubeIndex <= minorSegments; tubeIndex++)
            {
                rings[index][tubeIndex] = ringCenters[index] + (axis * tubeDirections[tubeIndex].y + (ringCenters[index] - center) / majorRadius * tubeDirections[tubeIndex].x) * minorRadius;
            }
        }
        if (scaleUVs)
        {
            uvScale.x *= sweepRad * (majorRadius+minorRadius);
            uvScale.y *= 360 * Mathf.Deg2Rad * minorRadius;
        }

        if(flipFaces)
        {
            rings = rings.Reverse().ToArray();
            ringCenters = ringCenters.Reverse().ToArray();
        }

        AddGridFromArrays(rings, ringCenters, minorSegments, generateUVs, uvOffset, uvScale, flipFaces, addCaps);
	}

    /// <summary>
    /// Builds a flat trapezoid facing cross(axisX, axisY). The bottom edge, bottomWidth wide, lies
    /// at −axisX·height/2 and the top edge, topWidth wide, at +axisX·height/2; both spread along
    /// axisY, and the top is moved by shift along axisY. The corners go to AddGrid with
    /// widthSegments as columns across the width and heightSegments as rows from bottom to top.
    /// </summary>
    protected void AddSlantedPanel(Vector3 center, Vector3 axisX, Vector3 axisY, float bottomWidth, float topWidth, float height, float shift, int widthSegments, int heightSegments, bool generateUVs, bool scaleUVs, Vector2 uvOffset, Vector2 uvScale, bool flipFaces)
    {
		Vector3 normal = Vector3.Cross(axisX, axisY).normalized;
		float halfHeight = height * 0.5f;
        // The edges hold negative half-widths, so −bottomEdge is the +axisY end of the bottom
        // edge.
        float bottomEdge = bottomWidth * -0.5f;
        float topEdge = topWidth * -0.5f;

		// centering is subtracted from every corner's axisY position, moving the whole panel along
		// axisY. Example: bottom 4, top 2 and shift 0 give edges −2 and −1; since −1 > −2,
		// centering = (−1 + 2)·0.5 = 0.5.
		float centering = 0;

		if (bottomWidth > topWidth)
		{
			if (shift + topEdge > bottomEdge)
			{
				centering = (shift + topEdge - bottomEdge) * 0.5f;
			}
			else if (shift - topEdge < -bottomEdge)
			{
				centering = (shift - topEdge + bottomEdge) * 0.5f;
			}
		}
		else
		{
			if (shift + bottomEdge > topEdge)
			{
				centering = (shift + bottomEdge - topEdge) * 0.5f;
			}
			else if (shift - bottomEdge < -topEdge)
			{
				centering = (shift - bottomEdge + topEdge) * 0.5f;
			}
		}

        Vector3 corner0 = center + axisY * (-bottomEdge-centering) - axisX * halfHeight;
        Vector3 corner1 = center + axisY * (-topEdge + shift-centering) + axisX * halfHeight;
        Vector3 corner2 = center + axisY * (topEdge + shift-centering) + axisX * halfHeight;
        Vector3 corner3 = center + axisY * (bottomEdge-centering) - axisX * halfHeight;

		// U is scaled by the mean width and V by the height.
		if (scaleUVs)
		{
            uvScale.x *= (bottomWidth+topWidth) * 0.5f;
            uvScale.y *= height;
		}

		// Reversing the corner order keeps the bottom edge as row 0 but runs the columns the other
		// way, reversing the winding to match the negated normal.
		if (flipFaces)
		{
			AddGrid(corner3, corner2, corner1, corner0, -normal, widthSegments, heightSegments, generateUVs, uvOffset, uvScale);
		}
		else{
			AddGrid(corner0, corner1, corner2, corner3, normal, widthSegments, heightSegments, generateUVs, uvOffset, uvScale);
		}
    }

	/// <summary>
	/// Destroys the Mesh created in Rebuild, if one exists.
	/// </summary>
	private void DestroyGeneratedMesh()
	{
        if (GeneratedMesh != null)
        {
            Destroy(GeneratedMesh);
        }
    }

	/// <summary>
	/// Fills a triangle from apex to the base edge baseStart→baseEnd with one shared normal. For
	/// each of the columns+1 base points, it lays rows+1 vertices from the apex (row 0) to the base
	/// (row rows). Every column repeats the apex vertex, so each column has its own UV at the tip.
	/// </summary>
	protected void AddPatch(Vector3 baseStart, Vector3 apex, Vector3 baseEnd, Vector3 normal, int columns, int rows, bool generateUVs, Vector2 uvOffset, Vector2 uvScale)
	{
		int startIndex = Vertices.Count;
        Vector3 baseStep = (baseEnd-baseStart) / columns;
		
        if (generateUVs)
        {
            Vector2 uStep = Vector2.right * uvScale.x / columns;
            Vector2 vStep = Vector2.down * uvScale.y / rows;
            for (int column = 0; column <= columns; column++)
            {
                Vector3 basePoint = baseStart+baseStep * column;
                for (int row = 0; row <= rows; row++)
                {
                    Vector3 vertex = apex * (rows-row) / rows + basePoint * row / rows;
                    Vertices.Add(vertex);
                    Normals.Add(normal);
                    // U steps across the base and V drops by uvScale.y/rows per row, so the apex
                    // sits at uvOffset.y.
                    uvs.Add(uvOffset + uStep * column + vStep * row);
                }
            }
        }
        else
        {
            for (int column = 0; column <= columns; column++)
            {
                Vector3 basePoint = baseStart + baseStep * column;
                for (int row = 0; row <= rows; row++)
                {
                    Vector3 vertex = apex * (rows-row) / rows + basePoint * row / rows;
                    Vertices.Add(vertex);
					Normals.Add(normal);
                }
            }
        }
		// Row 0 of neighbouring columns is the same apex position, so the top cell is a single
		// triangle and each cell below gets two. Example with rows 2: column 0 emits (4,1,0), then
		// cell row 1 as (1,4,5) and (5,2,1).
		for(int column = 0; column < columns; column++)
		{
			Triangles.Add(startIndex + (rows + 1) * (column+1) + 1);
			Triangles.Add(startIndex + (rows + 1) * column + 1);
			Triangles.Add(startIndex + (rows + 1) * column);       
			for (int row = 1; row < rows; row++)
			{
				Triangles.Add(startIndex + (rows + 1) * column + row);
				Triangles.Add(startIndex + (rows + 1) * (column + 1) + row);
				Triangles.Add(startIndex + (rows + 1) * (column+1) + (row + 1));
				Triangles.Add(startIndex + (rows + 1) * (column+1) + (row + 1));
				Triangles.Add(startIndex + (rows + 1)  * column + (row + 1));
				Triangles.Add(startIndex + (rows + 1) * column + row);
			}
		}
    }

	/// <summary>
	/// Adds one flat quad from four vertices of its own as triangles (p0,p1,p2) and (p2,p3,p0),
	/// with no UVs. The normal is the cross product of the diagonals p0→p2 and p1→p3, which gives
	/// one shared direction even when the four points are not coplanar.
	/// </summary>
	protected void AddQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
	{
		int startIndex = Vertices.Count;
		Vector3 normal = Vector3.Cross(p2 - p0, p3 - p1).normalized;

		Vertices.Add(p0);
		Vertices.Add(p1);
		Vertices.Add(p2);
		Vertices.Add(p3);
		Normals.Add(normal);
		Normals.Add(normal);
		Normals.Add(normal);
		Normals.Add(normal);

		int[] quad = new int[4];
		quad[0] = startIndex;
		quad[1] = startIndex + 1;
		quad[2] = startIndex + 2;
		quad[3] = startIndex + 3;

		Triangles.Add(quad[0]);
		Triangles.Add(quad[1]);
		Triangles.Add(quad[2]);
		Triangles.Add(quad[2]);
		Triangles.Add(quad[3]);
		Triangles.Add(quad[0]);

	}
}
