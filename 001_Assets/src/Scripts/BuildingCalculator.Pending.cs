using UnityEngine;

// Until BuildingCalculator's own files join the build (issue 10), this empty part lets PylonController's
// `new BuildingCalculator()` compile. Delete it when they come in.
public partial class BuildingCalculator : MonoBehaviour { }
