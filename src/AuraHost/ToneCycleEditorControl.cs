namespace AuraHost;

/// <summary>Edits one wave cycle of a tone.</summary>
internal sealed class ToneCycleEditorControl : Control
{
}
