using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Window that renders a page into a texture; only the dropping of its texture data is used.
	/// </summary>
	public class HtmlWindowCEF : MonoBehaviour
	{
		private byte[] m_TextureData = null;

		/// <summary>
		/// Drops the texture data (ApplicationManager.InvalidateGuiTextureData marks it dirty after).
		/// </summary>
		public void MakeTextureDataNull()
		{
			m_TextureData = null;
		}
	}
}
