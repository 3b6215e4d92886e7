using UnityEngine;

// Design strengths (SP 63.13330, MPa) of the classes the dropdowns offer, in the order of their options (lost from the
// first commit; the creep coefficient is ReadBetonCoefficient): concrete B7.5 ... B80, rebar A240, A400, A500, A600.
public partial class PylonController : MonoBehaviour
{
    static readonly float[] ConcreteRb = { 4.5f, 6.0f, 8.5f, 11.5f, 14.5f, 17.0f, 19.5f, 22.0f, 25.0f, 27.5f, 30.0f, 33.0f, 37.0f, 41.0f };
    static readonly float[] ConcreteRbt = { 0.48f, 0.56f, 0.75f, 0.9f, 1.05f, 1.15f, 1.3f, 1.4f, 1.5f, 1.6f, 1.7f, 1.8f, 1.9f, 2.1f };
    static readonly float[] RebarRs = { 210f, 350f, 435f, 520f };

    float get_rb() => ConcreteRb[BetonKlass.value];

    float get_rbt_pliti() => ConcreteRbt[BetonKlassProdav.value];

    float get_rs() => RebarRs[ArmKlass.value];
}
