// Stand-in for the control system's file API (no registry serves it): the members the driver calls,
// handing on to System.IO.
using System.Text;

namespace Crestron.SimplSharp.CrestronIO
{
	public static class Path
	{
		public static string Combine(string path1, string path2) { return System.IO.Path.Combine(path1, path2); }
	}

	public static class File
	{
		public static bool Exists(string path) { return System.IO.File.Exists(path); }

		public static void Delete(string path) { System.IO.File.Delete(path); }

		public static void Move(string sourceFileName, string destFileName) { System.IO.File.Move(sourceFileName, destFileName); }
	}

	public static class Directory
	{
		public static bool Exists(string path) { return System.IO.Directory.Exists(path); }

		public static void CreateDirectory(string path) { System.IO.Directory.CreateDirectory(path); }
	}

	public class StreamReader : System.IO.StreamReader
	{
		public StreamReader(string path, Encoding encoding) : base(path, encoding) { }
	}

	public class StreamWriter : System.IO.StreamWriter
	{
		public StreamWriter(string path, bool append, Encoding encoding) : base(path, append, encoding) { }
	}
}
