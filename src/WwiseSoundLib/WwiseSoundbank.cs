using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WwiseSoundLib
{
    /// <summary>
    /// A Wwise .bnk soundbank held in memory: its sections in file order and the streams
    /// embedded in its DIDX and DATA sections.
    /// </summary>
    public class WwiseSoundbank
    {
        // Every section's tag and body, in file order.
        private readonly List<KeyValuePair<string, byte[]>> sections_ = new List<KeyValuePair<string, byte[]>>();

        /// <summary>
        /// Embedded streams by id. WriteFile rebuilds DIDX and DATA from it.
        /// </summary>
        public SortedDictionary<long, byte[]> EmbeddedWems { get; } = new SortedDictionary<long, byte[]>();

        /// <summary>
        /// Reads a soundbank: a run of sections, each a 4-byte tag, a uint32 length and that many
        /// bytes.
        /// </summary>
        public WwiseSoundbank(string filename)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(filename))))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    sections_.Add(new KeyValuePair<string, byte[]>(tag, reader.ReadBytes((int)reader.ReadUInt32())));
                }
            }

            int index = sections_.FindIndex(section => section.Key == "DIDX");
            int data = sections_.FindIndex(section => section.Key == "DATA");
            if (index < 0 || data < 0)
            {
                return;
            }

            // DIDX entries are 12 bytes: id, offset into DATA, size.
            byte[] entries = sections_[index].Value;
            for (int entry = 0; entry + 12 <= entries.Length; entry += 12)
            {
                byte[] wem = new byte[BitConverter.ToUInt32(entries, entry + 8)];
                Array.Copy(sections_[data].Value, BitConverter.ToUInt32(entries, entry + 4), wem, 0, wem.Length);
                EmbeddedWems[BitConverter.ToUInt32(entries, entry)] = wem;
            }
        }

        /// <summary>
        /// Writes the soundbank, replacing any file of that name. DIDX and DATA are rebuilt from
        /// EmbeddedWems; every other section is written back unchanged.
        /// </summary>
        public void WriteFile(string filename)
        {
            if (EmbeddedWems.Count > 0)
            {
                MemoryStream index = new MemoryStream();
                MemoryStream data = new MemoryStream();
                using (BinaryWriter writer = new BinaryWriter(index))
                {
                    foreach (KeyValuePair<long, byte[]> wem in EmbeddedWems)
                    {
                        // Each stream starts on a 16-byte boundary of DATA, zero padded.
                        data.SetLength((data.Length + 15) / 16 * 16);
                        data.Position = data.Length;
                        writer.Write((uint)wem.Key);
                        writer.Write((uint)data.Position);
                        writer.Write((uint)wem.Value.Length);
                        data.Write(wem.Value, 0, wem.Value.Length);
                    }
                }

                // A bank without streams gets DIDX and DATA right after BKHD.
                int afterHeader = sections_.FindIndex(section => section.Key == "BKHD") + 1;
                SetSection("DIDX", index.ToArray(), afterHeader);
                SetSection("DATA", data.ToArray(), afterHeader + 1);
            }

            using (BinaryWriter writer = new BinaryWriter(File.Create(filename)))
            {
                foreach (KeyValuePair<string, byte[]> section in sections_)
                {
                    writer.Write(Encoding.ASCII.GetBytes(section.Key));
                    writer.Write((uint)section.Value.Length);
                    writer.Write(section.Value);
                }
            }
        }

        private void SetSection(string tag, byte[] body, int position)
        {
            int existing = sections_.FindIndex(section => section.Key == tag);
            if (existing < 0)
            {
                sections_.Insert(position, new KeyValuePair<string, byte[]>(tag, body));
            }
            else
            {
                sections_[existing] = new KeyValuePair<string, byte[]>(tag, body);
            }
        }
    }
}
