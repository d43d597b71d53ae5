/*
 * Converts between a zip archive and a line-oriented text listing of its entries, reading all of
 * standard input into memory and writing the result to standard output. Main picks the direction
 * from the first argument. encode writes, for each entry, a header line
 * "length|bytes|mode|newline|name", or one without the newline field in the ei variant. The header
 * is followed by the entry as CRLF text (mode A) or as a single base64 line (mode B). decode
 * parses these headers in order, rebuilds each entry and writes a new archive. It stops reading a
 * text entry by the header length, so GetLength must count characters the same way on both sides.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace zippey
{
    public class Program
    {
        private static readonly Encoding ENCODING = Encoding.UTF8;
        /// <summary>
        /// Throws on invalid byte sequences instead of substituting them, which encode uses to
        /// decide that an entry is binary; the false argument means no byte order mark.
        /// </summary>
        private static readonly Encoding STRICT_ENCODING = new UTF8Encoding(false, true);
        /// <summary>
        /// Entries with these extensions stay text even when they contain control characters,
        /// provided they decode as UTF-8.
        /// </summary>
        private static string[] TEXT_EXTENSIONS = new string[] { ".txt", ".html", ".xml", ".eo" };
        private static string NEW_LINE = "\r\n";
        /// <summary>
        /// Every line break, of any kind, counts as this single character in header lengths, so a
        /// length does not depend on how breaks are stored.
        /// </summary>
        private static string NEW_LINE_FOR_LENGTH = "\n";
        /// <summary>
        /// CRLF is tried before its parts, so a Windows break is one match rather than two.
        /// </summary>
        private static Regex regexNewLines_ = new Regex(@"\r\n|\r|\n");

        public static void Main(string[] args)
        {
            try
            {
                using (var stdin = Console.OpenStandardInput())
                {
                    using (var stdout = Console.OpenStandardOutput())
                    {
                        // Usage goes to standard error with exit code -1 in three cases: no
                        // argument, an argument starting with '-' (which includes --help), or,
                        // further down, an unrecognised argument. Arguments are compared after
                        // trimming and lowercasing.
                        if ((args.Length < 1 || args[0].FirstOrDefault() == '-') || args[0] == "--help")
                        {
                            Console.Error.WriteLine(AppDomain.CurrentDomain.FriendlyName);
                            Console.Error.WriteLine("To encode: 'zippey.exe e'");
                            Console.Error.WriteLine("To encode: 'zippey.exe ei' (ignore line endings -> always use LF) [compatibility mode with the python version]");
                            Console.Error.WriteLine("To decode: 'zippey.exe d'");
                            Console.Error.WriteLine("All files read from stdin and printed to stdout");
                            Environment.Exit(-1);
                        }
                        else if (args[0].Trim().ToLower() == "e") encode(stdin, stdout);
                        else if (args[0].Trim().ToLower() == "ei") encode(stdin, stdout, true);
                        else if (args[0].Trim().ToLower() == "d") decode(stdin, stdout);
                        else
                        {
                            Console.Error.WriteLine($"Illegal argument '{args[0]}'. Try --help for more information");
                            Environment.Exit(-1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including malformed input given to decode, is reported on standard
                // error with exit code -1.
                Console.Error.WriteLine("Exception occurred:");
                Console.Error.WriteLine(ex.ToString());
                Environment.Exit(-1);
            }
        }

        public static void encode(Stream input, Stream output, bool ignoreLineEndings = false)
        {
            // The byte order mark is written with the listing, so input that passes through gets
            // none.
            using (var textOutput = new StreamWriter(output, new UTF8Encoding(false), 1024, true))
            {
                using (var tempZipInput = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(tempZipInput, ENCODING, true))
                    {
                        // The whole input is buffered first, because both the signature test and
                        // ZipArchive need to read it from the start.
                        var bufferInput = new byte[1024];
                        int cnt = 0;
                        do
                        {
                            cnt = input.Read(bufferInput, 0, 1024);
                            writer.Write(bufferInput, 0, cnt);
                        } while (cnt > 0);
                    }

                    tempZipInput.Position = 0;
                    using (var reader = new StreamReader(tempZipInput, ENCODING, false, 1024, true))
                    {
                        // The decoded text is used only for the signature test; the raw bytes are
                        // what get copied out or opened as an archive.
                        string content = reader.ReadToEnd();
                        // Input that does not start with the zip local header signature is copied
                        // out unchanged.
                        if (!content.StartsWith("PK\u0003\u0004")) // 'PK' magic header for zip files
                        {
                            // WriteTo copies the whole buffer regardless of Position. Nothing has
                            // been written to textOutput yet, so the passthrough output matches
                            // the input byte for byte.
                            tempZipInput.WriteTo(output);
                            return;
                        }
                    }
                    tempZipInput.Position = 0;

                    using (var archive = new ZipArchive(tempZipInput, ZipArchiveMode.Read, true))
                    {
                        // Every line of the listing, headers and data alike, ends in CRLF.
                        textOutput.NewLine = NEW_LINE;
                        textOutput.Write('\uFEFF');
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            byte[] buffer = null;
                            using (var zipReader = entry.Open())
                            {
                                using (var reader = new BinaryReader(zipReader))
                                {
                                    buffer = reader.ReadBytes((int)entry.Length);
                                }
                            }

                            string extension = Path.GetExtension(entry.FullName).ToLower();
                            try
                            {
                                // try text; bytes that are not valid UTF-8 throw and go to base64
                                string strdata = STRICT_ENCODING.GetString(buffer);
                                // Every break, of whatever kind, becomes CRLF in the listing; the
                                // original kind is kept only in the header's newline field.
                                string cleanedData = regexNewLines_.Replace(strdata, NEW_LINE);

                                // An entry whose extension is not listed goes to the binary branch
                                // if it has any control character other than whitespace. For
                                // example, a NUL in a .bin entry forces base64, while tabs and
                                // line breaks do not.
                                if (!TEXT_EXTENSIONS.Contains(extension) && !cleanedData.All(c => !Char.IsControl(c) || Regex.IsMatch(c.ToString(), @"\s")))
                                    throw new Exception("Non printable chars detected.");

                                bool mixedLineEndings;
                                // Gives a token such as "CRLF", "LF" or "CR" that decode turns
                                // back into characters; text without a line break records CRLF.
                                string newline = (GetCommonNewLine(strdata, out mixedLineEndings) ?? NEW_LINE).Replace("\r", "CR").Replace("\n", "LF");
                                // Mixed endings only produce a warning. The header holds one kind,
                                // so decode restores every break as the most frequent kind.
                                if (mixedLineEndings) Console.Error.WriteLine($"File: '{entry.FullName}' has mixed line endings!");

                                // The first field counts characters with each break as one, and
                                // the second is the original byte count. Example: the bytes "a\nb"
                                // give cleanedData "a\r\nb", so the header reads 3|3|A|LF|name.
                                if (ignoreLineEndings) textOutput.WriteLine($"{GetLength(cleanedData)}|{buffer.Length}|A|{entry.FullName}");
                                else textOutput.WriteLine($"{GetLength(cleanedData)}|{buffer.Length}|A|{newline}|{entry.FullName}");
                                // WriteLine adds a CRLF after the content, so content that already
                                // ends in a break is followed by a blank line, which decode
                                // consumes.
                                textOutput.WriteLine(cleanedData);
                            }
                            catch (Exception)
                            {
                                // try binary
                                string base64Text = Convert.ToBase64String(buffer);
                                // For binary entries the first field is the base64 character
                                // count, which decode passes to FromBase64CharArray; BIN fills the
                                // newline field.
                                if (ignoreLineEndings) textOutput.WriteLine($"{base64Text.Length}|{buffer.Length}|B|{entry.FullName}");
                                else textOutput.WriteLine($"{base64Text.Length}|{buffer.Length}|B|BIN|{entry.FullName}");
                                textOutput.WriteLine(base64Text);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the most frequent break sequence, or null when there is none, and flags whether
        /// more than one kind occurs. Example: "a\r\nb\nc\n" counts CRLF once and LF twice, so it
        /// returns "\n" with mixedLineEndings set to true.
        /// </summary>
        static string GetCommonNewLine(string strdata, out bool mixedLineEndings)
        {
            var matches = regexNewLines_.Matches(strdata);
            var counts = matches.OfType<Match>().Select(x => x.Value).GroupBy(x => x)
                .ToDictionary(x => x.Key, x => x.Count());
            var result = counts.OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault();
            mixedLineEndings = counts.Count > 1;
            return result;
        }

        /// <summary>
        /// Example: "a\r\nb\r" becomes "a\nb\n", which has length 4.
        /// </summary>
        static int GetLength(string strdata)
        {
            return regexNewLines_.Replace(strdata, NEW_LINE_FOR_LENGTH).Length;
        }

        public static void decode(Stream input, Stream output)
        {
            bool binaryfile = false;
            using (var textInput = new MemoryStream())
            {
                using (var writer = new BinaryWriter(textInput, ENCODING, true))
                {
                    // The input is buffered whole so that it can be replayed unchanged when it
                    // turns out to be a raw zip.
                    var bufferInput = new byte[1024];
                    int cnt = 0;
                    do
                    {
                        cnt = input.Read(bufferInput, 0, 1024);
                        writer.Write(bufferInput, 0, cnt);
                    } while (cnt > 0);
                }

                textInput.Position = 0;
                using (var reader = new StreamReader(textInput, ENCODING, false, 1024, true))
                {
                    using (var tempZipOutput = new MemoryStream())
                    {
                        using (var archive = new ZipArchive(tempZipOutput, ZipArchiveMode.Create, true))
                        {
                            string leftoverText = null;
                            while (true)
                            {
                                // leftoverText holds characters read past the previous text entry
                                // that belong to this header. At end of input ReadLine returns
                                // null and the concatenation gives an empty string, which ends the
                                // loop, as any blank line does.
                                string metaText = leftoverText + reader.ReadLine();
                                leftoverText = null;
                                if (string.IsNullOrWhiteSpace(metaText))
                                    break;
                                // A header line that starts with the zip signature means the input
                                // is a raw archive; it is later copied out unchanged, so decoding
                                // an unencoded zip leaves it as it was.
                                if (metaText.StartsWith("PK\u0003\u0004")) // 'PK' magic header for zip files
                                {
                                    // Provided File is not a zippey file but a zip file
                                    binaryfile = true;
                                    break;
                                }

                                string[] meta = metaText.Split('|');
                                // Plain encode writes five fields; the ei variant writes four,
                                // with no newline field.
                                if (meta.Length != 5 && meta.Length != 4)
                                    throw new Exception($"Illegal meta data: {metaText}");

                                int length, binaryLength;
                                if (!Int32.TryParse(meta[0], out length) || !Int32.TryParse(meta[1], out binaryLength))
                                    throw new Exception($"Illegal meta data: {metaText}");
                                string mode = meta[2];

                                // A four-field header restores breaks as LF; otherwise the token
                                // is turned back into characters, so "CRLF" becomes "\r\n". "BIN"
                                // contains neither token and is not used by mode B.
                                string newline = ((meta.Length == 4) ? "LF" : meta[3]).ToUpper().Replace("CR", "\r").Replace("LF", "\n");
                                string fileName = (meta.Length == 4) ? meta[3] : meta[4];

                                if (mode == "A") // ASCII
                                {
                                    int parsedLength = 0;
                                    var sb = new StringBuilder();
                                    // Reads lines, each with the original break appended, until
                                    // the LF-normalised count reaches the header length; ReadLine
                                    // splits on CR, LF and CRLF, which removes the listing's own
                                    // breaks.
                                    while (parsedLength < length)
                                    {
                                        string data = reader.ReadLine() + newline;
                                        parsedLength += GetLength(data);
                                        sb.Append(data);
                                    }

                                    string strdata = sb.ToString();
                                    // Overshooting means the content did not end in a break, so
                                    // the break appended to the last line is dropped. Example: a
                                    // length of 3 with lines a and b gives "a\nb\n", which counts
                                    // 4 and is trimmed to "a\nb".
                                    if (parsedLength > length) strdata = strdata.Substring(0, strdata.Length - newline.Length);
                                    else
                                    {
                                        // An exact count means the content ended in a break, so
                                        // the blank line added by encode follows and its two
                                        // characters are read and dropped. Empty content, with
                                        // length 0, comes here directly and consumes the single
                                        // CRLF written for it.
                                        char[] endOfFile = NEW_LINE.ToArray();
                                        reader.ReadBlock(endOfFile, 0, NEW_LINE.Length);
                                        // When those two characters are not CRLF, they are
                                        // prepended to the next header line rather than lost.
                                        if (new string(endOfFile) != NEW_LINE)
                                            leftoverText = new string(endOfFile);
                                    }

                                    char[] buffer = strdata.ToArray();
                                    var zipEntry = archive.CreateEntry(fileName);
                                    using (var zipWriter = zipEntry.Open())
                                    {
                                        // The characters are written as UTF-8, matching the strict
                                        // UTF-8 check that put the entry in mode A.
                                        using (var writer = new BinaryWriter(zipWriter, ENCODING))
                                        {
                                            writer.Write(buffer);
                                        }
                                    }
                                }
                                else if (mode == "B") // Binary
                                {
                                    // The base64 data is one line, and only the first length
                                    // characters of it are decoded.
                                    char[] data = reader.ReadLine().ToArray();
                                    byte[] buffer = Convert.FromBase64CharArray(data, 0, length);
                                    var zipEntry = archive.CreateEntry(fileName);
                                    using (var zipWriter = zipEntry.Open())
                                    {
                                        using (var writer = new BinaryWriter(zipWriter))
                                        {
                                            writer.Write(buffer);
                                        }
                                    }
                                }
                                else
                                {
                                    throw new Exception($"Illegal mode '{mode}'");
                                }
                            }
                        }
                        // The archive has been disposed at this point, which writes its central
                        // directory, before its bytes are copied out. For a raw zip input the
                        // empty archive is discarded.
                        if (!binaryfile)
                        {
                            tempZipOutput.Position = 0;
                            using (var zipOutputReader = new BinaryReader(tempZipOutput, ENCODING, true))
                            {
                                using (var writer = new BinaryWriter(output, ENCODING, true))
                                {
                                    writer.Write(zipOutputReader.ReadBytes((int)tempZipOutput.Length));
                                }
                            }
                        }
                    }
                }

                if (binaryfile)
                {
                    // The buffered original input is copied to the output byte for byte.
                    textInput.Position = 0;
                    using (var reader = new BinaryReader(textInput, ENCODING, true))
                    {
                        using (var writer = new BinaryWriter(output, ENCODING, true))
                        {
                            writer.Write(reader.ReadBytes((int)textInput.Length));
                        }
                    }
                    return;
                }
            }
        }
    }
}
