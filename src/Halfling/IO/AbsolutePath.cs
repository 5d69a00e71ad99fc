namespace Halfling.IO
{
	/// <summary>
	/// A file or folder path made absolute.
	/// </summary>
	public class AbsolutePath
	{
		private readonly string _path;

		public AbsolutePath(string path)
		{
			_path = System.IO.Path.GetFullPath(path);
		}

		public override string ToString() => _path;
	}
}
