// The example: loads the plug-in, opens a Blueprint Browser on the given fields, hovers row FROM,
// drags it to row TO and prints the result.
// Usage: dotnet run --project example -- "<externalFields>" FROM TO [layout]
using System;
using System.Linq;

if (args.Length < 3)
{
    Console.WriteLine("usage: dotnet run --project example -- \"<externalFields>\" FROM TO [layout]");
    return 1;
}
int from = int.Parse(args[1]), to = int.Parse(args[2]);

Host.Load();
var insp = Host.Open(args[0], args.Length > 3 && args[3] == "layout");
var rows = Host.Rows(insp);
if (from < rows.Count) rows[from].mouseIn = true;
Host.Frame();
Console.WriteLine("handles shown on rows: " + string.Join(" ", Enumerable.Range(0, rows.Count)
    .Where(i => Host.Handle(rows[i]) != null && Host.Handle(rows[i]).gameObject.activeSelf)));

if (!Host.Drag(insp, from, to)) Console.WriteLine("row " + from + " has no drag handle");
Console.WriteLine("rows: " + string.Join(" ", Host.Rows(insp).Select(r => r.fieldNameInput.text)));
Console.WriteLine("verticalNormalizedPosition: " + insp.inspectorScroll.verticalNormalizedPosition.ToString("0.000"));
Console.WriteLine("externalFields: " + insp.blueprint.externalFields);
return 0;
