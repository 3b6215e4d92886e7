// Takes the imported LIRA grid from the importer (the first commit lost this script): keeps a copy of the element
// centres and Ids and of the four reinforcement grids for the scripts that read them after an import.
using System.Collections.Generic;
using UnityEngine;

public class ImportReceiver : MonoBehaviour
{
    public List<int> ElemIds = new List<int>();
    public List<Vector2> ElemCentersXZ = new List<Vector2>();
    public double[] GridX, GridZ;
    public double[,] GridAsxBot, GridAsxTop, GridAsyBot, GridAsyTop;

    public void UpdateAndBake(LiraTableImporter source)
    {
        // The Id and centre lists are copied, so a later import into the importer leaves these
        // lists as they are.
        ElemIds = new List<int>(source.ElemIds);
        ElemCentersXZ = new List<Vector2>(source.ElemCentersXZ);
        // The grids are not copied: the receiver holds the importer's own arrays, so a change to
        // their cells shows here too.
        GridX = source.GridX;
        GridZ = source.GridZ;
        GridAsxBot = source.GridAsxBot;
        GridAsxTop = source.GridAsxTop;
        GridAsyBot = source.GridAsyBot;
        GridAsyTop = source.GridAsyTop;
    }
}
