namespace weldetro
{
	/// <summary>
	/// Information panel of the component configuration dialog. ComponentConfigPinion calls its
	/// inherited Setup to reload it after a pinion change.
	/// </summary>
	public class ComponentInfo : ComponentConfigPanel
	{
	}
}
