using System.IO;
using System.Text;

namespace Orangelynx.Multimedia
{
    /// <summary>
    /// A RIFF/WAVE file held in memory: the fields of its "fmt " chunk and the bytes of its
    /// "data" chunk.
    /// </summary>
    public class WavFile
    {
        /// <summary>
        /// Format tag: 1 for PCM, 2 for IMA ADPCM.
        /// </summary>
        public ushort FormatTag { get; set; }

        /// <summary>
        /// Number of interleaved channels.
        /// </summary>
        public ushort Channels { get; set; }

        /// <summary>
        /// Sample rate in samples per second.
        /// </summary>
        public uint SamplesPerSecond { get; set; }

        /// <summary>
        /// Average number of data bytes per second.
        /// </summary>
        public uint AverageBytesPerSecond { get; set; }

        /// <summary>
        /// Size in bytes of one block of all channels.
        /// </summary>
        public ushort BlockAlign { get; set; }

        /// <summary>
        /// Bits per sample of one channel.
        /// </summary>
        public ushort BitsPerSample { get; set; }

        /// <summary>
        /// Format extension bytes after cbSize; empty when the "fmt " chunk has none.
        /// </summary>
        public byte[] Extension { get; set; }

        /// <summary>
        /// Contents of the "data" chunk.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Reads a RIFF/WAVE file. Chunks other than "fmt " and "data" are skipped.
        /// </summary>
        public WavFile(string filename)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(filename))))
            {
                string riff = Encoding.ASCII.GetString(reader.ReadBytes(4));
                reader.ReadBytes(4);
                if (riff != "RIFF" || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                {
                    throw new InvalidDataException(filename + " is not a RIFF/WAVE file.");
                }

                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    uint size = reader.ReadUInt32();
                    byte[] chunk = reader.ReadBytes((int)size);
                    // Chunks of odd size are followed by one pad byte.
                    reader.BaseStream.Position += size % 2;

                    if (id == "fmt ")
                    {
                        ReadFormat(chunk);
                    }
                    else if (id == "data")
                    {
                        Data = chunk;
                    }
                }
            }

            if (Extension == null || Data == null)
            {
                throw new InvalidDataException(filename + " lacks a \"fmt \" or \"data\" chunk.");
            }
        }

        private void ReadFormat(byte[] chunk)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(chunk)))
            {
                FormatTag = reader.ReadUInt16();
                Channels = reader.ReadUInt16();
                SamplesPerSecond = reader.ReadUInt32();
                AverageBytesPerSecond = reader.ReadUInt32();
                BlockAlign = reader.ReadUInt16();
                BitsPerSample = reader.ReadUInt16();
                Extension = chunk.Length >= 18 ? reader.ReadBytes(reader.ReadUInt16()) : new byte[0];
            }
        }

        /// <summary>
        /// Writes the file as RIFF/WAVE with a "fmt " and a "data" chunk, replacing any file of
        /// that name.
        /// </summary>
        public void WriteFile(string filename)
        {
            MemoryStream format = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(format))
            {
                writer.Write(FormatTag);
                writer.Write(Channels);
                writer.Write(SamplesPerSecond);
                writer.Write(AverageBytesPerSecond);
                writer.Write(BlockAlign);
                writer.Write(BitsPerSample);
                if (Extension.Length > 0)
                {
                    writer.Write((ushort)Extension.Length);
                    writer.Write(Extension);
                }
            }

            byte[] formatChunk = format.ToArray();
            using (BinaryWriter writer = new BinaryWriter(File.Create(filename)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write((uint)(4 + 8 + formatChunk.Length + formatChunk.Length % 2
                    + 8 + Data.Length + Data.Length % 2));
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                WriteChunk(writer, "fmt ", formatChunk);
                WriteChunk(writer, "data", Data);
            }
        }

        private static void WriteChunk(BinaryWriter writer, string id, byte[] chunk)
        {
            writer.Write(Encoding.ASCII.GetBytes(id));
            writer.Write((uint)chunk.Length);
            writer.Write(chunk);
            if (chunk.Length % 2 == 1)
            {
                writer.Write((byte)0);
            }
        }
    }
}
