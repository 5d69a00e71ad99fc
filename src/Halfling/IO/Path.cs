namespace Halfling.IO
{
	/// <summary>
	/// A file system path, relative or rooted, as written.
	/// </summary>
	public class Path
	{
		private readonly string _path;

		public Path(string path)
		{
			_path = path;
		}

		public bool IsRooted => System.IO.Path.IsPathRooted(_path);

		/// <summary>
		/// Whether the path starts at the current directory explicitly ("./" or ".\").
		/// </summary>
		public bool IsExplicitCurrentDirectory => _path.StartsWith("./") || _path.StartsWith(".\\");

		public static implicit operator string(Path path) => path._path;

		public override string ToString() => _path;
	}
}
