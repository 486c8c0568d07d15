// One short test a job of shared/SCOPE.md, then the rules under them, all through the example's
// host. The plug-in's state is static, so the tests run one at a time and the hooks are installed
// once per process.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test builds its own inspectors through Host, and expects positions in content space: with
/// the canvas at screen y 600, a row's world y is 600 plus its anchored y, so row 0 sits at 440.
/// </summary>
public sealed class DragSortTests
{
    /// <summary>
    /// Refresh drops the empty piece after the trailing ';', so this gives four rows, and an
    /// unchanged order is expected to write back exactly this string.
    /// </summary>
    const string Fields = "a:1;b:2;c:3;d:4;";
    static readonly string _loadLog;
    readonly StringWriter _log = new StringWriter();

    /// <summary>
    /// The static constructor runs before the first instance constructor, so the single Load's log
    /// goes to _loadLog before each test switches the console to its own writer.
    /// </summary>
    static DragSortTests()
    {
        var log = new StringWriter();
        Console.SetOut(log);
        Host.Load();
        _loadLog = log.ToString();
    }

    public DragSortTests()
    {
        Console.SetOut(_log);
        // Time is a static clock shared by all tests, so it only ever moves forward here.
        Time.unscaledTime += 60f;   // every warning slot of an earlier test has run out
    }

    string Log { get { return _log.ToString(); } }

    /// <summary>
    /// Regex.Escape makes parts such as "[Warning:..." count as literal text rather than as a
    /// character class.
    /// </summary>
    static int Count(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }
    /// <summary>
    /// For rows made by NewRow, rt is the row's own transform, so this reads the y that either
    /// Refresh or the drag last wrote.
    /// </summary>
    static float Y(UIBpFieldEntry row) { return row.rt.anchoredPosition.y; }
    static bool Shown(UIBpFieldEntry row) { return Host.Handle(row).gameObject.activeSelf; }

