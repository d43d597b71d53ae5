/*
 * These xUnit tests check zippey's Program, which turns zip archives into a text listing and back
 * again. Small zips are built in memory, passed through Program.encode and Program.decode in this
 * process, and read back entry by entry. Run starts the built zippey.dll through dotnet to test
 * the command line. The expected listings fix the header format and line-ending handling, the
 * text-versus-Base64 choice, and what happens with mixed line endings or input of the wrong kind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace zippey.Tests
{
    public class ProgramTests
    {
        private static readonly byte[] LfText = Encoding.UTF8.GetBytes("one\ntwo\n");
        private static readonly byte[] CrlfXml = Encoding.UTF8.GetBytes("<a>\r\n</a>");
        /// <summary>
        /// The 255 byte is never valid UTF-8, so this entry must come out as Base64 and not as
        /// text.
        /// </summary>
        private static readonly byte[] Binary = { 0, 1, 2, 255, 10 };
        /// <summary>
        /// The é is encoded as a single Latin-1 byte, which is invalid UTF-8, so this text is
        /// expected to be treated as binary.
        /// </summary>
        private static readonly byte[] Latin1Text = Encoding.Latin1.GetBytes("caf\u00e9\n");

        private static byte[] Zip(params (string Name, byte[] Data)[] entries)
        {
            var stream = new MemoryStream();
            // The archive is opened with leaveOpen true so the stream can still be read after
            // disposal. Disposing the archive writes the zip's central directory, so ToArray must
            // come after the using block.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var (name, data) in entries)
                {
                    using (var entry = archive.CreateEntry(name).Open()) entry.Write(data, 0, data.Length);
                }
            }
            return stream.ToArray();
        }

        private static byte[] SampleZip() => Zip(("a.txt", LfText), ("b.xml", CrlfXml), ("c.bin", Binary));

        private static byte[] Entry(byte[] zip, string name)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            using (var stream = new MemoryStream())
            {
                // GetEntry returns null for a name that is not in the archive, so asking for a
                // missing entry fails the test with an exception.
                archive.GetEntry(name).Open().CopyTo(stream);
                return stream.ToArray();
            }
        }

        private static byte[] Encode(byte[] input, bool ignoreLineEndings = false)
        {
            var output = new MemoryStream();
            Program.encode(new MemoryStream(input), output, ignoreLineEndings);
            return output.ToArray();
        }

        private static byte[] Decode(byte[] input)
        {
            var output = new MemoryStream();
            Program.decode(new MemoryStream(input), output);
            return output.ToArray();
        }

        // Reads text as a git diff would show it, without the byte order mark.
        private static string Text(byte[] data) => new StreamReader(new MemoryStream(data)).ReadToEnd();

        private static (int Code, byte[] Output, string Error) Run(byte[] input, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "zippey.dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            using (var process = Process.Start(info))
            {
                // Standard error and standard output are drained asynchronously before stdin is
                // written. If the child fills an output pipe while the test is still writing
                // input, both processes would block.
                var error = process.StandardError.ReadToEndAsync();
                var output = new MemoryStream();
                var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
                process.StandardInput.BaseStream.Write(input, 0, input.Length);
                // Closing stdin gives the child end of input; without it the child would keep
                // waiting for more data.
                process.StandardInput.Close();
                copy.Wait();
                process.WaitForExit();
                return (process.ExitCode, output.ToArray(), error.Result);
            }
        }

        [Fact]
        public void EncodeListsEachEntryWithItsNewLine()
        {
            // Each header reads as a first field, the entry length in bytes, A for text or B for
            // Base64, the line ending, and the name. Each body follows with CRLF line breaks and
            // then one more CRLF. For example, c.bin's bytes 0, 1, 2, 255, 10 become "AAEC/wo=".
            Assert.Equal(
                "8|8|A|LF|a.txt\r\none\r\ntwo\r\n\r\n" +
                "8|9|A|CRLF|b.xml\r\n<a>\r\n</a>\r\n" +
                "8|5|B|BIN|c.bin\r\nAAEC/wo=\r\n",
                Text(Encode(SampleZip())));
        }

        [Fact]
        public void EncodeIgnoringLineEndingsWritesFourFieldHeaders()
        {
            // Only lines containing '|' are headers, because none of these bodies contain that
            // character.
            var headers = Text(Encode(SampleZip(), true)).Split("\r\n").Where(l => l.Contains('|'));
            Assert.Equal(new[] { "8|8|A|a.txt", "8|9|A|b.xml", "8|5|B|c.bin" }, headers);
        }

        [Fact]
        public void DecodeRestoresTheOriginalEntries()
        {
            var zip = Decode(Encode(SampleZip()));
            Assert.Equal(LfText, Entry(zip, "a.txt"));
            Assert.Equal(CrlfXml, Entry(zip, "b.xml"));
            Assert.Equal(Binary, Entry(zip, "c.bin"));

            var fromFourFields = Decode(Encode(SampleZip(), true));
            // Without the line-ending field, decoding does not restore CRLF, so b.xml comes back
            // with LF only.
            Assert.Equal("<a>\n</a>", Encoding.UTF8.GetString(Entry(fromFourFields, "b.xml")));
        }

        [Fact]
        public void InputOfTheOtherKindPassesThrough()
        {
            // Input that is not a zip is copied out unchanged by encode, and an archive given to
            // decode is also returned as it is.
            Assert.Equal(Latin1Text, Encode(Latin1Text));
            var zip = SampleZip();
            Assert.Equal(zip, Decode(zip));
        }

        [Fact]
        public void CommandLineShowsUsageRejectsBadInputAndRoundTrips()
        {
            // Giving no arguments and giving "-x" both print usage and exit with code 255.
            foreach (var args in new[] { new string[0], new[] { "-x" } })
            {
                var usage = Run(new byte[0], args);
                Assert.Equal(255, usage.Code);
                Assert.Contains("To decode: 'zippey.exe d'", usage.Error);
            }
            var illegal = Run(new byte[0], "x");
            Assert.Equal(255, illegal.Code);
            Assert.Contains("Illegal argument 'x'", illegal.Error);
            var garbage = Run(Encoding.UTF8.GetBytes("garbage"), "d");
            Assert.Equal(255, garbage.Code);
            Assert.Contains("Illegal meta data", garbage.Error);

            var encoded = Run(SampleZip(), "e");
            var decoded = Run(encoded.Output, "d");
            Assert.Equal(0, decoded.Code);
            Assert.Equal(Binary, Entry(decoded.Output, "c.bin"));
            Assert.Equal(CrlfXml, Entry(decoded.Output, "b.xml"));
        }

        [Fact]
        public void EntriesAreSortedIntoTextAndBase64AndMixedEndingsAreUnified()
        {
            var zip = Zip(
                ("control.dat", Encoding.UTF8.GetBytes("a\u0007b\n")),
                ("printable.cfg", Encoding.UTF8.GetBytes("k=v\n")),
                ("oneline.cfg", Encoding.UTF8.GetBytes("k=v")),
                ("mixed.txt", Encoding.UTF8.GetBytes("a\r\nb\nc\n")),
                ("latin.txt", Latin1Text));
            var error = new StringWriter();
            var original = Console.Error;
            // Standard error is redirected so the mixed line endings warning can be captured. It
            // is restored in finally so later tests write to the real stream.
            Console.SetError(error);
            byte[] listing;
            try { listing = Encode(zip); }
            finally { Console.SetError(original); }

            var headers = Text(listing).Split("\r\n").Where(l => l.Contains('|'));
            // A BEL control character or Latin-1 bytes make an entry BIN. A single line with no
            // newline is listed as CRLF. The mixed file is listed as LF.
            Assert.Equal(new[] { "8|4|B|BIN|control.dat", "4|4|A|LF|printable.cfg", "3|3|A|CRLF|oneline.cfg", "6|7|A|LF|mixed.txt", "8|5|B|BIN|latin.txt" }, headers);
            Assert.Contains("File: 'mixed.txt' has mixed line endings!", error.ToString());
            var decoded = Decode(listing);
            // After decoding, the mixed file has LF line endings throughout, so its original CRLF
            // is not kept.
            Assert.Equal("a\nb\nc\n", Encoding.UTF8.GetString(Entry(decoded, "mixed.txt")));
            Assert.Equal(Latin1Text, Entry(decoded, "latin.txt"));
        }

        [Fact]
        public void AssemblyResolveAnswersWithTheLoadedAssembly()
        {
            // Encode runs Program code in this process first, so anything it sets up is in place
            // before the assembly loads below.
            Encode(Encoding.UTF8.GetBytes("x"));
            // The test host's own resolver answers for files in the test folder (zippey among
            // them), so a loaded framework assembly is asked for at a version nobody has.
            var runtime = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "System.Runtime");
            Assert.Same(runtime, Assembly.Load(new AssemblyName("System.Runtime, Version=99.0.0.0")));
            Assert.Throws<FileNotFoundException>(() => Assembly.Load(new AssemblyName("NoSuchAssemblyAnywhere")));
        }
    }
}
