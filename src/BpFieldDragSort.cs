/*
 * Wires a drag-reorder feature into the game's inspector through four cooperating parts. The
 * plugin binds the config switch and patches only the `Patches` class. After every inspector
 * `Refresh`, the postfix creates or repositions the per-row handles. The plugin's `Update` calls
 * `DragSession.Tick` each frame; Tick toggles handle visibility and, during a drag, auto-scrolls
 * and moves rows. `DragHandleMono` forwards EventSystem begin/end drag events into `DragSession`,
 * whose state is all static, so only one drag can exist at a time. `EndDrag` writes the new order
 * into the blueprint and refreshes, which runs the postfix again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BpFieldDragSort
{
    // 蓝图库（BlueprintBrowser）中的蓝图属性行没有拖动排序手段。
    // 本模块给每个激活行挂一个透明的拖动句柄（鼠标悬停在行上时才激活），
    // 拖动句柄即可重排行，松开后按新顺序重写蓝图的 externalFields 并刷新面板。

    [BepInPlugin("SeldeVia.BpFieldDragSort", "BpFieldDragSort", "0.1.0")]
    public sealed class BpFieldDragSortPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake before patching, so the static session code can log as soon as any
        /// hook fires.
        /// </summary>
        internal static ManualLogSource Log;
        static ConfigEntry<bool> _enabled;

        public void Awake()
        {
            Log = Logger;
            _enabled = Config.Bind("General", "Enabled", true,
                "Enable drag-sort of blueprint properties in the Blueprint Browser.\n在蓝图库中启用蓝图属性拖动排序。");
            // Returning here skips patching, so no handles are ever created; Update still calls
            // Tick, which then walks an empty handle map and does nothing.
            if (!_enabled.Value) { Log.LogInfo("disabled by config"); return; }

            try { new Harmony("SeldeVia.BpFieldDragSort").PatchAll(typeof(Patches)); }
            catch (Exception e) { Log.LogError("Harmony install failed, mod disabled: " + e); return; }

            // ModuleVersionId is a GUID; the "N" format gives 32 hex digits with no hyphens, and
            // the first 8 serve as a short build tag in the log.
            string build = typeof(BpFieldDragSortPlugin).Assembly.ManifestModule.ModuleVersionId.ToString("N");
            Log.LogInfo("BpFieldDragSort 0.1.0 build=" + build.Substring(0, 8) + " hooks installed");
        }

        public void Update() { DragSession.Tick(); }

        // 日志守门：同一根因的警告 10 秒只记一次（节流）。
        static readonly Dictionary<string, float> WarnSlots = new Dictionary<string, float>();
        /// <summary>
        /// Throttles per key using unscaled time, so a paused timescale still counts. Example: with
        /// one key, a warning at 3s is logged, one at 9s is dropped (6 &lt; 10), and one at 13.5s
        /// is logged. Only logged calls update the stamp, and keys are never removed.
        /// </summary>
        internal static void WarnOncePer(string key, string message)
        {
            float now = Time.unscaledTime;
            float last;
            if (WarnSlots.TryGetValue(key, out last) && now - last < 10f) return;
            WarnSlots[key] = now;
            Log.LogWarning(message);
        }
    }

    /// <summary>
    /// The postfix also runs after the Refresh calls that ApplyOrder and SnapBack make, so handles
    /// are re-placed once the panel rebuilds in the new order.
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        // 每次 Refresh 之后新建/重定位句柄。
        [HarmonyPostfix, HarmonyPatch(typeof(UIBlueprintInspector), nameof(UIBlueprintInspector.Refresh))]
        public static void AfterRefresh(UIBlueprintInspector __instance) { DragSession.OnInspectorRefresh(__instance); }
    }

    // ---------------------------------------------------------------------
    // 拖动会话：同一时间只有一行在拖动。
    // ---------------------------------------------------------------------
    static class DragSession
    {
        /// <summary>
        /// SlotY(i) = SlotY0 - Pitch*i; for example, slot 2 is at -260. Only the free-position mode
        /// uses this, and it assumes rows sit at this fixed pitch.
        /// </summary>
        const float SlotY0 = -160f, Pitch = 50f; // 行顶槽位与步长
        /// <summary>
        /// EdgeZone is measured in screen pixels from the viewport edge. ScrollSpeed is in content
        /// units per second and is divided by the content height before it is applied to the
        /// normalized scroll position.
        /// </summary>
        const float EdgeZone = 44f, ScrollSpeed = 260f;
        const string HandleName = "bpt-drag-handle";

        /// <summary>
        /// Private inspector fields are read by name; only the first fieldEntryActiveCount entries
        /// of fieldEntryList are in use.
        /// </summary>
        static readonly FieldInfo FiRows = AccessTools.Field(typeof(UIBlueprintInspector), "fieldEntryList");
        static readonly FieldInfo FiCount = AccessTools.Field(typeof(UIBlueprintInspector), "fieldEntryActiveCount");
        /// <summary>
        /// Maps each row to its handle; entries are never removed, and a destroyed handle compares
        /// equal to null and is recreated.
        /// </summary>
        static readonly Dictionary<UIBpFieldEntry, GameObject> Handles = new Dictionary<UIBpFieldEntry, GameObject>();
        static readonly HashSet<int> DiagLogged = new HashSet<int>();

        static bool _dragging;
        static UIBlueprintInspector _insp;
        static List<UIBpFieldEntry> _order;                      // 会话开始时的激活行顺序
        static readonly List<float> _xs = new List<float>();     // 每行的 x（会话期间不动，计算槽位用）
        static UIBpFieldEntry _row;                              // 被抓住的行
        static int _dragIdx = -1, _target = -1;                  // 被抓的行 / 目标槽位（0 = 顶端）
        static float _grabDY;                                    // 抓取点相对槽位的偏移
        static RectTransform _parent;
        static RectTransform _viewport;
        static ScrollRect _scroll;
        static RectTransform _content;
        static Camera _uiCam;
        static bool _layoutMode;                                 // 父级或内容上挂有 LayoutGroup 时
        static CanvasGroup _dragGroup;                           // 拖动时临时 CanvasGroup.alpha=0.62，结束时还原

        /// <summary>
        /// The catch keeps a handle failure from propagating into the game's own Refresh call.
        /// </summary>
        public static void OnInspectorRefresh(UIBlueprintInspector insp)
        {
            try { EnsureHandles(insp); }
            catch (Exception e) { BpFieldDragSortPlugin.WarnOncePer("ensure", "ensure drag handles failed: " + e); }
        }

        static bool IsBrowser(UIBlueprintInspector insp) { return insp != null && insp.usage == UIBlueprintInspector.EUsage.BlueprintBrowser; }

        // 当前可排序的行：前 count 个激活行（按 fieldEntryList 原顺序）。
        static List<UIBpFieldEntry> ActiveRows(UIBlueprintInspector insp)
        {
            // Takes only the first count entries and skips null or inactive ones, so indices into
            // this list are session positions, not fieldEntryList indices.
            var list = new List<UIBpFieldEntry>();
            var rows = FiRows.GetValue(insp) as List<UIBpFieldEntry>;
            int count = (int)FiCount.GetValue(insp);
            for (int i = 0; i < count && rows != null && i < rows.Count; i++)
                if (rows[i] != null && rows[i].active) list.Add(rows[i]);
            return list;
        }

        /// <summary>
        /// Creates handles lazily, and only for indices below count. Rows beyond count, or in any
        /// usage other than BlueprintBrowser, keep their handle but have it hidden. Tick later
        /// overrides visibility every frame.
        /// </summary>
        static void EnsureHandles(UIBlueprintInspector insp)
        {
            bool browser = IsBrowser(insp);
            var rows = FiRows.GetValue(insp) as List<UIBpFieldEntry>;
            int count = (int)FiCount.GetValue(insp);
            if (rows == null) return;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null) continue;
                GameObject go;
                if (!Handles.TryGetValue(row, out go) || go == null)
                {
                    if (i >= count) continue; // 只给会被激活的行建句柄
                    go = CreateHandle(row);
                    Handles[row] = go;
                }
                if (i >= count || !browser) { go.SetActive(false); continue; }
                var zone = go.transform as RectTransform;
                if (zone != null) PositionHandle(row, zone);
            }
        }

        // 句柄 = 挂在行上的透明 Image（alpha 0，但 raycastTarget=true 仍可接收拖动），默认隐藏。
        static GameObject CreateHandle(UIBpFieldEntry row)
        {
            // When rt is null, the handle hangs on the name input instead; PositionHandle then
            // returns early, because the handle's parent is not rt, and the defaults set below
            // remain.
            Transform parent = (row.rt != null) ? row.rt : row.fieldNameUIInput.transform;
            var go = new GameObject(HandleName, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var zone = (RectTransform)go.transform;
            // Anchoring to the top-right corner makes the anchoredPosition offsets in
            // PositionHandle relative to the row's top-right.
            zone.anchorMin = new Vector2(1f, 1f); zone.anchorMax = new Vector2(1f, 1f); zone.pivot = new Vector2(0.5f, 0.5f);
            zone.sizeDelta = new Vector2(100f, 20f);
            var img = go.AddComponent<Image>();
            // Alpha 0 keeps the handle invisible, while raycastTarget lets the EventSystem deliver
            // drag events to DragHandleMono.
            img.color = new Color(1, 1, 1, 0); img.raycastTarget = true;
            go.AddComponent<DragHandleMono>().Row = row;
            go.SetActive(false);
            PositionHandle(row, zone);
            return go;
        }

        // 句柄宽约为行宽的 27%（限制在 60..140），高 20，贴行右缘内 8px，中心位于行高 1/4 处。
        static void PositionHandle(UIBpFieldEntry row, RectTransform zone)
        {
            try
            {
                RectTransform rowRt = row.rt;
                if (rowRt == null || zone.parent != rowRt) return;
                // Example: a row 400 wide and 48 high gives w = 108 and a position of (-62, -12).
                // A row 200 wide would give 54, which is clamped up to 60. A row 16 high is
                // treated as 24.
                float w = Mathf.Clamp(rowRt.rect.width * 0.27f, 60f, 140f), h = 20f;
                float rh = Mathf.Max(24f, rowRt.rect.height);
                zone.sizeDelta = new Vector2(w, h);
                zone.anchoredPosition = new Vector2(-8f - w * 0.5f, -rh * 0.25f);
            }
            catch (Exception e) { BpFieldDragSortPlugin.WarnOncePer("zone", "position handle failed: " + e); }
        }

        // ---------------- 会话 ----------------
        public static void BeginDrag(UIBpFieldEntry row)
        {
            // Ignores a second drag while one is active; a single row has nothing to reorder.
            if (_dragging || row == null) return;
            var insp = row.parent;
            if (insp == null || !insp.active || !IsBrowser(insp)) return;
            var order = ActiveRows(insp);
            int idx = order.IndexOf(row);
            if (idx < 0 || order.Count < 2) return;

            _insp = insp; _order = order; _row = row; _dragIdx = idx; _target = idx;
            _dragging = true;
            _xs.Clear();
            // Each row's x is captured once, so rows moved during the drag keep their horizontal
            // position.
            for (int i = 0; i < order.Count; i++) _xs.Add(order[i].rt.anchoredPosition.x);
            _parent = (RectTransform)row.rt.parent;
            _scroll = insp.inspectorScroll;
            _viewport = _scroll != null ? _scroll.viewport : null;
            // Without a ScrollRect, the row parent stands in as content, and auto-scroll never
            // runs because the viewport is null.
            _content = _scroll != null ? _scroll.content : _parent;
            var canvas = _parent.GetComponentInParent<Canvas>();
            _uiCam = canvas != null ? canvas.worldCamera : null; // ScreenSpaceOverlay → null
            _layoutMode = _parent.GetComponent<LayoutGroup>() != null
                || (_content != null && _content.GetComponent<LayoutGroup>() != null);

            // The offset between the row's y and the pointer's local y keeps the row from jumping
            // to the pointer. Example: a row at -210 with the pointer at -200 gives -10.
            _grabDY = row.rt.anchoredPosition.y - PointerLocal(Input.mousePosition).y;
            // 只临时把被抓行整体 CanvasGroup.alpha 调暗一点，不动 raycastTarget/Selectable。
            try
            {
                // Reuses an existing CanvasGroup, otherwise adds one; an added group stays on the
                // row with alpha restored to 1.
                var cg = row.rt.GetComponent<CanvasGroup>();
                if (cg == null) cg = row.rt.gameObject.AddComponent<CanvasGroup>();
                cg.alpha = 0.62f;
                _dragGroup = cg;
            }
            catch (Exception e) { BpFieldDragSortPlugin.WarnOncePer("alpha", "row alpha failed: " + e); }

            LogDiagnosticsOnce(insp, row);
            BpFieldDragSortPlugin.Log.LogInfo("drag start idx=" + _dragIdx + " rows=" + order.Count);
        }

        static void LogDiagnosticsOnce(UIBlueprintInspector insp, UIBpFieldEntry row)
        {
            try
            {
                // HashSet.Add returns false for an inspector already seen, so diagnostics print
                // once per inspector instance.
                if (insp == null || !DiagLogged.Add(insp.GetInstanceID())) return;
                var rt = row.rt;
                BpFieldDragSortPlugin.Log.LogInfo("diag anchors=" + rt.anchorMin + "/" + rt.anchorMax + " pivot=" + rt.pivot
                    + " size=" + rt.rect.size + " pos=" + rt.anchoredPosition
                    + " parent=" + _parent.name + " parentSize=" + _parent.rect.size
                    + " layout=" + (_layoutMode ? "yes" : "no") + " rows=" + _order.Count);
                var del = (row.delBtn != null) ? row.delBtn.transform as RectTransform : null;
                RectTransform zone = null; GameObject zgo;
                if (Handles.TryGetValue(row, out zgo) && zgo != null) zone = (RectTransform)zgo.transform;
                BpFieldDragSortPlugin.Log.LogInfo("diag delBtn=" + (del != null ? del.name : "null") + " delBtnRT=" + (del != null ? del.rect.ToString() : "-")
                    + " zone=" + (zone != null ? zone.anchoredPosition + " size=" + zone.sizeDelta : "-")
                    + " rowsText=" + string.Join("|", _order.ConvertAll(e => e.rt.anchoredPosition.y.ToString("0")).ToArray()));
            }
            catch (Exception e) { BpFieldDragSortPlugin.WarnOncePer("diag", "diagnostics failed: " + e); }
        }

        public static void OnDragged() { }   

        public static void EndDrag()
        {
            // Clearing _dragging first stops Tick from moving rows while the order is applied. On
            // failure, SnapBack redraws the rows from the blueprint's fields.
            if (!_dragging) return;
            _dragging = false;
            RestoreRowAlpha();
            try { ApplyOrder(); }
            catch (Exception e) { BpFieldDragSortPlugin.WarnOncePer("apply", "apply order failed: " + e); SnapBack(); }
            // _dragIdx and _target are left as they are; they are read only while a drag is
            // active.
            _order = null; _row = null; _insp = null;
        }

        static void RestoreRowAlpha()
        {
            if (_dragGroup != null)
            {
                try { _dragGroup.alpha = 1f; } catch { }
                _dragGroup = null;
            }
        }

        static void SnapBack()
        {
            // Uses the same Refresh arguments as ApplyOrder, and swallows exceptions so EndDrag
            // always finishes clearing state.
            try { if (_insp != null && _insp.active) _insp.Refresh(true, false, true, false); }
            catch { }
        }

        /// <summary>
        /// Visibility updates even when idle. A drag is cancelled if its row or inspector
        /// disappears or deactivates, without touching the blueprint.
        /// </summary>
        public static void Tick()
        {
            UpdateHandleVisibility();
            if (!_dragging) return;
            if (_row == null || _insp == null || !_insp.active || _order == null) { Cancel(); return; }
            AutoScroll();
            PositionRows(Input.mousePosition);
        }

        static void UpdateHandleVisibility()
        {
            // 拖动时只显示被抓行的句柄；否则只显示鼠标所在行（mouseIn）的句柄。
            foreach (var kv in Handles)
            {
                var row = kv.Key;
                if (row == null || kv.Value == null) continue;
                bool show;
                if (_dragging) show = ReferenceEquals(row, _row);
                else
                {
                    var insp = row.parent;
                    // When idle, only the hovered active row in an active browser inspector shows
                    // a grip.
                    show = insp != null && insp.active && IsBrowser(insp) && row.active && row.mouseIn;
                }
                if (kv.Value.activeSelf != show) kv.Value.SetActive(show);
            }
        }

        static void Cancel()
        {
            // Unlike EndDrag, this neither writes the order nor refreshes the panel.
            _dragging = false;
            RestoreRowAlpha();
            _order = null; _row = null; _insp = null;
        }

        // 指针靠近视口上/下边缘时自动滚动。
        static void AutoScroll()
        {
            // The height guard avoids dividing by a zero or near-zero content height below.
            if (_viewport == null || _scroll == null || _content == null || _content.rect.height <= 1f) return;
            var wc = new Vector3[4];
            _viewport.GetWorldCorners(wc);
            // World corner 0 is bottom-left and corner 1 is top-left; their y values are compared
            // directly with the screen-space mouse y.
            float top = wc[1].y, bottom = wc[0].y, my = Input.mousePosition.y;
            float scrollDelta = 0f;
            // Example: a pointer 22 px inside the top zone gives a factor of 0.5, so 130 units/s;
            // at dt 0.016 that is 2.08, and over a content height of 1000 it adds 0.00208 to the
            // normalized position, scrolling toward the top.
            if (my > top - EdgeZone) scrollDelta = ScrollSpeed * Mathf.Clamp01((my - (top - EdgeZone)) / EdgeZone) * Time.unscaledDeltaTime;
            else if (my < bottom + EdgeZone) scrollDelta = -ScrollSpeed * Mathf.Clamp01((bottom + EdgeZone - my) / EdgeZone) * Time.unscaledDeltaTime;
            if (Mathf.Abs(scrollDelta) > 0.0001f)
                _scroll.verticalNormalizedPosition = Mathf.Clamp01(_scroll.verticalNormalizedPosition + scrollDelta / _content.rect.height);
        }

        static void PositionRows(Vector2 pointer)
        {
            int n = _order.Count;
            if (_layoutMode)
            {
                // 布局模式：只改被抓行的兄弟顺序，排版交给 LayoutGroup。
                int slot = LayoutTargetSlot(pointer);
                if (slot != _target)
                {
                    _target = slot;
                    // Layout mode only changes the grabbed row's sibling index, and only when the
                    // target slot changes.
                    _row.rt.SetSiblingIndex(Mathf.Clamp(slot, 0, n - 1));
                }
                return;
            }
            // Free mode clamps the row between the bottom and top slots; with 4 rows that range is
            // [-310, -160]. For y = -237, (-160 + 237)/50 = 1.54, which rounds to slot 2.
            float y = PointerLocal(pointer).y + _grabDY;
            float yBottom = SlotY(n - 1), yTop = SlotY(0);
            y = Mathf.Clamp(y, yBottom, yTop);
            _row.rt.anchoredPosition = new Vector2(_xs[_dragIdx], y);
            int nearestSlot = Mathf.Clamp(Mathf.RoundToInt((SlotY(0) - y) / Pitch), 0, n - 1);
            if (nearestSlot != _target) { _target = nearestSlot; ShiftOthers(); }
        }

        // 布局模式下的目标槽位：指针位于其上方的第一行；都不满足时为最后一行。
        static int LayoutTargetSlot(Vector2 pointer)
        {
            // Returns the first row, in session order, whose pivot lies below the pointer in
            // parent space.
            float py = PointerLocal(pointer).y;
            int n = _order.Count;
            for (int i = 0; i < n; i++)
            {
                var rt = _order[i].rt;
                if (rt == null) continue;
                float yi = _parent.InverseTransformPoint(rt.position).y;
                if (py > yi) return Mathf.Clamp(i, 0, n - 1);
            }
            return Mathf.Clamp(n - 1, 0, n - 1);
        }

        // 按目标槽位让其它行让位。
        static void ShiftOthers()
        {
            // Example: dragIdx 1 and target 3 move rows 2 and 3 up to slots 1 and 2, while row 0
            // stays. dragIdx 3 and target 1 move rows 1 and 2 down to slots 2 and 3.
            int n = _order.Count;
            for (int i = 0; i < n; i++)
            {
                if (i == _dragIdx) continue;                       // 被抓的行由 Update 跟手
                int slot = i;
                if (i < _dragIdx && i >= _target) slot = i + 1;    // 后移一个槽位
                else if (i > _dragIdx && i <= _target) slot = i - 1; // 前移一个槽位
                _order[i].rt.anchoredPosition = new Vector2(_xs[i], SlotY(slot));
            }
        }

        // 按拖动后的可视顺序重写蓝图的 externalFields，然后刷新面板。
        static void ApplyOrder()
        {
            if (_insp == null || _order == null) return;
            // Sorting a copy keeps _order, and the index it holds, intact for the log line.
            var sorted = new List<UIBpFieldEntry>(_order);
            // The final order is read back from what the drag left on screen: sibling index in
            // layout mode, otherwise descending y as placed by PositionRows and ShiftOthers.
            if (_layoutMode)
                sorted.Sort((a, b) => SiblingOf(a).CompareTo(SiblingOf(b)));
            else
                sorted.Sort((a, b) => YOf(b).CompareTo(YOf(a)));   // Y 从大到小 = 从上到下
            int n = sorted.Count;
            var bp = _insp.blueprint;
            if (bp != null)
            {
                // Rebuilds externalFields in full as "name:value;" per row, escaping and
                // validating each part; a drag always involves at least two rows.
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < n; i++)
                {
                    var e = sorted[i];
                    sb.Append(BlueprintData.Validate(bp.ExternalFieldEscape(e.fieldNameInput.text)));
                    sb.Append(':');
                    sb.Append(BlueprintData.Validate(bp.ExternalFieldEscape(e.valueInput.text)));
                    sb.Append(';');
                }
                bp.externalFields = sb.ToString();
            }
            // Refresh rebuilds the rows from the new externalFields, and the postfix then
            // re-places the handles.
            _insp.Refresh(true, false, true, false);
            BpFieldDragSortPlugin.Log.LogInfo("drag done: idx " + _dragIdx + " -> " + _target + " of " + n + " (layout=" + _layoutMode + ")");
        }

        static int SiblingOf(UIBpFieldEntry e) { return (e != null && e.rt != null) ? e.rt.GetSiblingIndex() : 0; }
        static float YOf(UIBpFieldEntry e) { return (e != null && e.rt != null) ? e.rt.anchoredPosition.y : 0f; }

        static float SlotY(int index) { return SlotY0 - Pitch * index; }
        /// <summary>
        /// Falls back to (0, 0) when the screen point cannot be mapped into the parent rect.
        /// </summary>
        static Vector2 PointerLocal(Vector2 pointer)
        {
            Vector2 p;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(_parent, pointer, _uiCam, out p)
                ? p : Vector2.zero;
        }
    }

    // 挂在句柄小 Image 上，把拖拽事件转给会话。
    public sealed class DragHandleMono : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Set by CreateHandle; it is the row whose drag this handle starts.
        /// </summary>
        public UIBpFieldEntry Row;
        public void OnBeginDrag(PointerEventData eventData) { DragSession.BeginDrag(Row); }
        /// <summary>
        /// Row movement is driven by Tick every frame rather than by these drag events.
        /// </summary>
        public void OnDrag(PointerEventData eventData) { DragSession.OnDragged(); }
        public void OnEndDrag(PointerEventData eventData) { DragSession.EndDrag(); }
    }
}
