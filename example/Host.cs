// Plays the hosts' part for the example and the tests, and no more: the mod loader (makes and
// wakes the plug-in), the game (opens a Blueprint Browser), the frame loop, the mouse and the
// EventSystem (drag events on a row's handle).
using System;
using System.Collections.Generic;
using BpFieldDragSort;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Host
{
    const float FrameTime = 1f / 60f, Step = 5f;
    static BpFieldDragSortPlugin _plugin;

    public static void Load()
    {
        _plugin = new GameObject("BepInEx_Manager").AddComponent<BpFieldDragSortPlugin>();
        _plugin.Awake();
    }

    /// <summary>
    /// A canvas whose viewport spans y 320..600 on screen, its content top at 600, and an open
    /// inspector in BlueprintBrowser usage. Rows then sit at 440, 390, 340, 290, so row 2 lies
    /// within 44 px of the viewport's bottom edge and row 3 below it.
    /// </summary>
    public static UIBlueprintInspector Open(string externalFields, bool layout)
    {
        var canvas = Ui("Canvas", null, new Vector2(0f, 600f), new Vector2(800f, 600f));
        canvas.gameObject.AddComponent<Canvas>();
        var panel = Ui("Inspector", canvas, Vector2.zero, new Vector2(400f, 280f));
        var scroll = panel.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = Ui("Viewport", panel, Vector2.zero, new Vector2(400f, 280f));
        scroll.content = Ui("Content", scroll.viewport, Vector2.zero, new Vector2(400f, 400f));
        scroll.verticalNormalizedPosition = 1f;
        if (layout) scroll.content.gameObject.AddComponent<LayoutGroup>();
        var insp = panel.gameObject.AddComponent<UIBlueprintInspector>();
        insp.usage = UIBlueprintInspector.EUsage.BlueprintBrowser;
        insp.active = true;
        insp.inspectorScroll = scroll;
        insp.blueprint = new BlueprintData { externalFields = externalFields };
        insp.Refresh(true, false, true, false);
        return insp;
    }

    public static void Frame()
    {
        Time.unscaledDeltaTime = FrameTime;
        Time.unscaledTime += FrameTime;
        _plugin.Update();
    }

    // The active rows in panel (sibling) order.
    public static List<UIBpFieldEntry> Rows(UIBlueprintInspector insp)
    {
        var content = insp.inspectorScroll.content;
        var rows = new List<UIBpFieldEntry>();
        for (int i = 0; i < content.childCount; i++)
        {
            var row = content.GetChild(i).GetComponent<UIBpFieldEntry>();
            if (row.active) rows.Add(row);
        }
        return rows;
    }

    public static DragHandleMono Handle(UIBpFieldEntry row)
    {
        var t = row.rt.Find("bpt-drag-handle");
        return t != null ? t.GetComponent<DragHandleMono>() : null;
    }

    // Puts the pointer on the row's handle and begins a drag there; null when it has no handle.
    public static DragHandleMono Grab(UIBpFieldEntry row)
    {
        var handle = Handle(row);
        if (handle == null) return null;
        Input.mousePosition = handle.transform.position;
        handle.OnBeginDrag(new PointerEventData());
        return handle;
    }

    // Moves the pointer Step units a frame until it stands at screen y.
    public static void MoveTo(DragHandleMono handle, float y)
    {
        Vector3 p = Input.mousePosition;
        while (p.y != y)
        {
            p.y = y > p.y ? Math.Min(y, p.y + Step) : Math.Max(y, p.y - Step);
            Input.mousePosition = p;
            handle.OnDrag(new PointerEventData());
            Frame();
        }
    }

    // Drags row FROM until the pointer stands just above row TO's own position; false when row
    // FROM has no handle.
    public static bool Drag(UIBlueprintInspector insp, int from, int to)
    {
        var rows = Rows(insp);
        var handle = from < rows.Count ? Grab(rows[from]) : null;
        if (handle == null) return false;
        MoveTo(handle, rows[Mathf.Clamp(to, 0, rows.Count - 1)].rt.position.y + 1f);
        handle.OnEndDrag(new PointerEventData());
        return true;
    }

    static RectTransform Ui(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return rt;
    }
}
