/*
 * Exercises the command-line tool end to end through Program.Main, feeding console input,
 * capturing console output and then checking the files left in the working folder. Each test
 * instance switches into a fresh temporary folder, and Dispose switches back and deletes it.
 * Helpers build inputs byte by byte: WAVE files with an extra odd-sized chunk, sine-wave PCM, and
 * a soundbank laid out the way WwiseSoundbank.WriteFile writes one, so packing can be compared
 * byte for byte. The ADPCM tests pin both the format fields and hand-traced decoded values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Orangelynx.Multimedia;
using WwiseSoundLib;
using Xunit;

// The commands work in the current folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galririx.WwiseSoundTool.Tests
{
    /// <summary>
    /// Runs the commands through Program.Main, each test in a temporary folder of its own.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Contents of the streams with ids 10 and 20 in Bank(). The first is 20 bytes long, so 12
        /// pad bytes are needed to bring the next stream to offset 32.
        /// </summary>
        private static readonly byte[] Stream10_ = Encoding.ASCII.GetBytes("twenty bytes stream!");
        private static readonly byte[] Stream20_ = Encoding.ASCII.GetBytes("five!");

        private readonly string previousFolder_ = Directory.GetCurrentDirectory();
        /// <summary>
        /// Field initializers run per instance, and xUnit creates one instance per test, so each
        /// test gets its own folder.
        /// </summary>
        private readonly string folder_ = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            Directory.SetCurrentDirectory(folder_);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousFolder_);
            Directory.Delete(folder_, true);
        }

        private static string Run(string input, params string[] args)
        {
            StringWriter output = new StringWriter();
            // Both console streams are replaced before Main, so commands that read an answer get
            // the given input and everything they print is captured.
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            Program.Main(args);
            return output.ToString();
        }

        // A RIFF/WAVE file with a 16-byte "fmt ", then an odd-sized chunk the reader must skip.
        private static void WriteWave(string filename, ushort formatTag, ushort channels, ushort bits, byte[] data)
        {
            byte[] format = new byte[16];
            // Matches the converters' block sizes: 2 bytes per channel for PCM, one 36-byte part
            // per channel otherwise.
            ushort blockAlign = (ushort)(formatTag == 1 ? 2 * channels : 36 * channels);
            // The eight ushorts fill 16 bytes: tag, channels, the uint32 rate as low word 8000 and
            // high word 0, an average byte rate of 0, block align and bits.
            Buffer.BlockCopy(new ushort[] { formatTag, channels, 8000, 0, 0, 0, blockAlign, bits }, 0, format, 0, 16);
            // The 3-byte LIST chunk is followed by its pad byte, so WavFile has to skip size % 2
            // to reach the data chunk.
            File.WriteAllBytes(filename, Section("RIFF", Encoding.ASCII.GetBytes("WAVE").Concat(Section("fmt ", format))
                .Concat(Section("LIST", new byte[3])).Concat(new byte[1]).Concat(Section("data", data)).ToArray()));
        }

        private static short[] WriteSine(string filename, ushort channels, int frames)
        {
            short[] samples = new short[frames * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                // i / channels is the frame number, so channel c follows sin(frame / (10 + c)) at
                // amplitude 8000.
                samples[i] = (short)(8000 * Math.Sin(i / channels / (10.0 + i % channels)));
            }
            byte[] data = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, data, 0, data.Length);
            WriteWave(filename, 1, channels, 16, data);
            return samples;
        }

        private static short[] ReadSamples(string filename)
        {
            WavFile wav = new WavFile(filename);
            short[] samples = new short[wav.Data.Length / 2];
            Buffer.BlockCopy(wav.Data, 0, samples, 0, wav.Data.Length);
            return samples;
        }

        private static byte[] Section(string tag, byte[] body)
        {
            // Tag, 32-bit length, then the body, with no pad byte added.
            return Encoding.ASCII.GetBytes(tag).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
        }

        // BKHD, DIDX and DATA holding stream 10 at offset 0 and stream 20 at offset 32, then HIRC.
        private static byte[] Bank()
        {
            byte[] index = new byte[24];
            // Two 12-byte DIDX entries: id 10 at DATA offset 0 with length 20, and id 20 at offset
            // 32 with length 5.
            Buffer.BlockCopy(new uint[] { 10, 0, 20, 20, 32, 5 }, 0, index, 0, 24);
            // 20 bytes plus 12 zeros place stream 20 on the 16-byte boundary that WriteFile uses.
            byte[] data = Stream10_.Concat(new byte[12]).Concat(Stream20_).ToArray();
            return Section("BKHD", new byte[8]).Concat(Section("DIDX", index)).Concat(Section("DATA", data))
                .Concat(Section("HIRC", new byte[4])).ToArray();
        }

        [Fact]
        public void HelpListsEveryCommandAndMissingArgumentsShowIt()
        {
            Assert.Contains("pack_all        [file_filter] [bnk_file] ", Run("", "help"));
            // With too few arguments, extract prints the help text.
            Assert.Contains("extract_all", Run("", "extract", "bank.bnk"));
        }

        [Fact]
        public void EncodeWritesAdpcmThatDecodesCloseToInput()
        {
            short[] input = WriteSine("in.wav", 2, 100);

            Run("", "encode", "in.wav", "out.wem");
            WavFile wem = new WavFile("out.wem");
            // 100 stereo frames round up to 2 blocks; BlockAlign is 36 * 2 = 72, and 8000 * 72 /
            // 64 = 9000.
            Assert.Equal("2 4 72 9000", string.Join(" ", wem.FormatTag, wem.BitsPerSample, wem.BlockAlign,
                wem.AverageBytesPerSecond));
            // cbSize is not held in Extension; what remains is two reserved zero bytes and the
            // stereo mask 3.
            Assert.Equal(new byte[] { 0, 0, 3, 0, 0, 0 }, wem.Extension);
            Assert.Equal(2 * 72, wem.Data.Length);

            Run("", "decode", "out.wem", "out.wav");
            short[] output = ReadSamples("out.wav");
            // Each block decodes to 64 frames, so 128 stereo frames come back, the last 28 from
            // the silence padding.
            Assert.Equal(2 * 128, output.Length);
            // Indexes 0 and 128 are channel 0 of frames 0 and 64, the raw first samples of the two
            // blocks, so they match exactly.
            Assert.Equal(input[0], output[0]);
            Assert.Equal(input[128], output[128]);
            // Once the step size has caught up with the sines, the output stays close to them.
            Assert.All(Enumerable.Range(64, input.Length - 64), i => Assert.InRange(output[i] - input[i], -200, 200));
        }

        [Fact]
        public void DecodeExpandsHandWorkedParts()
        {
            // A full part: first sample -32760 at index 10, nibbles 0xF, 0x1, then zeros. A short
            // last part: first sample 100 at index 0, nibbles 7, 7, then zeros.
            byte[] data = new byte[44];
            BitConverter.GetBytes((short)-32760).CopyTo(data, 0);
            data[2] = 10;
            data[4] = 0x1F;
            data[36] = 100;
            data[40] = 0x77;
            // Mono ADPCM data of 44 bytes: a 36-byte full block, then an 8-byte last block.
            WriteWave("in.wem", 2, 1, 4, data);

            Run("", "decode", "in.wem", "out.wav");
            short[] samples = ReadSamples("out.wav");

            // -32760 - (15 * 19 >> 3) clamps to -32768; + (3 * 41 >> 3) = -32753; then the zero
            // nibbles add 4, 4, 3, 3, 3, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1 as the index falls to 0.
            Assert.Equal(new short[] { -32760, -32768, -32753, -32749, -32745, -32742 }, samples.Take(6));
            // At index 0 the step is 7, and a zero code adds (1 * 7) >> 3 = 0, so the value holds
            // at -32719 to the end of the part.
            Assert.Equal(-32719, samples[63]);
            // 100 + (15 * 7 >> 3) = 113; the index rises to 8 with step 16, adding 30 for 143;
            // zero codes at indexes 16, 15, 14, 13 and 12 then add 4, 3, 3, 3 and 2.
            Assert.Equal(new short[] { 100, 113, 143, 147, 150, 153, 156, 158 }, samples.Skip(64));
            // Two bytes per mono PCM frame.
            Assert.Equal(2, new WavFile("out.wav").BlockAlign);
        }

        [Fact]
        public void EncodeAllEncodesOnlyMatchingFiles()
        {
            WriteSine("a.wav", 1, 10);
            WriteSine("b.wav", 1, 10);

            // Only a.wav matches a*, so b.wem must not be created.
            Assert.Contains("matching a* in", Run("y\n", "encode_all", "a*"));

            Assert.Equal(2, new WavFile("a.wem").FormatTag);
            Assert.False(File.Exists("b.wem"));
        }

        [Fact]
        public void DecodeAllDecodesOnlyMatchingFiles()
        {
            // 36 zero bytes form one full part: sample 0 at index 0 with zero codes, which decode
            // to 64 silent samples.
            WriteWave("a.wem", 2, 1, 4, new byte[36]);
            WriteWave("b.wem", 2, 1, 4, new byte[36]);

            Assert.Contains("matching a*.wem in", Run("y\n", "decode_all", "a*.wem"));

            Assert.Equal(64, ReadSamples("a.wav").Length);
            Assert.False(File.Exists("b.wav"));
        }

        [Fact]
        public void ExtractWritesTheStreamWithTheId()
        {
            File.WriteAllBytes("bank.bnk", Bank());

            Run("", "extract", "bank.bnk", "20");

            Assert.Equal(Stream20_, File.ReadAllBytes("20.wem"));
            // An id missing from DIDX is reported in the output.
            Assert.Contains("99 was not found", Run("", "extract", "bank.bnk", "99"));
        }

        [Fact]
        public void ExtractAllWritesEveryStream()
        {
            File.WriteAllBytes("bank.bnk", Bank());

            Run("", "extract_all", "bank.bnk");

            Assert.Equal(Stream10_, File.ReadAllBytes("10.wem"));
            Assert.Equal(Stream20_, File.ReadAllBytes("20.wem"));
        }

        [Fact]
        public void PackLaysOutStreamsAndReplacesAKnownId()
        {
            // This bank has no DIDX or DATA, so packing has to insert both after BKHD.
            File.WriteAllBytes("bank.bnk", Section("BKHD", new byte[8]).Concat(Section("HIRC", new byte[4])).ToArray());
            File.WriteAllBytes("a.wem", Stream20_);
            File.WriteAllBytes("10.wem", Stream10_);

            // DIDX and DATA go after BKHD, ids ascending, each stream on a 16-byte boundary. With
            // no id, the file name gives it.
            Run("", "pack", "a.wem", "bank.bnk", "20");
            // The second pack reads the bank that now holds stream 20; id 10 sorts first, so its
            // stream moves to offset 0 and stream 20 to offset 32.
            Run("", "pack", "10.wem", "bank.bnk");
            Assert.Equal(Bank(), File.ReadAllBytes("bank.bnk"));

            // Putting back an extracted stream leaves the bank byte-identical.
            Run("", "extract", "bank.bnk", "10");
            // Repacking the extracted bytes under the same id rebuilds identical DIDX and DATA
            // sections.
            Run("", "pack", "10.wem", "bank.bnk", "10");
            Assert.Equal(Bank(), File.ReadAllBytes("bank.bnk"));
        }

        [Fact]
        public void PackAllPacksMatchingFilesUnlessCancelled()
        {
            File.WriteAllBytes("bank.bnk", Bank());
            // Holds stream 20's bytes, so replacing id 10 can be seen from its content.
            File.WriteAllBytes("10.wem", Stream20_);
            File.WriteAllBytes("30.wem", Stream10_);
            // Not matched by *.wem, so it must not be packed.
            File.WriteAllBytes("notes.txt", Stream10_);

            // Answering n must leave the bank untouched.
            Run("n\n", "pack_all", "*.wem", "bank.bnk");
            Assert.Equal(Bank(), File.ReadAllBytes("bank.bnk"));

            Run("y\n", "pack_all", "*.wem", "bank.bnk");
            WwiseSoundbank bank = new WwiseSoundbank("bank.bnk");
            // 20 stays from the bank, 10 is replaced and 30 is added.
            Assert.Equal(new long[] { 10, 20, 30 }, bank.EmbeddedWems.Keys);
            Assert.Equal(Stream20_, bank.EmbeddedWems[10]);
        }

        [Fact]
        public void InfoListsBankStreamsOrStreamFormat()
        {
            File.WriteAllBytes("bank.bnk", Bank());
            WriteSine("in.wav", 2, 10);
            Run("", "encode", "in.wav", "in.wem");

            // The bank listing shows each id with its size.
            Assert.Contains("\t20         5 Bytes\n", Run("", "info", "bank.bnk"));
            // Ten stereo frames fit in one block, so the data is a single 72-byte block.
            Assert.Contains("Format Tag: 0x0002\nChannels: 2\nSample Rate: 8000 Hz\nBits Per Sample: 4\n" +
                "Block Align: 72\nData: 72 Bytes\n", Run("", "info", "in.wem"));
        }

        [Fact]
        public void RejectsInputOfTheWrongFormat()
        {
            File.WriteAllBytes("bank.bnk", Bank());
            // Tag 0xFFFF with 0 bits per sample fails both converters' checks.
            WriteWave("vorbis.wem", 0xFFFF, 2, 0, new byte[8]);

            // The file starts with BKHD instead of RIFF.
            Assert.Throws<InvalidDataException>(() => new WavFile("bank.bnk"));
            Assert.Throws<InvalidOperationException>(() => WavProcessor.ConvertToPCM(new WavFile("vorbis.wem")));
            Assert.Throws<InvalidOperationException>(() => WavProcessor.ConvertToADPCM(new WavFile("vorbis.wem")));
        }
    }
}
