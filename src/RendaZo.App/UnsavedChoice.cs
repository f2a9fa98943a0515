namespace RendaZo.App;

/// <summary>The answers to a prompt about unsaved changes.</summary>
public enum UnsavedChoice
{
    /// <summary>
    /// Cancel is meant to abort the action that raised the prompt.
    /// </summary>
    Save,
    Discard,
    Cancel
}
