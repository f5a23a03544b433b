/*
 * Converts a WavFile's audio in place between interleaved 16-bit PCM and a block-based IMA ADPCM
 * layout, rewriting the data and the format fields together. Each block holds one 36-byte part per
 * channel: a raw int16 first sample, the step index in the third byte, a zero fourth byte, then 32
 * bytes of 4-bit codes, low nibble first, for the samples that follow. Both directions share
 * ExpandNibble and NextIndex, so the encoder tracks exactly the value and index that decoding will
 * reconstruct. The encoder carries each channel's step index from block to block, while every part
 * restarts its prediction from its stored first sample.
 */
using System;
using System.IO;

namespace Orangelynx.Multimedia
{
    /// <summary>
    /// Converts a WavFile in place between 16-bit PCM and Wwise IMA ADPCM.
    /// </summary>
    public static class WavProcessor
    {
        // Bytes of one channel's part of an ADPCM block, and samples of a full part.
        private const int PartSize_ = 36;
        /// <summary>
        /// A full part codes 64 samples, one raw and 63 as nibbles, so the high nibble of its last
        /// code byte stays zero.
        /// </summary>
        private const int PartSamples_ = 64;

        /// <summary>
        /// 89 step sizes, reached through the step index 0 to 88; ExpandNibble scales the selected
        /// step by the code's magnitude.
        /// </summary>
        private static readonly int[] StepTable_ =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21,
            23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66,
            73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209,
            230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658,
            724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484,
            7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350,
            22385, 24623, 27086, 29794, 32767
        };

        /// <summary>
        /// Index change per 3-bit magnitude: magnitudes 0 to 3 move one entry down, and 4 to 7 move
        /// 2 to 8 entries up.
        /// </summary>
        private static readonly int[] IndexTable_ = { -1, -1, -1, -1, 2, 4, 6, 8 };

        /// <summary>
        /// Encodes 16-bit PCM (format tag 1) to Wwise IMA ADPCM (format tag 2).
        /// </summary>
        public static void ConvertToADPCM(WavFile wav)
        {
            if (wav.FormatTag != 1 || wav.BitsPerSample != 16)
            {
                throw new InvalidOperationException(string.Format("Only 16-bit PCM can be encoded, " +
                    "but the input has format tag 0x{0:X4} with {1} bits per sample.", wav.FormatTag, wav.BitsPerSample));
            }

            int channels = wav.Channels;
            // Only whole frames count. blocks rounds up, e.g. 100 frames give (100 + 63) / 64 = 2
            // blocks, and ReadSample pads the second with silence.
            int frames = wav.Data.Length / (2 * channels);
            int blocks = (frames + PartSamples_ - 1) / PartSamples_;
            byte[] adpcm = new byte[blocks * channels * PartSize_];
            // Starts at 0 per channel and is not reset between blocks; each part header records
            // the index in effect at its start.
            int[] indices = new int[channels];

            for (int block = 0; block < blocks; block++)
            {
                for (int channel = 0; channel < channels; channel++)
                {
                    int part = (block * channels + channel) * PartSize_;
                    // The first sample is stored exactly, so a value error from one block does not
                    // carry into the next.
                    int previous = ReadSample(wav.Data, block * PartSamples_ * channels + channel);
                    BitConverter.GetBytes((short)previous).CopyTo(adpcm, part);
                    // Byte part + 3 keeps the zero it got at allocation.
                    adpcm[part + 2] = (byte)indices[channel];

                    for (int sample = 1; sample < PartSamples_; sample++)
                    {
                        int target = ReadSample(wav.Data, (block * PartSamples_ + sample) * channels + channel);

                        // Picks the nibble whose decoded value comes closest to the input.
                        int best = 0;
                        // Every code is tried against the same previous value and index; because
                        // the test uses a strict <, a tie keeps the lower code.
                        for (int nibble = 1; nibble < 16; nibble++)
                        {
                            if (Math.Abs(target - ExpandNibble(nibble, previous, indices[channel]))
                                < Math.Abs(target - ExpandNibble(best, previous, indices[channel])))
                            {
                                best = nibble;
                            }
                        }

                        // State advances through the same functions the decoder uses, so previous
                        // stays equal to the decoder's output.
                        previous = ExpandNibble(best, previous, indices[channel]);
                        indices[channel] = NextIndex(best, indices[channel]);
                        // Sample s goes to byte (s - 1) / 2, low nibble when s is odd: sample 1 is
                        // the low nibble of part + 4, sample 2 its high nibble. OR is enough
                        // because the buffer starts zeroed.
                        adpcm[part + 4 + (sample - 1) / 2] |= (byte)(best << ((sample - 1) % 2 * 4));
                    }
                }
            }

            wav.FormatTag = 2;
            wav.BitsPerSample = 4;
            wav.BlockAlign = (ushort)(PartSize_ * channels);
            // Example: 8000 Hz stereo gives BlockAlign 72 and 8000 * 72 / 64 = 9000 bytes per
            // second.
            wav.AverageBytesPerSecond = wav.SamplesPerSecond * wav.BlockAlign / PartSamples_;
            // Reserved uint16 0, then the channel mask.
            wav.Extension = new byte[6];
            // Mono sets only 0x4; n channels otherwise set the low n bits, e.g. stereo gives 0x3.
            // The uint fills bytes 2 to 5.
            BitConverter.GetBytes(channels == 1 ? 0x4u : (1u << channels) - 1).CopyTo(wav.Extension, 2);
            wav.Data = adpcm;
        }

