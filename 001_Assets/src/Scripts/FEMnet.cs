using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

// The dataset writer of the slab calculation (lost; written from its callers): one sample per call, appended to
// persistentDataPath/Data/FEMnet_<kind>.txt. A sample is a line: the index, the scale (offset, span), the supports of
// each group as x z pairs (groups split by "|"), then ":" and the result at each node of the mesh as x z value.
public class FEMnet
{
    public void bbq(GameObject nodeMesh, List<List<GameObject>> groups, string kind, int index, float offset, float span)
    {
        if (nodeMesh == null) return;
        CultureInfo c = CultureInfo.InvariantCulture;
        StringBuilder line = new StringBuilder();
        line.Append(index.ToString(c)).Append(' ').Append(offset.ToString(c)).Append(' ').Append(span.ToString(c));
        foreach (List<GameObject> group in groups)
        {
            line.Append(" |");
            foreach (GameObject o in group)
                if (o != null)
                    line.Append(' ').Append(o.transform.position.x.ToString(c)).Append(' ').Append(o.transform.position.z.ToString(c));
        }
        line.Append(" :");
        foreach (Vector3 v in nodeMesh.GetComponent<MeshFilter>().sharedMesh.vertices)
            line.Append(' ').Append(v.x.ToString(c)).Append(' ').Append(v.z.ToString(c)).Append(' ').Append(v.y.ToString(c));
        Directory.CreateDirectory(Application.persistentDataPath + "/Data");
        File.AppendAllText(Application.persistentDataPath + "/Data/FEMnet_" + kind + ".txt", line.ToString() + "\n");
    }
}
