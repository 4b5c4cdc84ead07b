/*
 * Builds and reads PAK archives: a 16-byte header, then the raw bytes of each file back to back,
 * then a deflate-compressed index. The index holds a count followed by one entry per file, each
 * with a name and start and end byte offsets. The constructor inflates and parses that index, and
 * GetFileData later seeks into a second handle on the same file. Create writes the file data first
 * and patches the header at the end.
 */
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace PakBrowser
{
	class Pak
	{
		public readonly FileData[] fileInfo;
		private readonly FileStream fileData;

		public byte[] GetFileData(int id)
		{
			// The cast to long keeps a large offset plus size from overflowing before it is
			// compared with the length.
			if((long)fileInfo[id].offset + fileInfo[id].size > fileData.Length)
				throw new InvalidDataException("File entry lies outside the pak file");
			fileData.Position = fileInfo[id].offset;
			byte[] data = new byte[fileInfo[id].size];
			fileData.Read(data, 0, data.Length);
			return data;
		}

		public Pak(string filepath)
		{
			FileStream pakFile = File.OpenRead(filepath);
			BinaryReader br = new BinaryReader(pakFile, Encoding.Default);
			byte[] indexData;
			try
			{
				if(new string(br.ReadChars(3)) != "PAK")
					throw new InvalidDataException("File was not a valid pak file");
				if(br.ReadByte() != 1)
					throw new InvalidDataException("Unknown file version");
				// The offset is where the compressed index starts, and the index length is its
				// inflated size. The third header integer, the deflated length, is not read here.
				uint offset = br.ReadUInt32();
				int indexLength = br.ReadInt32();
				if(indexLength < 4)
					throw new InvalidDataException("Invalid index length");
				indexData = new byte[indexLength];
				br.BaseStream.Position = offset;
				InflaterInputStream iis = new InflaterInputStream(pakFile);
				for(int i = 0; i < indexData.Length;)
				{
					int read = iis.Read(indexData, i, indexData.Length - i);
					if(read <= 0)
						throw new InvalidDataException("Index data is truncated");
					i += read;
				}
			}
			finally
			{
				br.Close();
			}
			MemoryStream ms = new MemoryStream(indexData);
			BinaryReader br2 = new BinaryReader(ms, Encoding.Default);
			int fileCount = br2.ReadInt32();
			// Each entry takes at least 12 bytes (a name length, a start and an end), so the count
			// is capped by the remaining bytes. For example, an index of 28 bytes leaves 24 after
			// the count, which allows at most 2 entries.
			if(fileCount < 0 || fileCount > (ms.Length - ms.Position) / 12)
			{
				br2.Close();
				throw new InvalidDataException("Invalid file count");
			}
			fileInfo = new FileData[fileCount];
			for(int i = 0; i < fileCount; i++)
				fileInfo[i] = new FileData(br2);
			br2.Close();
			// The reader above has already closed its stream, so a fresh handle is opened and
			// stays open for GetFileData until Dispose.
			fileData = File.OpenRead(filepath);
		}

		public void Dispose()
		{
			fileData.Close();
		}

		public struct FileData
		{
			public readonly string name;
			public readonly uint offset;
			public readonly int size;

			public FileData(BinaryReader br)
			{
				int count = br.ReadInt32();
				if(count < 0 || count > br.BaseStream.Length - br.BaseStream.Position)
					throw new InvalidDataException("Invalid file name length");
				name = new string(br.ReadChars(count));
				offset = br.ReadUInt32();
				uint end = br.ReadUInt32();
				// The entry stores an end offset, not a size. An end below the start, or a size
				// too big for an int, is rejected.
				if(end < offset || end - offset > int.MaxValue)
					throw new InvalidDataException("Invalid file entry bounds");
				size = (int)(end - offset);
			}
		}

		public static void Create(string inpath, string outpath)
		{
			FileStream pakFile = File.Create(outpath);
			BinaryWriter bw = new BinaryWriter(pakFile, Encoding.Default);
			try
			{
				bw.Write("PAK".ToCharArray());
				bw.Write((byte)0x01); //version
				// This and the next two writes fill header bytes 4 to 15 with zeros. They are
				// patched once the index offset and lengths are known.
				bw.Write(0); //dummy index offset to be replaced later
				bw.Write(0);
				bw.Write(0);
				// Setting the current directory lets the relative paths below resolve under inpath
				// in ReadAllBytes.
				System.IO.Directory.SetCurrentDirectory(inpath);
				var files = System.IO.Directory.GetFiles(inpath, "*", System.IO.SearchOption.AllDirectories);
				for(int i = 0; i < files.Length; i++)
					files[i] = files[i].Substring(inpath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1).ToLower();
				MemoryStream memData = new MemoryStream();
				DeflaterOutputStream dos = new DeflaterOutputStream(memData);
				BinaryWriter bw2 = new BinaryWriter(dos, Encoding.Default);
				bw2.Write(files.Length);
				int indexLength = 4;
				foreach(string file in files)
				{
					bw2.Write(file.Length);
					bw2.Write(file.ToLower().ToCharArray());
					bw2.Write((int)pakFile.Position);
					bw.Write(File.ReadAllBytes(file));
					bw2.Write((int)pakFile.Position);
					indexLength += file.Length + 12;
				}
				// Finish flushes the remaining compressed bytes into memData, so its length is
				// final.
				dos.Finish();
				int offset = (int)pakFile.Position;
				// GetBuffer can be longer than the data written, so only Length bytes are copied.
				bw.Write(memData.GetBuffer(), 0, (int)memData.Length);
				int deflatedLength = (int)memData.Length;
				// Position 4 skips "PAK" and the version byte to overwrite the placeholders.
				pakFile.Position = 4;
				bw.Write(offset);
				bw.Write(indexLength);
				bw.Write(deflatedLength);
				bw2.Close();
			}
			finally
			{
				bw.Close();
			}
		}
	}
}
