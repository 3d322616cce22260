// Stand-in for Valheim's SoftReference<T>: a reference to an asset that is loaded on demand. Here
// the asset is always at hand; Load and Release only count the holders.
namespace SoftReferenceableAssets
{
	public class SoftReference<T> where T : UnityEngine.Object
	{
		private readonly T m_asset;
		private int m_loads;

		public SoftReference(T asset)
		{
			m_asset = asset;
		}

		public T Asset => m_asset;

		public void Load() => m_loads++;

		public void Release()
		{
			if (m_loads > 0)
			{
				m_loads--;
			}
		}
	}
}
