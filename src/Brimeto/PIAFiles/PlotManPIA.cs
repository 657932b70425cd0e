/*
 * Reads and writes plot configuration files in a PIA container: an ASCII header line naming the
 * file type, the fixed tag pmzlibcodec, twelve stored bytes, then the zlib-compressed text body.
 * PIAFile parses and serialises that layout. PC3File wraps it with a save that clears a read-only
 * flag and, if creating the file fails, deletes it and tries again. PlotManPIA and its subclasses
 * build the body from text templates embedded as assembly resources, picking the template version
 * from the AutoCAD version they are given and filling it with their own settings. Their save
 * methods regenerate the body before writing it through PC3File.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Ionic.Zlib;
using System.IO;

namespace Brimeto.PIAFiles
{
    public class PC3File
    {
        private PIAFile piaFile;

        /// <summary>
        /// content and PIAType pass straight through to the wrapped PIAFile, so setting them
        /// changes what Write emits.
        /// </summary>
        public string content { get { return this.piaFile.content; } set { this.piaFile.content = value; } }

        public string PIAType { get { return this.piaFile.PIAType; } set { this.piaFile.PIAType = value; } }

        /// <summary>
        /// Creates a new blank PC3
        /// </summary>
        public PC3File()
        {
            // PC3VER1 becomes the type named in the header; the twelve stored bytes come from
            // PIAFile's fixed default.
            this.piaFile = new PIAFile("PC3VER1");
        }

        /// <summary>
        /// Creates a new PC3File objedt by reading a PC3 File (or PMP idk)
        /// </summary>
        /// <param name="fn">Filepath</param>
        public PC3File(string fn)
        {
            // The stream is not closed here; PIAFile's StreamReader disposes it when its using
            // block ends.
            FileStream fs = File.OpenRead(fn);
            this.piaFile = new PIAFile(fs);
        }

        public void save(string fn)
        {
            // This is very muc necessary because the files we are copying from InstallDir are likely to be readonly
            // and PlotMan doesn't like that idea at all
            if (File.Exists(fn) && File.GetAttributes(fn).HasFlag(FileAttributes.ReadOnly))
            {
                // Replacing all attributes with Normal removes ReadOnly, so File.Create below can
                // truncate the file.
                File.SetAttributes(fn, FileAttributes.Normal);
            }

            // In case the file we want to write is locked because it was already loaded into AutoCAD we still overwrite it
            try
            {
                FileStream fs = File.Create(fn);
                this.piaFile.Write(fs);
                fs.Close();
            }
            catch
            {
                // Deletion errors are ignored; if the file still cannot be created, the second
                // File.Create throws to the caller.
                try
                {
                    File.Delete(fn);
                }
                catch
                {

                }

                FileStream fs = File.Create(fn);
                this.piaFile.Write(fs);
                fs.Close();
            }
        }
    }

    public class PIAFile
    {
        public string PIAType;
        public string content;

        public byte[] magicBytes;

        /// <summary>
        /// The two header parts sit on either side of the type name, and their lengths (19 and 9
        /// characters) are also used when parsing.
        /// </summary>
        string header_base1 = "PIAFILEVERSION_2.0,";
        string header_base2 = ",compress";

        /// <summary>
        /// Crates new PIAFile from a PIA file (pc3, pmp, pmc, ...)
        /// </summary>
        /// <param name="fs">Stream to read from</param>
        public PIAFile(Stream fs)
        {
            // Read Header Stuff... as Latin-1, which maps each byte to one char
            using (StreamReader sr = new StreamReader(fs, Encoding.GetEncoding(28591)))
            {
                string firstLine = sr.ReadLine();
                // The prefix is cut by length, not checked, so
                // "PIAFILEVERSION_2.0,PC3VER1,compress" becomes "PC3VER1,compress" and, after the
                // suffix is removed below, "PC3VER1"; ReadLine has already dropped the CRLF.
                firstLine = firstLine.Remove(0, this.header_base1.Length);

                this.PIAType = firstLine.Remove(firstLine.Length - this.header_base2.Length, this.header_base2.Length);

                char[] buffer = new char[11];
                // These 11 characters are the pmzlibcodec tag written by Write; they are read and
                // discarded.
                sr.Read(buffer, 0, 11);


                // Magic Bytes - 12 Bytes

                char[] magic = new char[12];

                sr.Read(magic, 0, 12);
                // Encoding the chars back with the same code page restores the original bytes,
                // which Write later copies out unchanged.
                this.magicBytes = Encoding.GetEncoding(28591).GetBytes(magic);


                // Read actual Content
                // Skip until end of Header
                fs.Seek(53 + this.PIAType.Length, SeekOrigin.Begin);

                // The seek is needed because StreamReader reads ahead into its buffer, leaving the
                // stream past the header; 53 is 19 + 9 + 2 for the CRLF + 11 + 12, so for PC3VER1
                // the compressed body starts at byte 60.
                ZlibStream zs = new ZlibStream(fs, CompressionMode.Decompress);
                using (StreamReader reader = new StreamReader(zs))
                {
                    // The decompressed body is decoded by StreamReader's default UTF-8 handling.
                    this.content = reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Creates a new, empty PIAFile with no content
        /// </summary>
        /// <param name="type"></param>
        public PIAFile(string type)
        {
            this.PIAType = type;
            // Twelve bytes, the same count the stream constructor reads back after the tag.
            this.magicBytes = new byte[]
            {
                0xff,
                0xff,
                0xff,
                0xff,
                0xff,
                0xff,
                0xff,

                0x00,

                0xff,
                0xff,
                0xff,

                0x00
            };
        }

        public void Write(Stream stream)
        {
            // For PMPVER1 this is 41 + 7 = 48 bytes before the stored bytes, matching the offset
            // the reading constructor skips.
            string header = $"{this.header_base1}{this.PIAType}{this.header_base2}\r\npmzlibcodec";
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);

            stream.Write(headerBytes, 0, headerBytes.Count());
            stream.Write(this.magicBytes, 0, this.magicBytes.Count());

            // Zlib compress & Convert string do byte[]
            byte[] compressedBytes = ZlibStream.CompressString(this.content);
            // CompressString encodes and zlib-compresses the text in one step; nothing follows the
            // body, and the stream is left open for the caller.
            stream.Write(compressedBytes, 0, compressedBytes.Count());

        }
    }



    public abstract class PlotManPIA
    {
        protected PC3File pc3;
        protected Version acad_version;

        protected abstract string pia_type();

        /// <summary>
        /// Shared by all instances and filled once from the embedded list; it maps a type such as
        /// pc3 to the template versions available for it.
        /// </summary>
        private static Dictionary<string, List<Version>> available_files = new Dictionary<string, List<Version>>();

        private void read_available_files()
        {
            // A non-empty map means the list was already parsed.
            if (available_files.Keys.Count != 0) 
                return;

            Assembly ass = typeof(PlotManPIA).Assembly;
            StreamReader sr = new StreamReader(ass.GetManifestResourceStream("res.pia_files.txt"));
            string line = sr.ReadLine().Trim();

            string type = null;
            while(line != null)
            {
                // Blank lines and lines starting with # are skipped. A line ending in a colon
                // opens a section for that type, and later lines are parsed as its versions. Lines
                // before any section, or lines that fail Version.TryParse, are dropped; a repeated
                // section header appends to the existing list.
                if(!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                {
                    if(line.EndsWith(":"))
                    {
                        type = line.TrimEnd(':');
                        if(!available_files.ContainsKey(type))
                        {
                            available_files[type] = new List<Version>();
                        }
                    }
                    else
                    {
                        if(!string.IsNullOrWhiteSpace(type))
                        {
                            Version test;
                            if(Version.TryParse(line, out test))
                            {
                                available_files[type].Add(test);
                            }
                        }
                    }
                }

                line = sr.ReadLine();
            }
            sr.Close();
        }

        protected string base_pia()
        {
            this.read_available_files();
            var files = available_files[this.pia_type()];
            // This is the fallback. With templates 2013.0 and 2018.0, an acad_version of 2020.1
            // picks 2018.0, while 2010.0 finds nothing at or below it and keeps 2013.0.
            var target_file = files.Min();

            var val = files.Where(c => c <= this.acad_version).OrderByDescending(c => c).FirstOrDefault();
            if (val != default(Version))
                target_file = val;

            var ass = typeof(PlotManPIA).Assembly;
            // For 2018.0 and type pc3 this is res.2018.0.pc3.txt; only Major and Minor are used,
            // so entries differing only in Build share a resource name.
            string name = $"res.{target_file.Major}.{target_file.Minor}.{this.pia_type()}.txt";

            using (StreamReader sr = new StreamReader(ass.GetManifestResourceStream(name)))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Because it is private, derived classes must use the constructors that set acad_version
        /// and pc3.
        /// </summary>
        private PlotManPIA() { }

        public PlotManPIA(Version acad_version)
        {
            this.acad_version = acad_version;
            this.pc3 = new PC3File();
        }

        public PlotManPIA(Version acad_version, string fn)
        {
            this.acad_version = acad_version;
            this.pc3 = new PC3File(fn);
        }
    }

    public class PlotManPC3 : PlotManPIA
    {
        protected override string pia_type()
        {
            return "pc3";
        }

        /// <summary>
        /// The higher the resolution the more save .dwgs and the longer it takes to generate them but they
        /// look somewhat decent unlike the original 300x300 target
        /// </summary>
        public int resolution = 400;

        public bool include_layers = true;

        /// <summary>
        /// Creates a new standard PC3
        /// </summary>
        /// <param name="acad_version">Version of AutoCAD</param>
        public PlotManPC3(Version acad_version) : base(acad_version) {  }

        public PlotManPC3(Version acad_version, string fn) : base(acad_version, fn)
        {
            // Each setting is found by a line ending with its key; its value is on the following
            // line, after the first '='.
            using (StringReader reader = new StringReader(this.pc3.content))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    if (line.EndsWith("Hardcopy_Resolution"))
                    {
                        line = reader.ReadLine();
                        try
                        {
                            this.resolution = int.Parse(line.Split('=')[1]);
                        }
                        catch (Exception)
                        {
                            // A missing or non-numeric value falls back to 400.
                            this.resolution = 400;
                        }
                    }

                    if (line.EndsWith("Include_Layer"))
                    {
                        line = reader.ReadLine();
                        try
                        {
                            // Only the text TRUE enables layers and any other value disables them,
                            // while a parse failure keeps true.
                            this.include_layers = line.Split('=')[1].Equals("TRUE");
                        }
                        catch (Exception)
                        {
                            this.include_layers = true;
                        }
                    }

                    line = reader.ReadLine();
                }
            }

            // The loaded body is discarded because save rebuilds it from the template using only
            // these two settings.
            this.pc3.content = "";
        }

        public string content()
        {
            string l = this.include_layers ? "TRUE" : "FALSE";
            var base_file = this.base_pia();
            // The template uses {0} through {3} for the resolution and {4} for the TRUE or FALSE
            // layer flag.
            return string.Format(base_file, this.resolution, this.resolution, this.resolution, this.resolution, l);
        }

        public void save(string fn)
        {
            // Regenerating first makes the written file carry the current resolution and layer
            // values.
            this.pc3.content = this.content();
            this.pc3.save(fn);
        }
    }


    public class PlotManPMP : PlotManPIA
    {
        private int width;
        private int height;
        private bool metric;

        protected override string pia_type()
        {
            return "pmp";
        }

        public PlotManPMP(Version acad_version, int width, int height, bool metric) : base(acad_version)
        {
            // Replaces the PC3File that the base constructor already created with another blank
            // one, typed as a PMP.
            this.pc3 = new PC3File();
            this.pc3.PIAType = "PMPVER1";
            this.width = width;
            this.height = height;
            this.metric = metric;
        }

        public string content()
        {
            // The arguments are width, height, their product (210 by 297 gives 62370), and 15 when
            // metric or else 14.
            return string.Format(base_pia(), width, height, width * height, metric ? 15 : 14);
        }

        public void save(string fn)
        {
            // The body is regenerated before writing, as in PlotManPC3.save.
            pc3.content = content();
            pc3.save(fn);
        }
    }
}
