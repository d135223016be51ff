namespace weldetro
{
	/// <summary>
	/// One named setting. QuickFlybarless only makes an empty List&lt;Property&gt;; no member is used.
	/// </summary>
	public class Property
	{
	}
}
