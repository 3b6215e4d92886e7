// A rebar zone on the plan (the first commit lost this script): holds the zone's data and renderers, applies its
// materials and opacity, and hands a click to the importer (select, or pick for the manual merge).
using TMPro;
using UnityEngine;

/// <summary>
/// The OnMouse callbacks need a Collider on this object.
/// </summary>
public class ZoneView : MonoBehaviour
{
    public LiraTableImporter Owner;
    public RebarZoneData Data;
    public MeshRenderer FillRenderer;
    public LineRenderer Outline;
    public TextMeshPro Label;
    public Material NormalFill, NormalOutline, HoverOutline, SelectedOutline;
    public GameObject LabelRoot;

    // Sets the normal look.
    public void cbe()
    {
        // Setting sharedMaterial avoids a per-renderer material copy. Opacity is then reapplied
        // through Owner.
        if (FillRenderer != null) FillRenderer.sharedMaterial = NormalFill;
        if (Outline != null) Outline.sharedMaterial = NormalOutline;
        ApplyOpacityNow();
    }

    public void ApplyOpacityNow()
    {
        if (Owner != null) Owner.ApplyOpacityToRenderer(FillRenderer, NormalFill);
    }

    public void SetSelected(bool selected)
    {
        if (Outline != null) Outline.sharedMaterial = selected ? SelectedOutline : NormalOutline;
    }

    void OnMouseEnter()
    {
        // With no HoverOutline set, hovering leaves the outline as it is.
        if (Outline != null && HoverOutline != null) Outline.sharedMaterial = HoverOutline;
    }

    void OnMouseExit()
    {
        if (Outline != null) Outline.sharedMaterial = NormalOutline;
    }

    void OnMouseDown()
    {
        if (Owner != null) Owner.OnZoneClicked(this);
    }
}
