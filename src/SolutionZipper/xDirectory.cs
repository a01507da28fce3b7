using System.IO;

namespace SolutionZipper
{
	/// <summary>Directory operations that System.IO.Directory does not have</summary>
	internal class xDirectory
	{
		/// <summary>Copy a directory and all of its contents</summary>
		public static void Copy(string src, string dst) {
			string[] files = Directory.GetFiles(src);
			// CreateDirectory accepts an existing dst, and File.Copy overwrites, so copying onto
			// an existing tree merges into it.
			Directory.CreateDirectory(dst);
			foreach (string filename in files) {
				File.Copy(filename, Path.Combine(dst, Path.GetFileName(filename)), true);
			}
			foreach (string dname in Directory.GetDirectories(src)) {
				Copy(dname, Path.Combine(dst, Path.GetFileName(dname)));
			}
		}
	}
}
