namespace AuraHost;

/// <summary>
/// Adds nothing to Form; every behaviour comes from the base class.
/// </summary>
internal sealed class QuickHelpForm : Form
{
}
