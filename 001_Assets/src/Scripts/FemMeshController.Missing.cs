// FemMeshController: the serialized fields, nested types and members its ten files use and none declares (the scene
// and the decompiled closures/iterators that held them are lost), with only the members called.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class FemMeshController : MonoBehaviour
{
    // Inputs of the panel
    public TMP_Dropdown FEMsize, resCSM, Kvremen, Kpost, CrackGap, GradeDropdown, wallBetonKlassVert, wallDminVert, wallDminHor, Diagramma;
    public TMP_InputField Nvremen, Npost, CoverInput, wallZahitniy, InputLength;
    public TextMeshProUGUI NumFEM;
    public Toggle wallArmOptim, CutLengthToggle, TrimToggle, BackgroundAsToggle, BottomAsXToggle, BottomAsYToggle, AsVerhX, AsVerhY;
    public Button ClearButton;
    public Image progressBar;
    public UnityEngine.UI.Extensions.RangeSlider loadProgressSlider;
    public GameObject InfoPanel, SolveFon, visPlane, FEMnetTextures;
    // Result groups (one layer each)
    public GameObject displasment, MomentXGroup, MomentYGroup, CsmRoot, AxBottomView, Axverh, Ayniz, Ayverh, Cracks;
    public Material PylonMat, RebarMat, wallRebarMat, zoneMaterial;
    public Shader SCMshader;
    public ComputeShader computeShader, computeShaderTextures, computeShaderData, binComputeShader, momentToAsComputeShader, FEMnetV2, FEMnetPRO, FEMnetMini;
    public LayerMeshBatcher wallMeshCombiner, MainMeshCombiner;
    public PolygonBarBuilder WallClipperRef;
    // Network weights and biases (displacement, Mx, My)
    public double[,] kMatrixX, kMatrixY, kMatrixZ, kMatrixW, mxMatrixA, mxMatrixB, mxMatrixC, mxMatrixD, myMatrixA, myMatrixB, myMatrixC, myMatrixD;
    public double[] bias1, bias2, bias3, bias4, bias1Mx, bias2Mx, bias3Mx, bias4Mx, bias1My, bias2My, bias3My, bias4My;

    public List<float> allZoneAreas = new List<float>();
    public List<GameObject> ListAllPilons = new List<GameObject>(), ListAllWalls = new List<GameObject>(), cutWalls = new List<GameObject>(), cageObjects = new List<GameObject>();
    /// <summary>
    /// Saved camera pose: the orbit in PlanningRoutine centres 20 units ahead of it, and both that
    /// routine and RunLoadRoutine put the camera back on it when they finish.
    /// </summary>
    Vector3 cameraPosition;
    Quaternion cameraRotation;
    /// <summary>
    /// NumFEMiter is set to 0 when RunLoadRoutine starts and written into NumFEM once every group
    /// has run.
    /// </summary>
    int loadedCount, NumFEMiter, frameCounter;
    float durationValue, offsetB, divisorA, divisorB, baseOffset, heightOffset;
    public float barLevelY;
    // Section and zoning values (Inspector values lost): a 1 m strip of B25 (Rb 1450 t/m²), cover 25 mm, bars @200,
    // background mesh Ø10 @200, zones in 1 m strips
    public float gridHeight = 1f, gridWidth = 1450f, coverDepth = 0.025f, rebarPitch = 0.2f, phiFactor = 0.3f;
    public float barDiameter = 0.010f, barOffsetY = 0.2f, anchorLength = 1.0f, bendLength = 0f, barSpacing = 0.2f;
    double[][] momentXData, momentYData, asNizXResult, asNizYResult, asVerhXResult, asVerhYResult, asCrackResult;

    // The state of one wall cage being built (a local-function closure once).
    struct WallRebarContext
    {
        public FemMeshController Owner;
        public GameObject wall;
        public PrimitiveType prim;
        public List<GameObject> tmp;
    }

    /// <summary>
    /// Packs the loose arguments into a WallRebarContext and forwards to the ref overload. tmp is a
    /// list reference, so the caller and the callee work on the same list.
    /// </summary>
    GameObject CreateRebarBar(float dia, float length, Vector3 localPos, Quaternion localRot, GameObject wall, PrimitiveType prim, List<GameObject> tmp)
    {
        var rdata = new WallRebarContext { Owner = this, wall = wall, prim = prim, tmp = tmp };
        return CreateRebarBar(dia, length, localPos, localRot, ref rdata);
    }

    // Stacked supports of one cluster: sorted from the top down, each carries the loads of those above it.
    class BinComparers
    {
        /// <summary>
        /// Shared single instance. It keeps no state, so the parallel bodies can all use it.
        /// </summary>
        public static readonly BinComparers Instance = new BinComparers();

        /// <summary>
        /// Takes the (item, loop state, index) shape that Parallel.ForEach bodies use; state and
        /// index are ignored. It sorts by height, tallest first, and then replaces each
        /// CumulativeWeight with the running total. For example, heights 9, 6, 3 with weights 2, 5,
        /// 1 become 2, 7, 8. The records change in place, so a second pass over the same group adds
        /// the totals again.
        /// </summary>
        public void SortAndAccumulateFirst(List<PylonRecord> group, ParallelLoopState state, long index)
        {
            group.Sort((a, b) => b.Height.CompareTo(a.Height));
            double sum = 0;
            foreach (PylonRecord r in group)
            {
                sum += r.CumulativeWeight;
                r.CumulativeWeight = sum;
            }
        }

        /// <summary>
        /// Calls the same sort-and-accumulate, so both entry points give identical results.
        /// </summary>
        public void SortAndAccumulateSecond(List<PylonRecord> group, ParallelLoopState state, long index) => SortAndAccumulateFirst(group, state, index);
    }

    /// <summary>
    /// Instance method groups that can be passed straight to Parallel.ForEach.
    /// </summary>
    void SortAndAccumulateFirst(List<PylonRecord> group, ParallelLoopState state, long index) => BinComparers.Instance.SortAndAccumulateFirst(group, state, index);
    void SortAndAccumulateSecond(List<PylonRecord> group, ParallelLoopState state, long index) => BinComparers.Instance.SortAndAccumulateSecond(group, state, index);

    // Wall objects that carry a load label.
    bool HasCoverPrefix(GameObject g) => g.name.Length > 11 && g.name.Length < 40 && g.name.StartsWith(Localization.StringTable.qc()) && g.transform.childCount > 0;

    // The camera flies once around the model, then comes back to where it was.
    class PlanningRoutine : IEnumerator
    {
        public FemMeshController Owner;
        IEnumerator body;
        /// <summary>
        /// The state argument is ignored. Owner must be set before the first MoveNext.
        /// </summary>
        public PlanningRoutine(int state) { }
        public object Current => body?.Current;
        /// <summary>
        /// Fly() is created on the first MoveNext. Reset clears it, so the next MoveNext starts a
        /// new orbit.
        /// </summary>
        public bool MoveNext() => (body ??= Fly()).MoveNext();
        public void Reset() { body = null; }

        IEnumerator Fly()
        {
            Transform cam = Camera.main.transform;
            Vector3 centre = Owner.cameraPosition + Owner.cameraRotation * Vector3.forward * 20f;
            // The radius is the horizontal distance only. A camera pointing straight down gives a
            // radius near 0 and the orbit turns in place.
            float radius = Vector3.Distance(new Vector3(Owner.cameraPosition.x, 0, Owner.cameraPosition.z), new Vector3(centre.x, 0, centre.z));
            // Example: a camera at (0, 10, 0) looking level along +z gives centre (0, 10, 20),
            // radius 20 and start −π/2.
            float start = Mathf.Atan2(Owner.cameraPosition.z - centre.z, Owner.cameraPosition.x - centre.x);
            // t grows by deltaTime/5 each frame, so one full turn takes about five seconds
            // whatever the frame rate.
            for (float t = 0f; t < 1f; t += Time.deltaTime / 5f)
            {
                float a = start + t * 2f * Mathf.PI;
                cam.position = new Vector3(centre.x + radius * Mathf.Cos(a), Owner.cameraPosition.y, centre.z + radius * Mathf.Sin(a));
                cam.rotation = Quaternion.LookRotation(centre - cam.position);
                yield return null;
            }
            // The loop stops just short of t = 1, so this step sets the exact saved pose.
            cam.position = Owner.cameraPosition;
            cam.rotation = Owner.cameraRotation;
        }
    }

    // Builds the cage of one wall a frame later.
    class ApplyDimensionsRoutine : IEnumerator
    {
        public FemMeshController Owner;
        public GameObject Target;
        int step;
        /// <summary>
        /// state picks where the step counter starts. With 0 the cage is built one frame later;
        /// with 1 it is built on the first MoveNext.
        /// </summary>
        public ApplyDimensionsRoutine(int state) { step = state; }
        public object Current => null;
        public bool MoveNext()
        {
            // Trace from 0: the first call moves step to 1 and yields one frame. The second call
            // moves it to 2 and builds the wall. Any later call returns false without building
            // again.
            if (step++ == 0) return true;
            if (step == 2) Owner.AddWallRebar(Target);
            return false;
        }
        public void Reset() { step = 0; }
    }

    // The run (its body was lost): every slab with the pylons and walls that carry it, one slab a frame.
    IEnumerator RunLoadRoutine()
    {
        var finder = new SupportGroupFinder();
        // Groups come from SupportGroupFinder using its own Tolerance.
        List<List<GameObject>> groups = finder.CollectSlabGroupsShort(finder.Tolerance);
        NumFEMiter = 0;
        // One group is processed per frame, because of the yield at the end of each pass.
        for (int i = 0; i < groups.Count; i++)
        {
            RunRebarCalculation(groups[i]);
            if (loadProgressSlider != null)
            {
                // The slider shows the fraction done, e.g. 4 groups give 0.25, 0.5, 0.75, 1. With
                // no groups the loop never runs, so there is no division by zero.
                loadProgressSlider.HighValue = (i + 1f) / groups.Count;
            }
            yield return null;
        }
        // These steps run only after every group is done: show the count, draw the chosen diagram,
        // hide SolveFon, restore the camera and enable ClearButton again.
        NumFEM.text = NumFEMiter.ToString();
        ShowSelectedDiagram();
        SolveFon.SetActive(false);
        Camera.main.transform.position = cameraPosition;
        Camera.main.transform.rotation = cameraRotation;
        ClearButton.interactable = true;
    }

    /// <summary>
    /// N must be an exact listed diameter in mm. Values that are not listed and are 40 or below
    /// (e.g. 7 or 24) stay white. Every value above 40 gets one light blue. For example, 25 gives
    /// (0.439, 0.573, 0.745).
    /// </summary>
    public Color GetRebarColor(int N)
    {
        Color Colour = new Color(1f, 1f, 1f);
        if (N == 6) Colour = new Color(1, 1, 1);
        if (N == 8) Colour = new Color(0.498039f, 0.498039f, 0.498039f);
        if (N == 10) Colour = new Color(0.533333f, 0.0f, 0.0823529f);
        if (N == 12) Colour = new Color(0.929412f, 0.109804f, 0.141176f);
        if (N == 14) Colour = new Color(1f, 0.498039f, 0.152941f);
        if (N == 16) Colour = new Color(1f, 0.94902f, 0f);
        if (N == 18) Colour = new Color(0.133333f, 0.694118f, 0.298039f);
        if (N == 20) Colour = new Color(0f, 0.635294f, 0.909804f);
        if (N == 22) Colour = new Color(0.247059f, 0.282353f, 0.8f);
        if (N == 25) Colour = new Color(0.439216f, 0.572549f, 0.745098f);
        if (N == 28) Colour = new Color(0.639216f, 0.286275f, 0.643137f);
        if (N == 32) Colour = new Color(0.72549f, 0.478431f, 0.341176f);
        if (N == 36) Colour = new Color(0.784314f, 0.74902f, 0.905882f);
        if (N == 40) Colour = new Color(1f, 0.682353f, 0.788235f);
        if (N > 40) Colour = new Color(0.6f, 0.8509804f, 0.91764706f);
        return Colour;
    }
}
