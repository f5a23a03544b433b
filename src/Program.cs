/*
 * Command-line tool that converts between 16-bit PCM wav files and Wwise ADPCM streams, and moves
 * streams into and out of soundbanks, using WavFile, WavProcessor and WwiseSoundbank from the
 * imported libraries. Main looks up the first argument in a static command table and checks that
 * enough arguments follow it. It then calls the matching handler with the remaining arguments. The
 * same table drives the help text, so a new command needs only a table entry and a method with the
 * ConsoleCommand signature. Handlers read and write files by path, and the bulk commands work on
 * the current working folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Orangelynx.Multimedia;
using WwiseSoundLib;

namespace Galririx.WwiseSoundTool
{
    static class ExtensionMethods
    {
        /// <summary>
        /// Returns a new array holding length elements copied from index onward. Main uses it to
        /// drop the command name: for args {"encode","a.wav","b.wem"}, SubArray(1, 2) gives
        /// {"a.wav","b.wem"}. A length of 0 gives an empty array, and a range that runs past the
        /// end makes Array.Copy throw.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }

    /// <summary>
    /// Handlers receive only the arguments that follow the command name, in the order typed.
    /// </summary>
    delegate void ConsoleCommand(string[] parameters);

    /// <summary>
    /// One entry of the command table. Parameters lists the argument names shown in the help text;
    /// Main demands all but those in braces, which are optional.
    /// </summary>
    struct WwiseSoundToolCommand
    {
        /// <summary>
        /// Matched against the first argument with string ==, so the match is exact and
        /// case-sensitive.
        /// </summary>
        public string Command;
        public string[] Parameters;
        public string Description;
        /// <summary>
        /// Invoked by Main. Any exception other than NotImplementedException propagates out of
        /// Main.
        /// </summary>
        public ConsoleCommand Function;
    }

    class Program
    {
        /// <summary>
        /// Order matters twice: help lists commands in this order, and Main takes the first entry
        /// whose Command matches.
        /// </summary>
        static IReadOnlyList<WwiseSoundToolCommand>
            WwiseSoundToolCommands_ = new List<WwiseSoundToolCommand>
            {
                new WwiseSoundToolCommand
                {
                    Command = "help",
                    Parameters = new string[]{ },
                    Description = "prints out the help.",
                    Function = PrintUsageCommand
                },
                new WwiseSoundToolCommand
                {
                    Command = "encode",
                    Parameters = new string[]{ "wav_file", "wem_file" },
                    Description = "encode 16-bit PCM wav [wav_file] to Wwise ADPCM stream [wem_file]",
                    Function = EncodeCommand
                },
                new WwiseSoundToolCommand
                {
                    Command = "decode",
                    Parameters = new string[]{ "wem_file", "wav_file" },
                    Description = "decode Wwise ADPCM stream [wem_file] to 16-bit PCM wav [wav_file]",
                    Function = DecodeCommand
                },
                new WwiseSoundToolCommand
                {
                    Command = "encode_all",
                    Parameters = new string[]{ "file_filter" },
                    Description = "encode all files matching the [file_filter] filter",
                    Function = EncodeAllCommand
                },
                new WwiseSoundToolCommand
                {
                    Command = "decode_all",
                    Parameters = new string[]{ "file_filter" },
                    Description = "decode all files matching the [file_filter] filter",
                    Function = DecodeAllCommand
                },
                new WwiseSoundToolCommand
                {
                    Command = "extract",
                    Parameters = new string[]{ "bnk_file", "id" },
                    Description = "extract stream with id [ID] from [bnk_file] soundbank",
                    Function = ExtractCommand
                },
                new WwiseSoundToolCommand
                {
                    Command = "pack",
                    Parameters = new string[]{ "wem_file", "bnk_file", "{id}" },
                    Description = "pack stream [wem_file] into the soundbank [bnk_file] using the id [ID] or, if not specified, the filename",
                    Function = PackCommand
                },
                new WwiseSoundToolCommand
                {
                    Command = "extract_all",
                    Parameters = new string[]{ "bnk_file" },
                    Description = "extract all streams from [bnk_file] soundbank",
                    Function = ExtractAllCommand
                },
                new WwiseSoundToolCommand
                {
                    Command = "pack_all",
                    Parameters = new string[]{ "file_filter", "bnk_file" },
                    Description = "pack all the streams matching [file_filter] into the soundbank [bnk_file] using their filenames as id",
                    Function = PackAllCommand
                },
                new WwiseSoundToolCommand
                {
                    Command = "info",
                    Parameters = new string[]{ "in_file" },
                    Description = "prints info about the contents of the [in_file] (soundbank or stream)",
                    Function = InfoCommand
                },
            };


        public static void Main(string[] args)
        {
            Console.WriteLine("Wwise Sound Tool v0.9.9 by Galririx");

            // With no arguments the tool prints help and exits at once, without the Console.Read
            // wait at the end.
            if (args.Length == 0)
            {
                PrintUsage();
                return;
            }

            ConsoleCommand command = null;
            foreach (WwiseSoundToolCommand item in WwiseSoundToolCommands_)
            {
                if (item.Command == args[0])
                {
                    // Every listed parameter must be supplied, except ones shown in braces.
                    // Extra arguments are allowed and passed through.
                    if (args.Length - 1 < Array.FindAll(item.Parameters, parameter => !parameter.StartsWith("{")).Length)
                    {
                        PrintUsage();
                        return;
                    }

                    command = item.Function;
                    break;
                }
            }

            // Reached when no table entry matched the first argument.
            if (command == null)
            {
                PrintUsage();
                return;
            }

            try
            {
                command(args.SubArray(1, args.Length - 1));
            }
            catch (NotImplementedException)
            {
                Console.WriteLine("\n\nSorry, this function has not been implemented yet!");
            }

            // Waits for input before the process exits, but only after a handler has run.
            Console.Read();
        }

        public static void PrintUsage()
        {
            System.Text.StringBuilder helpString
                = new System.Text.StringBuilder();

            foreach (WwiseSoundToolCommand item in WwiseSoundToolCommands_)
            {
                System.Text.StringBuilder parametersString
                    = new System.Text.StringBuilder();
                foreach (string parameter in item.Parameters)
                {
                    // Optional parameters print with both markers, for example "[{id}] ", and each
                    // parameter is followed by a space.
                    parametersString.AppendFormat("[{0}] ", parameter);
                }


                // Pads the command name to 15 characters and the parameter list to 20,
                // left-aligned, then puts the description on its own line followed by a blank
                // line.
                helpString.AppendFormat("{0,-15} {1,-20}\n{2}\n\n",
                    item.Command, parametersString.ToString(), item.Description);
            }


            Console.Write(helpString.ToString());
        }

        public static void PrintUsageCommand(string[] parameters)
        {
            PrintUsage();
        }

        public static void EncodeCommand(string[] parameters)
        {
            // Get the in filename from the parameters
            string inFilename = parameters[0];
            // Set the out filename either...
            string outFilename;
            if (parameters.Length > 1)
            {
                // from the parameters
                outFilename = parameters[1];
            }
            else
            {
                // or from the in filename with its extension replaced
                outFilename = Path.GetFileNameWithoutExtension(inFilename) + ".wem";
            }

            // The same WavFile object is converted and then written, so the output holds whatever
            // ConvertToADPCM left in it.
            WavFile wav = new WavFile(inFilename);
            WavProcessor.ConvertToADPCM(wav);
            wav.WriteFile(outFilename);
        }

        public static void DecodeCommand(string[] parameters)
        {
            // Get the in filename from the parameters
            string inFilename = parameters[0];
            // Set the out filename either...
            string outFilename;
            if (parameters.Length > 1)
            {
                // from the parameters
                outFilename = parameters[1];
            }
            else
            {
                // or from the in filename with its extension replaced
                outFilename = Path.GetFileNameWithoutExtension(inFilename) + ".wav";
            }

            WavFile wav = new WavFile(inFilename);
            // Mirrors EncodeCommand with ConvertToPCM; "sfx/b.wem" with no second argument would
            // be written as "b.wav" in the current folder.
            WavProcessor.ConvertToPCM(wav);
            wav.WriteFile(outFilename);
        }

        public static void EncodeAllCommand(string[] parameters)
        {
            Console.WriteLine("!!! WARNING - This method is still under development. " +
                "All files matching {0} in the current working folder will be encoded!", parameters[0]);
            Console.Write("\nDo you wish to continue? y/N");

            // Only an answer of n or N returns here. Any other reply, including an empty line,
            // goes on to encode.
            if (Console.ReadLine().ToLower() == "n")
            {
                return;
            }

            // Only the current working folder is scanned. Existing .wem files with the same base
            // name are overwritten.
            IEnumerable<string> fileList = Directory.EnumerateFiles(".", parameters[0]);

            foreach (string wavFilename in fileList)
            {
                // Only the base name is kept, so ".\a.wav" becomes "a.wem" next to it in the
                // working folder.
                string wemFilename = Path.GetFileNameWithoutExtension(wavFilename) + ".wem";

                WavFile wav = new WavFile(wavFilename);
                WavProcessor.ConvertToADPCM(wav);
                wav.WriteFile(wemFilename);
            }
        }

        public static void DecodeAllCommand(string[] parameters)
        {
            Console.WriteLine("!!! WARNING - This method is still under development. " +
                "All files matching {0} in the current working folder will be decoded!", parameters[0]);
            Console.Write("\nDo you wish to continue? y/N");

            // As in EncodeAllCommand, anything but n or N proceeds.
            if (Console.ReadLine().ToLower() == "n")
            {
                return;
            }

            // Scans only the current working folder for files matching the filter. Existing .wav
            // files with matching names are overwritten.
            IEnumerable<string> fileList = Directory.EnumerateFiles(".", parameters[0]);

            foreach(string wemFilename in fileList)
            {
                string wavFilename = Path.GetFileNameWithoutExtension(wemFilename) + ".wav";

                WavFile wav = new WavFile(wemFilename);
                WavProcessor.ConvertToPCM(wav);
                wav.WriteFile(wavFilename);
            }
        }

        public static void ExtractCommand(string[] parameters)
        {
            string inFilename = parameters[0];
            // Convert.ToInt64 throws FormatException or OverflowException for text that is not a
            // 64-bit integer, and Main does not catch either.
            long id = Convert.ToInt64(parameters[1]);

            WwiseSoundbank bank = new WwiseSoundbank(inFilename);

            foreach (KeyValuePair<long, byte[]> item in bank.EmbeddedWems)
            {
                // The first entry whose key equals the id is written out and the method returns,
                // so the not-found message below is only reached when no key matches.
                if (item.Key == id)
                {
                    // The output is named after the id, for example "12345.wem", in the current
                    // folder. File.Create overwrites an existing file of that name.
                    FileStream file = System.IO.File.Create(item.Key + ".wem");
                    file.Write(item.Value, 0, item.Value.Length);
                    file.Close();

                    return;
                }
            }

            Console.WriteLine("\n\nSorry, {0} was not found in {1}. " +
                "Use the 'info' command to analyse the file.", id, inFilename);
        }


        public static void PackCommand(string[] parameters)
        {
            string inFilename = parameters[0];
            string bankFilename = parameters[1];
            long id;
            if (parameters.Length > 2)
            {
                id = Convert.ToInt64(parameters[2]);
            }
            else
            {
                // Without an explicit id, the stream's base name must itself be the number:
                // "sounds/12345.wem" packs under 12345, while a name like "intro.wem" throws
                // FormatException.
                id = Convert.ToInt64(Path.GetFileNameWithoutExtension(inFilename));
            }

            // The bank is read fully before being written back to the same path, so the source
            // file is replaced. A stream already under that id is replaced.
            WwiseSoundbank bank = new WwiseSoundbank(bankFilename);
            // Assigning through the indexer adds a new entry or replaces the bytes under an
            // existing id. The file's raw bytes are stored as they are, without being parsed.
            bank.EmbeddedWems[id] = File.ReadAllBytes(inFilename);
            bank.WriteFile(bankFilename);
        }

        public static void ExtractAllCommand(string[] parameters)
        {
            string inFilename = parameters[0];

            WwiseSoundbank bank = new WwiseSoundbank(inFilename);

            foreach (KeyValuePair<long, byte[]> item in bank.EmbeddedWems)
            {
                // Writes every embedded stream as "<id>.wem" in the current folder, overwriting
                // files of the same name. Nothing is written for a bank with no entries.
                FileStream file = System.IO.File.Create(item.Key + ".wem");
                file.Write(item.Value, 0, item.Value.Length);
                file.Close();
            }
        }

        public static void PackAllCommand(string[] parameters)
        {
            Console.WriteLine("!!! WARNING - This method is still entirely experiental and untested.");
            Console.Write("\nDo you wish to continue? y/N");

            // Only "n" or "N" cancels.
            if (Console.ReadLine().ToLower() == "n")
            {
                return;
            }

            // Each matching file of the current working folder is packed under the id its name
            // gives, as PackCommand does, and the bank is written once.
            WwiseSoundbank bank = new WwiseSoundbank(parameters[1]);
            foreach (string wemFilename in Directory.EnumerateFiles(".", parameters[0]))
            {
                // Every matching file name must parse as a 64-bit integer. A file whose name does
                // not parse throws before WriteFile runs, so the bank on disk is left unchanged.
                long id = Convert.ToInt64(Path.GetFileNameWithoutExtension(wemFilename));
                bank.EmbeddedWems[id] = File.ReadAllBytes(wemFilename);
            }
            // Written back to the same path it was read from.
            bank.WriteFile(parameters[1]);
        }

        
        public static void InfoCommand(string[] parameters)
        {
            string inFilename = parameters[0];

            System.Text.StringBuilder infoString
                = new System.Text.StringBuilder();

            // A file that starts with "RIFF" is a stream; anything else is parsed as a soundbank.
            byte[] contents = File.ReadAllBytes(inFilename);
            // The length check keeps GetString from throwing on files shorter than four bytes,
            // which then go to the soundbank branch.
            if (contents.Length >= 4 && System.Text.Encoding.ASCII.GetString(contents, 0, 4) == "RIFF")
            {
                WavFile wav = new WavFile(inFilename);
                infoString.AppendFormat("Wwise Stream File: {0}\n", inFilename);
                // X4 prints the format tag as four hex digits, so a tag of 1 shows as 0x0001. Data
                // gives the size in bytes of whatever WavFile holds as its data.
                infoString.AppendFormat("\nFormat Tag: 0x{0:X4}\nChannels: {1}\nSample Rate: {2} Hz\n" +
                    "Bits Per Sample: {3}\nBlock Align: {4}\nData: {5} Bytes\n", wav.FormatTag, wav.Channels,
                    wav.SamplesPerSecond, wav.BitsPerSample, wav.BlockAlign, wav.Data.Length);
                Console.Write(infoString.ToString());
                return;
            }

            WwiseSoundbank bank = new WwiseSoundbank(inFilename);

            infoString.AppendFormat("Wwise Soundbank File: {0}\n", inFilename);

            infoString.AppendFormat("\nEmbedded Sounds:\n");
            foreach (KeyValuePair<long, byte[]> item in bank.EmbeddedWems)
            {
                // One line per embedded stream, with the id left-aligned in ten characters and
                // then the stream's size in bytes.
                infoString.AppendFormat("\t{0,-10} {1} Bytes\n",
                    item.Key, item.Value.Length);
            }

            Console.Write(infoString.ToString());
        }
    }
}
