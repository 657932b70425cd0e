using System;
using System.IO;
using Brimeto.PIAFiles;

// Usage: dotnet run --project example -- OUTDIR VERSION RESOLUTION
string outDir = args[0];
Version acad_version = Version.Parse(args[1]);
Directory.CreateDirectory(outDir);

// A PC3 with the given resolution and no layers, and an A4 paper size
string pc3_path = Path.Combine(outDir, "example.pc3");
PlotManPC3 pc3 = new PlotManPC3(acad_version);
pc3.resolution = int.Parse(args[2]);
pc3.include_layers = false;
pc3.save(pc3_path);

PlotManPMP pmp = new PlotManPMP(acad_version, 210, 297, true);
pmp.save(Path.Combine(outDir, "example.pmp"));

// Read the PC3 back as the CAD plug-in would
PlotManPC3 read = new PlotManPC3(acad_version, pc3_path);
Console.WriteLine($"resolution: {read.resolution}");
Console.WriteLine($"include_layers: {read.include_layers}");
Console.WriteLine(pmp.content());