        /// <summary>
        /// Decodes Wwise IMA ADPCM (format tag 2) to 16-bit PCM (format tag 1).
        /// </summary>
        public static void ConvertToPCM(WavFile wav)
        {
            if (wav.FormatTag != 2 || wav.BitsPerSample != 4)
            {
                throw new InvalidOperationException(string.Format("Only Wwise IMA ADPCM can be decoded, " +
                    "but the input has format tag 0x{0:X4} with {1} bits per sample.", wav.FormatTag, wav.BitsPerSample));
            }

            int channels = wav.Channels;
            MemoryStream pcm = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(pcm))
            {
                for (int block = 0; block < wav.Data.Length; block += PartSize_ * channels)
                {
                    // A shorter last block holds shorter parts.
                    int partSize = Math.Min(PartSize_ * channels, wav.Data.Length - block) / channels;
                    // A part of partSize bytes yields 2 * (partSize - 4) samples, the raw first
                    // plus one per nibble but the last: 64 for a full part, 8 for an 8-byte part.
                    short[] samples = new short[2 * (partSize - 4) * channels];

                    for (int channel = 0; channel < channels; channel++)
                    {
                        int part = block + channel * partSize;
                        int previous = BitConverter.ToInt16(wav.Data, part);
                        // The stored index is used as is to start this part's steps.
                        int index = wav.Data[part + 2];
                        samples[channel] = (short)previous;

                        for (int sample = 1; sample < samples.Length / channels; sample++)
                        {
                            // Same nibble layout as the encoder: byte (sample - 1) / 2, low nibble
                            // for odd samples.
                            int nibble = (wav.Data[part + 4 + (sample - 1) / 2] >> ((sample - 1) % 2 * 4)) & 0xF;
                            previous = ExpandNibble(nibble, previous, index);
                            index = NextIndex(nibble, index);
                            // Interleaved: channel c of frame s lands at s * channels + c.
                            samples[sample * channels + channel] = (short)previous;
                        }
                    }

                    foreach (short sample in samples)
                    {
                        writer.Write(sample);
                    }
                }
            }

            wav.FormatTag = 1;
            wav.BitsPerSample = 16;
            // Plain PCM with no extension, so WavFile.WriteFile writes a 16-byte fmt chunk.
            wav.BlockAlign = (ushort)(2 * channels);
            wav.AverageBytesPerSecond = wav.SamplesPerSecond * wav.BlockAlign;
            wav.Extension = new byte[0];
            wav.Data = pcm.ToArray();
        }

        // Sample at the given interleaved position, or silence past the end of the input.
        private static int ReadSample(byte[] data, int position)
        {
            // Both bytes of the sample must exist; positions past the data read as 0.
            return 2 * position + 1 < data.Length ? BitConverter.ToInt16(data, 2 * position) : 0;
        }

        private static int ExpandNibble(int nibble, int previous, int index)
        {
            // Magnitude m = nibble & 7 adds (2m + 1) / 8 of the step. Example: code 0xF at index
            // 10 has step 19 and (15 * 19) >> 3 = 35, subtracted because bit 3 is set.
            int delta = ((2 * (nibble & 7) + 1) * StepTable_[index]) >> 3;
            // Clamping keeps every value in int16 range, so the short casts in both converters
            // cannot wrap.
            return Math.Clamp(previous + ((nibble & 8) != 0 ? -delta : delta), short.MinValue, short.MaxValue);
        }

        private static int NextIndex(int nibble, int index)
        {
            // Keeps the index inside the table whatever codes arrive.
            return Math.Clamp(index + IndexTable_[nibble & 7], 0, StepTable_.Length - 1);
        }
    }
}
