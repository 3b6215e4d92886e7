using UnityEngine;
using UnityEngine.UI;

// Builds the slab's rebar meshes in its box (lost; written from its callers): four layers, top along X and Z, bottom
// along X and Z, each one if its toggle is on; bars as boxes when optimised (else cylinders), named "d-length".
public class RebarBuilder : MonoBehaviour
{
    public void clt(float x, float y, float z, float sx, float sy, float sz, float coverTop, float coverBottom, float coverSide,
        float dTopX, float stepTopX, int nTopX, float dTopZ, float stepTopZ, int nTopZ,
        float dBotX, float stepBotX, int nBotX, float dBotZ, float stepBotZ, int nBotZ,
        Toggle optim, Toggle layer1, Toggle layer2, Toggle layer3, Toggle layer4, Material mat, GameObject parent)
    {
        float top = y + sy / 2 - coverTop, bottom = y - sy / 2 + coverBottom;
        if (layer1.isOn) Layer(x, z, sx, sz, coverSide, top - dTopX / 2, dTopX, stepTopX, nTopX, true, optim.isOn, mat, parent);
        if (layer2.isOn) Layer(x, z, sx, sz, coverSide, top - dTopX - dTopZ / 2, dTopZ, stepTopZ, nTopZ, false, optim.isOn, mat, parent);
        if (layer3.isOn) Layer(x, z, sx, sz, coverSide, bottom + dBotX / 2, dBotX, stepBotX, nBotX, true, optim.isOn, mat, parent);
        if (layer4.isOn) Layer(x, z, sx, sz, coverSide, bottom + dBotX + dBotZ / 2, dBotZ, stepBotZ, nBotZ, false, optim.isOn, mat, parent);
    }

    // n bars spaced by step across the box; acrossX: the bars stand at x steps and run along z.
    void Layer(float x, float z, float sx, float sz, float cover, float y, float d, float step, int n, bool acrossX, bool optim, Material mat, GameObject parent)
    {
        float length = (acrossX ? sz : sx) - 2 * cover;
        float start = (acrossX ? x - sx / 2 : z - sz / 2) + cover;
        for (int i = 0; i < n; i++)
        {
            float at = start + i * step;
            if (at > (acrossX ? x + sx / 2 : z + sz / 2) - cover) break;
            GameObject bar = GameObject.CreatePrimitive(optim ? PrimitiveType.Cube : PrimitiveType.Cylinder);
            bar.name = Mathf.RoundToInt(d * 1000) + Localization.StringTable.rw() + length;
            bar.GetComponent<Renderer>().material = mat;
            bar.transform.position = acrossX ? new Vector3(at, y, z) : new Vector3(x, y, at);
            if (optim)
                bar.transform.localScale = acrossX ? new Vector3(d, d, length) : new Vector3(length, d, d);
            else
            {
                bar.transform.rotation = acrossX ? Quaternion.Euler(90, 0, 0) : Quaternion.Euler(0, 0, 90);
                bar.transform.localScale = new Vector3(d, length / 2, d);
            }
            bar.transform.SetParent(parent.transform);
        }
    }
}
