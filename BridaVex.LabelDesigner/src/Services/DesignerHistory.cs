/*
 * Keeps undo and redo stacks of DesignTemplate snapshots as compact JSON, with enums written as
 * names, so each template handed back is a new object that shares nothing with the editor's copy.
 * Callers Push the state before an edit. Undo and Redo each store the current template on the
 * other stack and return the popped snapshot, or null when their stack is empty.
 */
using BridaVex.Shared.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVex.LabelDesigner.Services;

public sealed class DesignerHistory
{
    private readonly List<string> _undo = [];
    private readonly List<string> _redo = [];

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    public void Push(DesignTemplate template)
    {
        _undo.Add(JsonSerializer.Serialize(template, JsonOpts));
        // Caps undo at 80 steps by dropping the oldest snapshot.
        if (_undo.Count > 80)
            _undo.RemoveAt(0);
        // A new edit starts a new branch, so the redo steps no longer apply.
        _redo.Clear();
    }

    public DesignTemplate? Undo(DesignTemplate current)
    {
        if (_undo.Count == 0)
            return null;
        _redo.Add(JsonSerializer.Serialize(current, JsonOpts));
        var json = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        return JsonSerializer.Deserialize<DesignTemplate>(json, JsonOpts);
    }

    public DesignTemplate? Redo(DesignTemplate current)
    {
        if (_redo.Count == 0)
            return null;
        _undo.Add(JsonSerializer.Serialize(current, JsonOpts));
        var json = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        return JsonSerializer.Deserialize<DesignTemplate>(json, JsonOpts);
    }
}
