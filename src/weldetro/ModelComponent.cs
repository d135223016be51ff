namespace weldetro
{
	/// <summary>
	/// Model component types. ComponentConfigPanel keeps one as its serialised componentType.
	/// </summary>
	public class ModelComponent
	{
		/// <summary>
		/// No caller names a value; a panel's field defaults to 0.
		/// </summary>
		public enum EModelComponentType
		{
		}
	}
}