    [Fact]
    public void Awake_InstallsTheHookUnlessTheConfigTurnsItOff()
    {
        // Only the shape of the load line is checked: the build is any 8 lowercase hex digits.
        Assert.Matches(@"\[Info:BpFieldDragSort\] BpFieldDragSort 0\.1\.0 build=[0-9a-f]{8} hooks installed", _loadLog);
        var refresh = typeof(UIBlueprintInspector).GetMethod("Refresh");
        Assert.Equal("AfterRefresh", Harmony.GetPatchInfo(refresh).Postfixes.Single().PatchMethod.Name);

        string cfg = Path.Combine("BepInEx", "config", "SeldeVia.BpFieldDragSort.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        // Bind finds "Enabled = false" under [General] at the same path that BaseUnityPlugin
        // builds from the GUID, and Convert.ChangeType turns "false" into the bool.
        File.WriteAllText(cfg, "[General]\nEnabled = false\n");
        try { Host.Load(); }
        finally { File.Delete(cfg); }
        Assert.Contains("[Info:BpFieldDragSort] disabled by config", Log);
        Assert.DoesNotContain("hooks installed", Log);
        // The second, disabled Load must leave the first Load's single postfix alone.
        Assert.Single(Harmony.GetPatchInfo(refresh).Postfixes);
    }

    [Fact]
    public void Refresh_PlacesAClearHandleOnEachActiveRowAndHidesItOutsideTheBrowser()
    {
        var insp = Host.Open("a:1;b:2;c:3", false);
        var rows = Host.Rows(insp);
        foreach (var row in rows)
        {
            var zone = (RectTransform)Host.Handle(row).transform;
            var image = zone.GetComponent<Image>();
            Assert.False(zone.gameObject.activeSelf);
            // The handle is expected to be fully transparent yet still take pointer hits.
            Assert.Equal((0f, true), (image.color.a, image.raycastTarget));
            var placed = new[] { zone.sizeDelta.x, zone.sizeDelta.y, zone.anchoredPosition.x, zone.anchoredPosition.y };
            // Rounding to three places absorbs float error in the derived size and offset.
            Assert.Equal(new[] { 108f, 20f, -62f, -12f }, placed.Select(v => (float)Math.Round(v, 3)));
            // Each handle is switched on, so the next Refresh has to switch off those on rows past
            // the new count.
            zone.gameObject.SetActive(true);
        }

        insp.blueprint.externalFields = "a:1";
        insp.Refresh(true, false, true, false);
        Assert.Equal(new[] { true, false, false }, rows.Select(Shown));
        insp.usage = UIBlueprintInspector.EUsage.Inspector;
        insp.Refresh(true, false, true, false);
        Assert.False(Shown(rows[0]));
    }

    [Fact]
    public void Tick_ShowsOnlyTheHoveredRowsGripOrTheGrabbedRowsDuringADrag()
    {
        var insp = Host.Open("a:1;b:2;c:3", false);
        var rows = Host.Rows(insp);
        rows[1].mouseIn = true;
        Host.Frame();
        Assert.Equal(new[] { false, true, false }, rows.Select(Shown));

        insp.usage = UIBlueprintInspector.EUsage.Inspector;
        Host.Frame();
        Assert.False(Shown(rows[1]));
        insp.usage = UIBlueprintInspector.EUsage.BlueprintBrowser;
        insp.active = false;
        Host.Frame();
        Assert.False(Shown(rows[1]));

        insp.active = true;
        rows[2].mouseIn = true;
        insp.blueprint.externalFields = "a:1;b:2";   // row 2 is now past the active count
        insp.Refresh(true, false, true, false);
        Host.Frame();
        // Row 2 is hovered but inactive, so only row 1, still hovered, shows its grip.
        Assert.Equal(new[] { false, true, false }, rows.Select(Shown));

        var handle = Host.Grab(rows[0]);
        Host.Frame();
        Assert.Equal(new[] { true, false, false }, rows.Select(Shown));
        // Ending the drag clears the plug-in's static drag state, which would otherwise leak into
        // the next test.
        handle.OnEndDrag(new PointerEventData());
    }

    [Fact]
    public void FreeDrag_DimsTheRowMakesRoomAndWritesTheNewOrder()
    {
        var insp = Host.Open(Fields, false);
        var rows = Host.Rows(insp);
        var handle = Host.Grab(rows[0]);
        Assert.Equal(0.62f, rows[0].GetComponent<CanvasGroup>().alpha);
        // Pointer at row 2's y 340 + 1 puts the dragged row in slot 2, so rows 1 and 2 each move
        // up one slot and row 3 stays at -310.
        Host.MoveTo(handle, rows[2].rt.position.y + 1f);
        Assert.Equal(new[] { -160f, -210f, -310f }, rows.Skip(1).Select(Y));
        handle.OnEndDrag(new PointerEventData());

        Assert.Equal(1f, rows[0].GetComponent<CanvasGroup>().alpha);
        Assert.Equal("b:2;c:3;a:1;d:4;", insp.blueprint.externalFields);
        Assert.Equal(new[] { "b", "c", "a", "d" }, Host.Rows(insp).Select(r => r.fieldNameInput.text));
        Assert.Contains("drag done: idx 0 -> 2 of 4 (layout=False)", Log);
        // Rows come back in sibling order b,c,a,d, so row 3 is d, and dropping it at slot 0 gives
        // d,b,c,a.
        Host.Drag(insp, 3, 0);
        Assert.Equal("d:4;b:2;c:3;a:1;", insp.blueprint.externalFields);
        Assert.Equal(2, Count(Log, "drag start"));
        // Both drags log a start, but the anchors line appears only once in this test's log.
        Assert.Equal(1, Count(Log, "diag anchors"));
    }

    [Fact]
    public void FreeDrag_RoundsToTheNearestSlotAndStaysBetweenTopAndBottom()
    {
        var insp = Host.Open(Fields, false);
        var rows = Host.Rows(insp);
        var handle = Host.Grab(rows[3]);
        // Grab puts the pointer on the handle at y 290 - 12 = 278, so grab is 12, and top is the
        // content's world y, 600.
        float grab = rows[3].rt.position.y - Input.mousePosition.y, top = insp.inspectorScroll.content.position.y;
        // The pointer is placed so that the dragged row's top would sit at content y.
        Action<float> rowTo = y => { Input.mousePosition = new Vector3(0f, top + y - grab, 0f); Host.Frame(); };

        rowTo(-237f);   // (-160 + 237) / 50 = 1.54: slot 2
        // Slot 2 is taken, so row 2 moves to slot 3 at -310 while the dragged row follows the
        // pointer exactly.
        Assert.Equal(new[] { -160f, -210f, -310f, -237f }, rows.Select(Y));
        rowTo(-234f);   // 1.48: slot 1
        Assert.Equal(new[] { -160f, -260f, -310f, -234f }, rows.Select(Y));
        rowTo(100f);
        // Above the top, the dragged row is held at slot 0's y and every other row moves down one
        // slot.
        Assert.Equal(new[] { -210f, -260f, -310f, -160f }, rows.Select(Y));
        rowTo(-900f);
        // Far below, it is held at the last slot's y, -310, so the final order and the written
        // string stay as they began.
        Assert.Equal(new[] { -160f, -210f, -260f, -310f }, rows.Select(Y));
        handle.OnEndDrag(new PointerEventData());
        Assert.Equal(Fields, insp.blueprint.externalFields);
    }

    [Fact]
    public void Drag_IsIgnoredForASingleRowAndForASecondGrab()
    {
        var single = Host.Open("a:1", false);
        var only = Host.Rows(single)[0];
        var handle = Host.Grab(only);
        Host.Frame();
        handle.OnEndDrag(new PointerEventData());
        // With a single row no drag starts, so no CanvasGroup is ever added.
        Assert.Null(only.GetComponent<CanvasGroup>());
        Assert.Equal("a:1", single.blueprint.externalFields);
        Assert.DoesNotContain("drag start", Log);

        var insp = Host.Open("a:1;b:2;c:3", false);
        var rows = Host.Rows(insp);
        handle = Host.Grab(rows[0]);
        Host.Grab(rows[1]);   // ignored, though the pointer now stands on row 1's grip
        Host.Frame();
        handle.OnEndDrag(new PointerEventData());
        Assert.Null(rows[1].GetComponent<CanvasGroup>());
        Assert.Equal(1, Count(Log, "drag start"));
        // The one drag ends with the pointer on row 1's grip, at 378; with row 0's 12 px grab
        // offset, its top lands at content -210, which is slot 1.
        Assert.Equal("b:2;a:1;c:3;", insp.blueprint.externalFields);
    }

    [Fact]
    public void LayoutDrag_MovesTheSiblingIndexAndWritesInSiblingOrder()
    {
        var insp = Host.Open(Fields, true);
        var rows = Host.Rows(insp);
        var handle = Host.Grab(rows[3]);
        Host.MoveTo(handle, rows[1].rt.position.y + 1f);
        Assert.Equal(1, rows[3].rt.GetSiblingIndex());
        // The stub LayoutGroup moves nothing, so only the sibling index shows the new place.
        Assert.Equal(-310f, Y(rows[3]));   // the layout, not the plug-in, places the rows
        handle.OnEndDrag(new PointerEventData());
        Assert.Equal("a:1;d:4;b:2;c:3;", insp.blueprint.externalFields);
    }

    [Fact]
    public void AutoScroll_MovesOnlyWithin44PxOfTheViewportEdges()
    {
        var insp = Host.Open(Fields, false);
        var scroll = insp.inspectorScroll;
        // The drag target is y 341, inside the band 320..364 above the viewport's bottom edge at
        // 320, so the view scrolls down.
        Host.Drag(insp, 0, 2);
        Assert.True(scroll.verticalNormalizedPosition < 1f);

        var corners = new Vector3[4];
        scroll.viewport.GetWorldCorners(corners);
        var handle = Host.Grab(Host.Rows(insp)[1]);
        Func<float, float> scrollAt = y =>
        {
            // The position is reset before each probe, so each result shows the move of one frame
            // alone.
            scroll.verticalNormalizedPosition = 0.5f;
            Input.mousePosition = new Vector3(0f, y, 0f);
            Host.Frame();
            return scroll.verticalNormalizedPosition;
        };
        // 45 px from an edge is just outside the band, and 43 px is just inside it.
        Assert.Equal(0.5f, scrollAt(corners[0].y + 45f));
        Assert.True(scrollAt(corners[0].y + 43f) < 0.5f);
        Assert.Equal(0.5f, scrollAt(corners[1].y - 45f));
        Assert.True(scrollAt(corners[1].y - 43f) > 0.5f);
        handle.OnEndDrag(new PointerEventData());
    }

    [Fact]
    public void Drag_IsCancelledWhenThePanelClosesOrTheRowVanishes()
    {
        var insp = Host.Open(Fields, false);
        var rows = Host.Rows(insp);
        var handle = Host.Grab(rows[0]);
        Host.MoveTo(handle, rows[2].rt.position.y + 1f);
        insp.active = false;
        Host.Frame();
        handle.OnEndDrag(new PointerEventData());
        Assert.Equal(1f, rows[0].GetComponent<CanvasGroup>().alpha);
        // A cancelled drag restores alpha but neither writes nor refreshes, so row 1 keeps the y
        // the drag gave it.
        Assert.Equal(-160f, Y(rows[1]));   // left where the drag put it: no Refresh

        var other = Host.Open(Fields, false);
        var row = Host.Rows(other)[1];
        handle = Host.Grab(row);
        // A destroyed row compares equal to null, yet its components stay reachable, as the next
        // check relies on.
        UnityEngine.Object.Destroy(row);
        Host.Frame();
        handle.OnEndDrag(new PointerEventData());
        Assert.Equal(1f, row.GetComponent<CanvasGroup>().alpha);

        Assert.Equal(Fields, insp.blueprint.externalFields);
        Assert.Equal(Fields, other.blueprint.externalFields);
        Assert.DoesNotContain("drag done", Log);
    }

    [Fact]
    public void FailedWrite_WarnsAndSnapsTheRowsBack()
    {
        var insp = Host.Open(Fields, false);
        var rows = Host.Rows(insp);
        // With row 3's name input gone, writing the order must fail.
        rows[3].fieldNameInput = null;
        Host.Drag(insp, 0, 2);
        Assert.Contains("[Warning:BpFieldDragSort] apply order failed", Log);
        Assert.Equal(Fields, insp.blueprint.externalFields);
        Assert.Equal(new[] { -160f, -210f, -260f }, rows.Take(3).Select(Y));
    }

    [Fact]
    public void HandleFailure_StaysInsideRefreshAndWarnsOncePerTenSeconds()
    {
        var insp = Host.Open("a:1", false);
        var row = Host.Rows(insp)[0];
        UnityEngine.Object.Destroy(Host.Handle(row).gameObject);
        row.rt = null;
        // The handle is destroyed and both possible parents are nulled, so every Refresh fails to
        // rebuild the handle, and the test expects it to warn rather than throw.
        row.fieldNameUIInput = null;   // nothing left to hang a new handle on
        float start = Time.unscaledTime;
        // Select is lazy, so ToArray runs the three Refreshes in order; the counts add up across
        // the log, and at 6 s the warning is held back, while at 10.5 s a second one is let
        // through.
        var warned = new[] { 0f, 6f, 10.5f }.Select(after =>
        {
            Time.unscaledTime = start + after;
            insp.Refresh(true, false, true, false);
            return Count(Log, "[Warning:BpFieldDragSort] ensure drag handles failed");
        }).ToArray();
        Assert.Equal(new[] { 1, 1, 2 }, warned);
    }
}
