using Ionic.Zip;

namespace Jalmevik.Forest
{
	/// <summary>
	/// Zip packages as the updaters use them.
	/// </summary>
	public static class Zip
	{
		/// <summary>
		/// Extracts every entry of zipFile into dir, replacing files already there.
		/// </summary>
		public static void Decompress(string zipFile, string dir)
		{
			using (ZipFile zip = ZipFile.Read(zipFile))
			{
				zip.ExtractAll(dir, ExtractExistingFileAction.OverwriteSilently);
			}
		}
	}
}
