// Stand-in for the game's Blueprint Browser classes (a host program that cannot be had here): the
// members that the plug-in reads, and a Refresh that rebuilds the rows from externalFields.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class BlueprintData
{
    public string externalFields;

    // The game escapes and validates each part; here text is kept as it is.
    public string ExternalFieldEscape(string text) { return text; }
    public static string Validate(string text) { return text; }
}

public class UIBpFieldEntry : MonoBehaviour
{
    public RectTransform rt;
    public UIBlueprintInspector parent;
    public bool active, mouseIn;
    public InputField fieldNameInput, valueInput;
    public Component fieldNameUIInput;
    public Button delBtn;
}

public class UIBlueprintInspector : MonoBehaviour
{
    public enum EUsage { Inspector, BlueprintBrowser }

    public EUsage usage;
    public bool active;
    public ScrollRect inspectorScroll;
    public BlueprintData blueprint;

    List<UIBpFieldEntry> fieldEntryList = new List<UIBpFieldEntry>();
    int fieldEntryActiveCount;

    /// <summary>
    /// Row i shows "name:value" field i of externalFields, at sibling index i and y = -160 - 50 i;
    /// rows past the count go inactive. The four switches make no difference here. Not inlined,
    /// since Harmony patches it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh(bool arg0, bool arg1, bool arg2, bool arg3)
    {
        var fields = (blueprint.externalFields ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        fieldEntryActiveCount = fields.Length;
        for (int i = fields.Length; i < fieldEntryList.Count; i++) fieldEntryList[i].active = false;
        for (int i = 0; i < fields.Length; i++)
        {
            if (i == fieldEntryList.Count) fieldEntryList.Add(NewRow());
            var row = fieldEntryList[i];
            // The row's own transform, not the rt field that the plug-in reads.
            var place = (RectTransform)row.transform;
            place.anchoredPosition = new Vector2(0f, -160f - 50f * i);
            place.SetSiblingIndex(i);
            row.active = true;
            int colon = fields[i].IndexOf(':');
            row.fieldNameInput.text = colon < 0 ? fields[i] : fields[i].Substring(0, colon);
            row.valueInput.text = colon < 0 ? "" : fields[i].Substring(colon + 1);
        }
    }

    // A row 400 by 48 under the scroll content, pivot at its top-left, with its inputs and button.
    UIBpFieldEntry NewRow()
    {
        var row = Part<UIBpFieldEntry>("field-entry", inspectorScroll.content);
        row.rt = (RectTransform)row.transform;
        row.rt.pivot = new Vector2(0f, 1f);
        row.rt.sizeDelta = new Vector2(400f, 48f);
        row.parent = this;
        row.fieldNameInput = Part<InputField>("name", row.rt);
        row.fieldNameUIInput = row.fieldNameInput;
        row.valueInput = Part<InputField>("value", row.rt);
        row.delBtn = Part<Button>("del", row.rt);
        return row;
    }

    static T Part<T>(string name, Transform parent) where T : Component, new()
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }
}
