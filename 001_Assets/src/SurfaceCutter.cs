/*
 * Lets the user outline polygons in the scene with mouse clicks and turn them into extruded
 * ProBuilder plates or load areas, or cut holes out of existing plates. Update runs four handlers
 * every frame, and each acts only while its panel is active and its toggle is on. A left click
 * adds a small "BasePoint" sphere to the shared anchorPoints list, and from the third anchor on
 * TriangulateAnchors redraws a flat "MapMesh" preview. Return builds the final mesh, removes the
 * preview and anchors, and clears the list. Holes come from extruding a cutter shape and
 * subtracting it from the clicked plate in SubtractMeshes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.ProBuilder;
using UnityEngine.ProBuilder.MeshOperations;
using UnityEngine.UI;
using Math = System.Math;
using Random = UnityEngine.Random;

public class SurfaceCutter : MonoBehaviour
{
	public UnityEngine.GameObject PlanePanel;

	/// <summary>
	/// Preview height for TriangulateAnchors, typed in thousandths of a scene unit.
	/// </summary>
	public TMP_InputField Hlevel;

	public TMP_Dropdown ThicknessDropdown;

	public Material PlaneAnchorMat;

	public Material PlaneMatEdit;

	public Material PlaneMat;

	public Toggle PlaneOnOff;
	/// <summary>
	/// Plate thickness in thousandths, read by BuildPlaneFromAnchors, HandlePlaneCut and
	/// CutRectHoleFromFace.
	/// </summary>
	public TMP_InputField hplit;

	public UnityEngine.GameObject HolePlanePanel;
	public Toggle HoleOnOff;
	public Toggle HoleOnOff2;
	/// <summary>
	/// Side lengths of the rectangular hole along X (Ahole) and Z (Bhole), in thousandths.
	/// </summary>
	public TMP_InputField Ahole;

	public TMP_InputField Bhole;
	public TMP_InputField hplit2;

	public UnityEngine.GameObject PipePanel;
	public Toggle LoadAreaOnOff;


	/// <summary>
	/// Numeric value that is parsed and placed in the load area's object name.
	/// </summary>
	public TMP_InputField Load;

	/// <summary>
	/// Anchors clicked so far in the current outline; every handler adds to and clears this same
	/// list, so two modes left on at once feed one outline.
	/// </summary>
	private List<UnityEngine.GameObject> anchorPoints;

	/// <summary>
	/// Result of the last raycast against a plate; HandleHolePointAnchors reads it again on Return
	/// to find the plate to cut.
	/// </summary>
	private RaycastHit hit;

	/// <summary>
	/// Last parsed thickness; it keeps its old value when neither panel is active.
	/// </summary>
	private float thickness;

	/// <summary>
	/// Written only by SubtractMeshes to test whether the two objects' bounds overlap.
	/// </summary>
	private Collider firstCollider;

	private Collider secondCollider;

	/// <summary>
	/// Inverts the toggle: num is always 1 or 2, so this acts as isOn = !isOn. Setting isOn raises
	/// the toggle's onValueChanged listeners.
	/// </summary>
	public void OnEditPlane()
	{
		int num = 0;
		if (PlaneOnOff.isOn)
		{
			num = 1;
		}
		if (!PlaneOnOff.isOn)
		{
			num = 2;
		}
		if (num == 1)
		{
			PlaneOnOff.isOn = false;
		}
		if (num == 2)
		{
			PlaneOnOff.isOn = true;
		}
	}

	public void OnEditHolePlane()
	{
		int num = 0;
		if (HoleOnOff.isOn)
		{
			num = 1;
		}
		if (!HoleOnOff.isOn)
		{
			num = 2;
		}
		if (num == 1)
		{
			HoleOnOff.isOn = false;
		}
		if (num == 2)
		{
			HoleOnOff.isOn = true;
		}
	}

	public void OnEditHolePlane2()
	{
		int num = 0;
		if (HoleOnOff2.isOn)
		{
			num = 1;
		}
		if (!HoleOnOff2.isOn)
		{
			num = 2;
		}
		if (num == 1)
		{
			HoleOnOff2.isOn = false;
		}
		if (num == 2)
		{
			HoleOnOff2.isOn = true;
		}
	}

	public void OnEditLoadArea()
	{
		int num = 0;
		if (LoadAreaOnOff.isOn)
		{
			num = 1;
		}
		if (!LoadAreaOnOff.isOn)
		{
			num = 2;
		}
		if (num == 1)
		{
			LoadAreaOnOff.isOn = false;
		}
		if (num == 2)
		{
			LoadAreaOnOff.isOn = true;
		}
	}

	/// <summary>
	/// Load.text goes through Convert.ToSingle, so non-numeric text throws before any object is
	/// created. Each anchor is rounded to two decimals (1.236 becomes 1.24) and the polygon is
	/// extruded by a fixed -0.05 on layer 16.
	/// </summary>
	public UnityEngine.GameObject CreateLoadPolygonAlt()
	{
		float num = Convert.ToSingle(Load.text.Trim());
		UnityEngine.GameObject gameObject = new UnityEngine.GameObject("LoadArea" + num.ToString());
		List<Vector3> list = new List<Vector3>();
		foreach (UnityEngine.GameObject item in anchorPoints)
		{
			list.Add(new Vector3((float)Math.Round(item.transform.position.x, 2), (float)Math.Round(item.transform.position.y, 2), (float)Math.Round(item.transform.position.z, 2)));
		}
		AppendElements.CreateShapeFromPolygon(gameObject.AddComponent<ProBuilderMesh>(), list, -0.05f, false);
		gameObject.AddComponent<MeshCollider>();
		gameObject.GetComponent<MeshRenderer>().material = PlaneMat;
		gameObject.layer = 16;
		return gameObject;
	}

	/// <summary>
	/// The caller destroys a afterwards, so a's first child is moved onto the result first; a must
	/// have at least one child or GetChild throws. If the collider bounds do not overlap, no
	/// subtraction runs and the result holds only an empty MeshCollider. Random.Range with ints
	/// excludes its upper bound, so the suffix is 1 to 9998.
	/// </summary>
	private UnityEngine.GameObject SubtractMeshes(UnityEngine.GameObject a, UnityEngine.GameObject b)
	{
		firstCollider = a.GetComponent<Collider>();
		secondCollider = b.GetComponent<Collider>();
		UnityEngine.GameObject gameObject = new UnityEngine.GameObject(Localization.StringTable.pm() + DateTime.Now.ToString(Localization.StringTable.no()) + Random.Range(1, 9999).ToString());
		gameObject.layer = 11;
		a.transform.GetChild(0).SetParent(gameObject.transform);
		if (firstCollider.bounds.Intersects(secondCollider.bounds))
		{
			CsgMeshConverter result = MeshOperator.Subtract(a, b);
			gameObject.AddComponent<MeshFilter>().sharedMesh = result.Mesh;
			gameObject.AddComponent<MeshRenderer>().sharedMaterials = result.Materials.ToArray();
		}
		gameObject.AddComponent<MeshCollider>();
		return gameObject;
	}

	public UnityEngine.GameObject BuildPlaneFromAnchors(List<UnityEngine.GameObject> AnchorPoints)
	{
		// The prefix from pm() lets the raycasts in HandleHolePointAnchors and CutRectHoleFromFace
		// recognise this plate later.
		UnityEngine.GameObject gameObject = new UnityEngine.GameObject(Localization.StringTable.pm() + DateTime.Now.ToString(Localization.StringTable.no()) + Random.Range(1, 9999).ToString());
		List<Vector3> list = new List<Vector3>();
		foreach (UnityEngine.GameObject AnchorPoint in AnchorPoints)
		{
			list.Add(new Vector3((float)Math.Round(AnchorPoint.transform.position.x, 2), (float)Math.Round(AnchorPoint.transform.position.y, 2), (float)Math.Round(AnchorPoint.transform.position.z, 2)));
		}
		ProBuilderMesh proBuilderMesh = gameObject.AddComponent<ProBuilderMesh>();
		if (HolePlanePanel.activeInHierarchy)
		{
			// Thickness text is in thousandths: "200" gives 0.2, and the shape is extruded by -0.2
			// from the anchor outline.
			thickness = Convert.ToSingle(hplit.text.Trim()) / 1000f;
		}
		if (PlanePanel.activeInHierarchy)
		{
			thickness = Convert.ToSingle(hplit.text.Trim()) / 1000f;
		}
		AppendElements.CreateShapeFromPolygon(proBuilderMesh, list, 0f - thickness, false);
		gameObject.AddComponent<MeshCollider>();
		gameObject.GetComponent<MeshRenderer>().material = PlaneMat;
		gameObject.layer = 11;
		return gameObject;
	}

	/// <summary>
	/// Anchors are placed on the surface of a clicked plate, and Return subtracts the outlined
	/// plate from that plate.
	/// </summary>
	public void HandleHolePointAnchors()
	{
		if (HolePlanePanel.activeInHierarchy && HoleOnOff.isOn)
		{
			if (Input.GetMouseButtonDown(0))
			{
				Ray ray = Camera.main.GetComponent<Camera>().ScreenPointToRay(Input.mousePosition);
				int mask = LayerMask.GetMask("PlaneMap");
				// Only hits on the PlaneMap layer whose name is longer than 12 characters and
				// starts with the plate prefix count; the length test keeps Substring from
				// throwing.
				if (Physics.Raycast(ray, out hit, 1000f, mask) && hit.transform.name.Length > 12 && hit.transform.gameObject.name.Substring(0, 12) == Localization.StringTable.pm())
				{
					Vector3 point = hit.point;
					UnityEngine.GameObject gameObject = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Sphere);
					gameObject.name = "BasePoint";
					gameObject.transform.position = point;
					gameObject.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
					gameObject.GetComponent<Renderer>().material = PlaneAnchorMat;
					gameObject.AddComponent<MeshCollider>();
					gameObject.layer = 0;
					anchorPoints.Add(gameObject);
				}
				// The preview is rebuilt even on a click that misses, so the anchors must already
				// form a polygon.
				if (anchorPoints.Count > 2)
				{
					TriangulateAnchors(anchorPoints);
				}
			}
			if (Input.GetKey(KeyCode.Return))
			{
				// Turning the toggle off first makes the outer guard fail next frame, so holding
				// Return does not run the build again.
				HoleOnOff.isOn = false;
				UnityEngine.GameObject gameObject2 = BuildPlaneFromAnchors(anchorPoints);
				UnityEngine.GameObject gameObject4 = null;
				// hit keeps the plate from the last successful click; fewer than three anchors
				// skips the cut and the plate is left as it was.
				if (anchorPoints.Count > 2 && hit.transform != null)
				{
					gameObject4 = SubtractMeshes(hit.transform.gameObject, gameObject2);
					UnityEngine.Object.Destroy(hit.transform.gameObject);
				}
				UnityEngine.Object.Destroy(gameObject2);
				UnityEngine.GameObject[] array = UnityEngine.GameObject.FindObjectsByType<UnityEngine.GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
				foreach (UnityEngine.GameObject gameObject3 in array)
				{
					// Loose "PlainLayer-[0]" objects whose parent name does not begin with the
					// plate prefix are moved under the new cut plate.
					if (gameObject4 != null && gameObject3.name == "PlainLayer-[0]" && gameObject3.transform.parent.name.Length > 11 && gameObject3.transform.parent.name.Substring(0, 12) != Localization.StringTable.pm())
					{
						gameObject3.transform.SetParent(gameObject4.transform);
					}
				}
				UnityEngine.GameObject[] array2 = UnityEngine.GameObject.FindObjectsByType<UnityEngine.GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
				// Removes the preview and every anchor sphere in the scene, not only those in
				// anchorPoints.
				foreach (UnityEngine.GameObject mapMesh in array2)
				{
					if (mapMesh.name == "MapMesh")
					{
						UnityEngine.Object.Destroy(mapMesh);
					}
					if (mapMesh.name == "BasePoint")
					{
						UnityEngine.Object.Destroy(mapMesh);
					}
				}
				if (anchorPoints.Count < 3)
				{
					UnityEngine.Object.Destroy(gameObject2);
				}
				anchorPoints.Clear();
			}
		}
	}

	/// <summary>
	/// Anchors come from where the mouse ray crosses the horizontal plane y = 0 and are lifted to y
	/// = 0.05.
	/// </summary>
	public void HandleLoadAreaCut()
	{
		if (PipePanel.activeInHierarchy && LoadAreaOnOff.isOn)
		{
			if (Input.GetMouseButtonDown(0))
			{
				Plane plane = new Plane(Vector3.up, 0f);
				if (plane.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var enter))
				{
					Vector3 point = Camera.main.ScreenPointToRay(Input.mousePosition).GetPoint(enter);
					UnityEngine.GameObject gameObject = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Sphere);
					gameObject.name = "BasePoint";
					gameObject.transform.position = new Vector3(point.x, 0.05f, point.z);
					gameObject.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
					gameObject.GetComponent<Renderer>().material = PlaneAnchorMat;
					gameObject.AddComponent<MeshCollider>();
					gameObject.layer = 0;
					anchorPoints.Add(gameObject);
				}
				if (anchorPoints.Count > 2)
				{
					TriangulateAnchors(anchorPoints);
				}
			}
			if (Input.GetKey(KeyCode.Return))
			{
				LoadAreaOnOff.isOn = false;
				UnityEngine.GameObject a = CreateLoadPolygonAlt();
				UnityEngine.GameObject[] array = UnityEngine.GameObject.FindObjectsByType<UnityEngine.GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
				foreach (UnityEngine.GameObject gameObject2 in array)
				{
					// Loose "PlainLayer-[0]" objects are reparented under the new load area, on
					// the same rule as the hole cut.
					if (gameObject2.name == "PlainLayer-[0]" && gameObject2.transform.parent.name.Length > 11 && gameObject2.transform.parent.name.Substring(0, 12) != Localization.StringTable.pm())
					{
						gameObject2.transform.SetParent(a.transform);
					}
				}
				UnityEngine.GameObject[] array2 = UnityEngine.GameObject.FindObjectsByType<UnityEngine.GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
				foreach (UnityEngine.GameObject mapMesh in array2)
				{
					if (mapMesh.name == "MapMesh")
					{
						UnityEngine.Object.Destroy(mapMesh);
					}
					if (mapMesh.name == "BasePoint")
					{
						UnityEngine.Object.Destroy(mapMesh);
					}
				}
				anchorPoints.Clear();
			}
		}
	}

	public void HandlePlaneCut()
	{
		if (PlanePanel.activeInHierarchy && PlaneOnOff.isOn)
		{
			// The dropdown entry is in thousandths: "300" gives 0.3, the height at which this
			// mode's anchors are placed.
			float num = Convert.ToSingle(ThicknessDropdown.options[ThicknessDropdown.value].text.Trim()) / 1000f;
			if (Input.GetMouseButtonDown(0))
			{
				Plane plane = new Plane(Vector3.up, 0f);
				if (plane.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var enter))
				{
					Vector3 point = Camera.main.ScreenPointToRay(Input.mousePosition).GetPoint(enter);
					UnityEngine.GameObject gameObject = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Sphere);
					gameObject.name = "BasePoint";
					gameObject.transform.position = new Vector3(point.x, num, point.z);
					gameObject.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
					gameObject.GetComponent<Renderer>().material = PlaneAnchorMat;
					gameObject.AddComponent<MeshCollider>();
					gameObject.layer = 0;
					anchorPoints.Add(gameObject);
				}
				if (anchorPoints.Count > 2)
				{
					TriangulateAnchors(anchorPoints);
				}
			}
			if (Input.GetKey(KeyCode.Return))
			{
				PlaneOnOff.isOn = false;
				// The plate is built before the anchors are destroyed, and Unity's Destroy only
				// takes effect at the end of the frame.
				UnityEngine.GameObject a = BuildPlaneFromAnchors(anchorPoints);
				UnityEngine.GameObject gameObject2 = new UnityEngine.GameObject();
				gameObject2.transform.parent = a.transform;
				float num2 = Convert.ToSingle(hplit.text.Trim()) / 1000f;
				// The child's name records the level, the thickness and each anchor's X and Z in
				// thousandths, separated by qp(). With level 0.3, thickness 0.2 and one anchor at
				// x 1.25, z 2.5, the tail reads 300, 200, 1250, 2500, each followed by the
				// separator.
				gameObject2.name = a.name + Localization.StringTable.qp() + Math.Round((double)(num * 1000f)).ToString() + Localization.StringTable.qp() + Math.Round((double)(num2 * 1000f)).ToString() + Localization.StringTable.qp();
				foreach (UnityEngine.GameObject item in anchorPoints)
				{
					gameObject2.name = gameObject2.name + Math.Round((double)(item.transform.position.x * 1000f)).ToString() + Localization.StringTable.qp() + Math.Round((double)(item.transform.position.z * 1000f)).ToString() + Localization.StringTable.qp();
				}
				UnityEngine.GameObject[] array = UnityEngine.GameObject.FindObjectsByType<UnityEngine.GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
				foreach (UnityEngine.GameObject mapMesh in array)
				{
					if (mapMesh.name == "MapMesh")
					{
						UnityEngine.Object.Destroy(mapMesh);
					}
					if (mapMesh.name == "BasePoint")
					{
						UnityEngine.Object.Destroy(mapMesh);
					}
					// In this mode every "PlainLayer-[0]" object is deleted rather than
					// reparented.
					if (mapMesh.name == "PlainLayer-[0]")
					{
						UnityEngine.Object.Destroy(mapMesh);
					}
				}
				// Fewer than three anchors cannot outline an area, so the plate just built is
				// discarded.
				if (anchorPoints.Count < 3)
				{
					UnityEngine.Object.Destroy(a);
				}
				anchorPoints.Clear();
			}
		}
	}

	/// <summary>
	/// Draws the outline as a flat preview at the Hlevel height, ignoring each anchor's own Y.
	/// </summary>
	public void TriangulateAnchors(List<UnityEngine.GameObject> AnchorPoints)
	{
		float num = Convert.ToSingle(Hlevel.text.Trim()) / 1000f;
		UnityEngine.GameObject[] array = UnityEngine.GameObject.FindObjectsByType<UnityEngine.GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
		foreach (UnityEngine.GameObject gameObject in array)
		{
			if (gameObject.name == "MapMesh")
			{
				UnityEngine.Object.Destroy(gameObject);
			}
		}
		// The outline is projected onto XZ: PointF.X holds world x and PointF.Y holds world z, and
		// the loop below maps them back.
		System.Drawing.PointF[] array2 = new System.Drawing.PointF[AnchorPoints.Count];
		for (int j = 0; j < AnchorPoints.Count; j++)
		{
			array2[j].X = AnchorPoints[j].transform.position.x;
			array2[j].Y = AnchorPoints[j].transform.position.z;
		}
		Triangulator triangulator = new Triangulator(array2);
		// The triangulator works with a clockwise polygon, so the order of the clicks does not
		// matter.
		triangulator.MakeClockwise();
		UnityEngine.GameObject gameObject2 = new UnityEngine.GameObject("MapMesh");
		List<Triangle> list2 = triangulator.Triangulate();
		for (int k = 0; k < list2.Count; k++)
		{
			Vector3[] vertices = new Vector3[3]
			{
				new Vector3(list2[k].Points[0].X, num, list2[k].Points[0].Y),
				new Vector3(list2[k].Points[1].X, num, list2[k].Points[1].Y),
				new Vector3(list2[k].Points[2].X, num, list2[k].Points[2].Y)
			};
			// Each triangle gets its own GameObject and mesh. The indices reverse the order the
			// triangulator returns, which sets the side the face normal points to.
			int[] triangles = new int[3] { 2, 1, 0 };
			UnityEngine.Mesh mesh = new UnityEngine.Mesh();
			mesh.vertices = vertices;
			mesh.triangles = triangles;
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			UnityEngine.GameObject gameObject3 = new UnityEngine.GameObject("meshy ");
			MeshRenderer obj = gameObject3.AddComponent<MeshRenderer>();
			UnityEngine.Material material = PlaneMatEdit;
			obj.material = material;
			gameObject3.AddComponent<MeshCollider>().sharedMesh = mesh;
			Renderer component = gameObject3.GetComponent<Renderer>();
			component.receiveShadows = false;
			component.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			(gameObject3.AddComponent(typeof(MeshFilter)) as MeshFilter).mesh = mesh;
			// Layer 14 with shadows off keeps the preview apart from plates on layer 11.
			gameObject3.layer = 14;
			gameObject3.transform.SetParent(gameObject2.transform);
		}
	}

	/// <summary>
	/// One click cuts at once: a rectangular prism centred on the hit point is subtracted from the
	/// clicked plate. Return only turns the mode off.
	/// </summary>
	public void CutRectHoleFromFace()
	{
		if (HolePlanePanel.activeInHierarchy && HoleOnOff2.isOn)
		{
			if (Input.GetMouseButtonDown(0))
			{
				Ray ray = Camera.main.GetComponent<Camera>().ScreenPointToRay(Input.mousePosition);
				int mask = LayerMask.GetMask("PlaneMap");
				if (Physics.Raycast(ray, out hit, 1000f, mask) && hit.transform.name.Length > 12 && hit.transform.gameObject.name.Substring(0, 12) == Localization.StringTable.pm())
				{
					UnityEngine.GameObject gameObject = new UnityEngine.GameObject();
					// Half side lengths: Ahole "400" gives 0.2, so the hole spans 0.4 along X.
					float halfA = Convert.ToSingle(Ahole.text) / 1000f / 2f;
					float halfB = Convert.ToSingle(Bhole.text) / 1000f / 2f;
					Vector3 point = hit.point;
					if (HolePlanePanel.activeInHierarchy)
					{
						thickness = Convert.ToSingle(hplit.text.Trim()) / 1000f;
					}
					// Both branches may run; when both panels are active, hplit2 overrides hplit.
					if (PlanePanel.activeInHierarchy)
					{
						thickness = Convert.ToSingle(hplit2.text.Trim()) / 1000f;
					}
					// Worked case: hit at (1.0, 0.3, 2.0), halves 0.2 and 0.3, thickness 0.2 give
					// x from 0.8 to 1.2, z from 1.7 to 2.3 and a base at y 0.1, extruded by the
					// thickness.
					float y = (float)Math.Round(point.y - thickness, 2);
					float left = (float)Math.Round(point.x - halfA, 2);
					float right = (float)Math.Round(point.x + halfA, 2);
					float back = (float)Math.Round(point.z - halfB, 2);
					float front = (float)Math.Round(point.z + halfB, 2);
					List<Vector3> list = new List<Vector3>
					{
						new Vector3(left, y, back),
						new Vector3(left, y, front),
						new Vector3(right, y, front),
						new Vector3(right, y, back)
					};
					ProBuilderMesh proBuilderMesh = gameObject.AddComponent<ProBuilderMesh>();
					AppendElements.CreateShapeFromPolygon(proBuilderMesh, list, thickness, false);
					gameObject.AddComponent<MeshCollider>();
					gameObject.GetComponent<MeshRenderer>().material = PlaneMat;
					gameObject.layer = 14;
					// The cut result stays in the scene under its own name; the original plate and
					// the cutter are destroyed.
					SubtractMeshes(hit.transform.gameObject, gameObject);
					UnityEngine.Object.Destroy(hit.transform.gameObject);
					UnityEngine.Object.Destroy(gameObject);
				}
			}
			if (Input.GetKey(KeyCode.Return))
			{
				HoleOnOff2.isOn = false;
			}
		}
	}

	/// <summary>
	/// Update never runs before Start, so the list exists by the first handler call.
	/// </summary>
	private void Start()
	{
		anchorPoints = new List<UnityEngine.GameObject>();
	}

	/// <summary>
	/// The handlers run in this fixed order each frame, all reading the same mouse and Return
	/// input.
	/// </summary>
	private void Update()
	{
		HandlePlaneCut();
		HandleHolePointAnchors();
		HandleLoadAreaCut();
		CutRectHoleFromFace();
	}
}
