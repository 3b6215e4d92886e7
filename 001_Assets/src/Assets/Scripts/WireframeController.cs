/*
 * Switches Unity's global GL.wireframe flag. When this script is on a camera, OnPreRender turns
 * the flag on before that camera renders and OnPostRender turns it off afterward. The lettered
 * Enable and Disable methods set the flag directly.
 */
using UnityEngine;

public class WireframeController : MonoBehaviour
{
    public void EnableWireframeA()
    {
        GL.wireframe = true;
    }

    public void DisableWireframeA()
    {
        GL.wireframe = false;
    }

    public void OnPostRender()
    {
        GL.wireframe = false;
    }

    public void EnableWireframeB()
    {
        GL.wireframe = true;
    }
    public void DisableWireframeB()
    {
        GL.wireframe = false;
    }



    public void OnPreRender()
    {
        GL.wireframe = true;
    }

    public void EnableWireframeC()
    {
        GL.wireframe = true;
    }

    public void EnableWireframeD()
    {
        GL.wireframe = true;
    }

    public void DisableWireframeC()
    {
        GL.wireframe = false;
    }

    public void DisableWireframeD()
    {
        GL.wireframe = false;
    }
}
