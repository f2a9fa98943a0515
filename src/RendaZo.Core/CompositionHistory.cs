namespace RendaZo.Core;

/// <summary>
/// Undo and redo for an <see cref="ImageComposition"/>: each step restores the tree, label, flags
/// and pending-changes state as they were when it was remembered.
/// </summary>
public sealed class CompositionHistory
{
    private readonly Stack<ImageComposition.Snapshot> _undo = new();
    private readonly Stack<ImageComposition.Snapshot> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Called before each edit; a new edit ends the redo trail.</summary>
    public void Remember(ImageComposition composition)
    {
        _undo.Push(composition.Capture());
        _redo.Clear();
    }

    public void Undo(ImageComposition composition)
    {
        if (!_undo.TryPop(out var previous)) return;
        _redo.Push(composition.Capture());
        composition.Restore(previous);
    }

    public void Redo(ImageComposition composition)
    {
        if (!_redo.TryPop(out var next)) return;
        _undo.Push(composition.Capture());
        composition.Restore(next);
    }

    /// <summary>Undoes an edit that threw part-way, leaving nothing to redo.</summary>
    public void RollbackLast(ImageComposition composition)
    {
        if (_undo.TryPop(out var previous)) composition.Restore(previous);
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
