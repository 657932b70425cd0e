/*
 * xUnit tests that build plot settings with PlotManPC3 and PlotManPMP, save them as PIA files and
 * read them back, checking the text content, header, PIA type and the twelve bytes after the
 * header. Each temporary file sits in a fresh directory from TempFile, so tests share no paths.
 * WritePC3 goes through PC3File directly, which lets a test feed readers content that PlotManPC3
 * would not produce.
 */
using System;
using System.IO;
using System.Text;
using Brimeto.PIAFiles;
using Xunit;

namespace Brimeto.PIAFiles.Tests
{
    public class PIAFilesTests
    {
        private static readonly Version acad = new Version(24, 1);

        private static string TempFile(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        // Writes a PC3 whose content is given, as a CAD system would have left it.
        private static string WritePC3(string content)
        {
            string fn = TempFile("read.pc3");
            PC3File file = new PC3File();
            file.content = content;
            file.save(fn);
            return fn;
        }

        [Fact]
        public void NewPC3IsSavedAsPIAFile()
        {
            PlotManPC3 pc3 = new PlotManPC3(acad);
            pc3.resolution = 600;
            pc3.include_layers = false;
            // The test expects the resolution written under four keys and the layer flag written
            // as uppercase FALSE, each line ending in a bare newline.
            Assert.Equal("Hardcopy_Resolution_x=600\nHardcopy_Resolution_y=600\nHardcopy_Resolution\nresolution=600\nRaster_Resolution=600\nInclude_Layer\ninclude_layer=FALSE\n", pc3.content());

            string fn = TempFile("new.pc3");
            pc3.save(fn);
            byte[] bytes = File.ReadAllBytes(fn);
            // A save must begin with this ASCII text, with a CRLF between the comma-separated line
            // and the codec name.
            string header = "PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec";
            Assert.Equal(header, Encoding.ASCII.GetString(bytes, 0, header.Length));
            // The range slice takes exactly the twelve bytes right after the header, and the test
            // expects them to equal this table.
            Assert.Equal(new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x00, 0xff, 0xff, 0xff, 0x00 }, bytes[header.Length..(header.Length + 12)]);
            Assert.Equal(pc3.content(), new PC3File(fn).content);
        }

        [Fact]
        public void PC3SettingsAreReadBackAndSavedAgain()
        {
            string fn = TempFile("again.pc3");
            PlotManPC3 pc3 = new PlotManPC3(acad);
            pc3.resolution = 720;
            pc3.include_layers = false;
            pc3.save(fn);

            PlotManPC3 read = new PlotManPC3(acad, fn);
            Assert.Equal(720, read.resolution);
            Assert.False(read.include_layers);
            read.save(fn);
            Assert.Equal(pc3.content(), new PC3File(fn).content);
        }

        [Fact]
        public void PC3SettingsFallBackToDefaults()
        {
            // The keys carry an x_ prefix and the resolution value is not a number, so neither
            // setting is found, and the test expects the defaults of 400 and true.
            PlotManPC3 read = new PlotManPC3(acad, WritePC3("x_Hardcopy_Resolution\nresolution=high\nx_Include_Layer\nFALSE\n"));
            Assert.Equal(400, read.resolution);
            Assert.True(read.include_layers);
        }

        [Fact]
        public void NewPMPIsSavedAsPIAFile()
        {
            PlotManPMP pmp = new PlotManPMP(acad, 210, 297, true);
            // Area is width times height, 210 × 297 = 62370, and the test expects units 15 when
            // the flag is true and 14 when it is false.
            Assert.Equal("width=210\nheight=297\narea=62370\nunits=15\n", pmp.content());
            Assert.EndsWith("units=14\n", new PlotManPMP(acad, 8, 11, false).content());

            string fn = TempFile("a4.pmp");
            pmp.save(fn);
            Assert.Equal(pmp.content(), new PC3File(fn).content);
            // A PMP saved by PlotManPMP must read back through PIAFile with type PMPVER1.
            Assert.Equal("PMPVER1", new PIAFile(File.OpenRead(fn)).PIAType);
        }

        [Fact]
        public void PIAFileKeepsTypeMagicBytesAndContent()
        {
            PIAFile file = new PIAFile("PMPVER1");
            file.magicBytes = new byte[] { 0x80, 0x01, 0xfe, 0x7f, 0xff, 0x00, 0x9c, 0x3f, 0xc3, 0xa9, 0x10, 0xff };
            // The non-ASCII letter checks that the content's text encoding survives a write and
            // read.
            file.content = "name=välue\n";
            MemoryStream stream = new MemoryStream();
            file.Write(stream);

            // Reading from a new stream over the written bytes starts at position 0, while the
            // written stream is left at its end.
            PIAFile read = new PIAFile(new MemoryStream(stream.ToArray()));
            Assert.Equal("PMPVER1", read.PIAType);
            Assert.Equal(file.magicBytes, read.magicBytes);
            Assert.Equal(file.content, read.content);
        }

        [Fact]
        public void PIAFileWithShortHeaderThrows()
        {
            // A header line with no comma-separated fields must fail, and ThrowsAny also accepts
            // subclasses of ArgumentException.
            Assert.ThrowsAny<ArgumentException>(() => new PIAFile(new MemoryStream(Encoding.ASCII.GetBytes("PIAFILE\r\n"))));
        }

        [Fact]
        public void PC3FileSaveReplacesReadOnlyFile()
        {
            string fn = WritePC3("old");
            // Saving over a read-only file must still succeed and leave the file writable.
            File.SetAttributes(fn, FileAttributes.ReadOnly);

            PC3File file = new PC3File(fn);
            file.content = "new";
            file.save(fn);
            Assert.False(File.GetAttributes(fn).HasFlag(FileAttributes.ReadOnly));
            Assert.Equal("new", new PC3File(fn).content);
        }

        [Theory]
        [InlineData(23, 0)]
        [InlineData(25, 0)]
        public void TemplateIsChosenByCADVersion(int major, int minor)
        {
            // Versions 23.0 and 25.0 must yield the same PMP text as 24.1 for the same sizes and
            // flag.
            Assert.Equal(new PlotManPMP(acad, 1, 2, true).content(), new PlotManPMP(new Version(major, minor), 1, 2, true).content());
        }
    }
}
