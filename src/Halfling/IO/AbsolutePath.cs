namespace Halfling.IO
{
	/// <summary>
	/// A fully qualified file system path.
	/// </summary>
	public class AbsolutePath
	{
		private readonly string _path;

		public AbsolutePath(string path)
		{
			_path = System.IO.Path.GetFullPath(path);
		}

		/// <summary>
		/// The folder containing this path.
		/// </summary>
		public string Directory => System.IO.Path.GetDirectoryName(_path);

		public static AbsolutePath operator /(AbsolutePath basePath, Path relative) => new AbsolutePath(System.IO.Path.Combine(basePath, relative));

		public static implicit operator string(AbsolutePath path) => path?._path;

		public override string ToString() => _path;
	}
}
