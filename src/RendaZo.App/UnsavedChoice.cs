namespace RendaZo.App;

/// <summary>The answers to a prompt about unsaved changes.</summary>
public enum UnsavedChoice
{
    Save,
    Discard,
    /// <summary>
    /// Cancel is meant to abort the action that raised the prompt.
    /// </summary>
    Cancel
}
