/*
 * Flips the active state of a base plane object and the enabled state of a WireframeController on
 * another object, using public parameterless methods of the kind that UI button events can call.
 * Four methods do the same plane flip and three do the same component flip, so any of them can be
 * wired up.
 */
using UnityEngine;

public class PlaneViewController : MonoBehaviour
{
    /// <summary>
    /// Must carry a WireframeController, because GetComponent returns null otherwise and reading
    /// enabled then throws.
    /// </summary>
    public GameObject GO;

   
    public GameObject BasePlane;
    public void ToggleBasePlane()
    {
        // The test reads activeInHierarchy, not activeSelf. If a parent is inactive, the plane
        // counts as hidden and the call sets it active, but it stays hidden until the parent is
        // active too.
        if (BasePlane.activeInHierarchy)
        {
            BasePlane.SetActive(false);
            // The object is not visible
        }
        else
        {
            BasePlane.SetActive(true);
            // The object is visible
        }
    }

    public void ToggleBasePlaneVisibility()
    {
        if (BasePlane.activeInHierarchy)
        {
            BasePlane.SetActive(false);
            // The object is not visible
        }
        else
        {
            BasePlane.SetActive(true);
            // The object is visible
        }
    }


    public void OnOffView()
    {
        // Pvs records the state before any change: 1 when the component was enabled and 2 when it
        // was disabled. The second pair of checks therefore flips the component exactly once
        // instead of reacting to the value it just wrote.
        int Pvs = 0;
        if (GO.GetComponent<WireframeController>().enabled)
        {
            Pvs = 1;
        }
        if (!GO.GetComponent<WireframeController>().enabled)
        {
            Pvs = 2;
        }

        if (Pvs == 1)
        {
            GO.GetComponent<WireframeController>().enabled = false;
        }
        if (Pvs == 2)
        {
            GO.GetComponent<WireframeController>().enabled = true;
        }
    }

    public void OnOffPlan()
    {
        if (BasePlane.activeInHierarchy)
        {
            BasePlane.SetActive(false);
            // The object is not visible
        }
        else
        {
            BasePlane.SetActive(true);
            // The object is visible
        }
    }


    public void ToggleViewComponent()
    {
        int Pvs = 0;
        if (GO.GetComponent<WireframeController>().enabled)
        {
            Pvs = 1;
        }
        if (!GO.GetComponent<WireframeController>().enabled)
        {
            Pvs = 2;
        }

        if (Pvs == 1)
        {
            GO.GetComponent<WireframeController>().enabled = false;
        }
        if (Pvs == 2)
        {
            GO.GetComponent<WireframeController>().enabled = true;
        }
    }


    public void ToggleViewEnabled()
    {
        int Pvs = 0;
        if (GO.GetComponent<WireframeController>().enabled)
        {
            Pvs = 1;
        }
        if (!GO.GetComponent<WireframeController>().enabled)
        {
            Pvs = 2;
        }

        if (Pvs == 1)
        {
            GO.GetComponent<WireframeController>().enabled = false;
        }
        if (Pvs == 2)
        {
            GO.GetComponent<WireframeController>().enabled = true;
        }
    }










    public void ToggleBasePlaneState()
    {
        if (BasePlane.activeInHierarchy)
        {
            BasePlane.SetActive(false);
            // The object is not visible
        }
        else
        {
            BasePlane.SetActive(true);
            // The object is visible
        }
    }
}
