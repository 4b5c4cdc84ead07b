/*
 * Exercises the pak archive code through three paths: building a pak from a folder and reading it
 * back, resolving extraction targets through the private static Form1.GetExtractPath via
 * reflection, and opening hand-built paks whose headers or entries are broken. Every test works in
 * its own fresh temp folder and deletes it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Xunit;

namespace PakBrowser.Tests
{
	public class PakBrowserTests
	{
		static string NewTempFolder()
		{
			string path = Path.Combine(Path.GetTempPath(), "pakbrowser-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		[Fact]
		public void CreateThenOpenListsLowercasedNamesAndReturnsEachFilesBytes()
		{
			string root = NewTempFolder();
			string input = Path.Combine(root, "in");
			Directory.CreateDirectory(Path.Combine(input, "sub"));
			byte[] upper = Encoding.ASCII.GetBytes("upper-case name");
			// The byte cast wraps, so the 5000 bytes cycle through multiples of 7 modulo 256,
			// giving binary content much longer than the text file.
			byte[] nested = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
			File.WriteAllBytes(Path.Combine(input, "READ.ME"), upper);
			File.WriteAllBytes(Path.Combine(input, "sub", "Data.Bin"), nested);
			string pakPath = Path.Combine(root, "out.pak");

			Pak.Create(input, pakPath);
			Pak pak = new Pak(pakPath);
			try
			{
				var names = pak.fileInfo.Select(f => f.name).ToList();
				// Names are sorted ordinally because the listing order is not asserted, and
				// Path.Combine supplies the platform separator that the stored subfolder name is
				// expected to use.
				Assert.Equal(new[] { "read.me", Path.Combine("sub", "data.bin") }, names.OrderBy(n => n, StringComparer.Ordinal));
				Assert.Equal(upper, pak.GetFileData(names.IndexOf("read.me")));
				Assert.Equal(nested, pak.GetFileData(names.IndexOf(Path.Combine("sub", "data.bin"))));
			}
			finally
			{
				pak.Dispose();
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void ExtractPathStaysBelowTheChosenFolder()
		{
			MethodInfo getExtractPath = typeof(Form1).GetMethod("GetExtractPath", BindingFlags.NonPublic | BindingFlags.Static);
			// Invoke takes a null target because the method is static.
			Func<string, string, string> resolve = (folder, entry) => (string)getExtractPath.Invoke(null, new object[] { folder, entry });
			string root = NewTempFolder();
			string chosen = Path.Combine(root, "out");

			Assert.Equal(Path.Combine(chosen, "sub", "x.dat"), resolve(chosen, "sub\\x.dat"));
			Assert.Null(resolve(chosen, "..\\x.dat"));
			// out2 shares the prefix of the chosen folder out, so this checks that a sibling
			// folder with a matching prefix is also rejected.
			Assert.Null(resolve(chosen, "..\\out2\\x.dat"));
			Directory.Delete(root, true);
		}

		// A pak whose header names the given magic, version and index length, with the index deflated
		// right after the 16-byte header.
		static string WritePak(string folder, string magic, byte version, int indexLength, byte[] index)
		{
			var deflated = new MemoryStream();
			var dos = new DeflaterOutputStream(deflated);
			dos.Write(index, 0, index.Length);
			// Finish writes the deflate trailer without closing the MemoryStream, so
			// deflated.Length and ToArray see the complete stream.
			dos.Finish();
			var file = new MemoryStream();
			var bw = new BinaryWriter(file);
			bw.Write(Encoding.ASCII.GetBytes(magic));
			bw.Write(version);
			// 16 is the header size: 3 magic bytes, 1 version byte and three ints.
			bw.Write(16);
			bw.Write(indexLength);
			bw.Write((int)deflated.Length);
			bw.Write(deflated.ToArray());
			string path = Path.Combine(folder, magic + version + "-" + indexLength + ".pak");
			File.WriteAllBytes(path, file.ToArray());
			return path;
		}

		static byte[] Index(string name, uint offset, uint end)
		{
			var ms = new MemoryStream();
			var bw = new BinaryWriter(ms);
			bw.Write(1);
			bw.Write(name.Length);
			bw.Write(Encoding.ASCII.GetBytes(name));
			bw.Write(offset);
			bw.Write(end);
			return ms.ToArray();
		}

		[Fact]
		public void BrokenPaksAreRefused()
		{
			// One entry named x spanning offsets 16 to 1000, far past the end of the small test
			// file.
			byte[] index = Index("x", 16, 1000);
			string folder = NewTempFolder();
			Assert.Equal("File was not a valid pak file", Assert.Throws<InvalidDataException>(() => new Pak(WritePak(folder, "ZIP", 1, index.Length, index))).Message);
			Assert.Equal("Unknown file version", Assert.Throws<InvalidDataException>(() => new Pak(WritePak(folder, "PAK", 2, index.Length, index))).Message);
			Assert.Equal("Invalid index length", Assert.Throws<InvalidDataException>(() => new Pak(WritePak(folder, "PAK", 1, 3, index))).Message);
			// Declares one more index byte than the deflated data expands to.
			Assert.Equal("Index data is truncated", Assert.Throws<InvalidDataException>(() => new Pak(WritePak(folder, "PAK", 1, index.Length + 1, index))).Message);

			// Opening succeeds because entry bounds are checked only when GetFileData reads an
			// entry.
			Pak pak = new Pak(WritePak(folder, "PAK", 1, index.Length, index));
			Assert.Equal("File entry lies outside the pak file", Assert.Throws<InvalidDataException>(() => pak.GetFileData(0)).Message);
			pak.Dispose();
			Directory.Delete(folder, true);
		}
	}
}
