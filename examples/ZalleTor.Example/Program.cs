// The engine in brief: open a PDF (with its password, if any), print its page count and the first
// page's text, write the first page as a PNG and a copy with page numbers beside the input.
using ZalleTor;
using ZalleTor.Convert;

if (args.Length < 1) { Console.Error.WriteLine("usage: ZalleTor.Example <file.pdf> [password]"); return 2; }
var path = Path.GetFullPath(args[0]);
var (doc, _) = ZDocument.Open(File.ReadAllBytes(path), args.Length > 1 ? args[1] : null);
Console.WriteLine($"Pages: {doc.PageCount}");
Console.WriteLine(doc.PageString(0));

var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
File.WriteAllBytes(stem + "-page1.png", Raster.Encode(Raster.Rasterize(doc, 0, 96), ImageFormat.Png));
File.WriteAllBytes(stem + "-numbered.pdf", Stamping.AddPageNumbers(doc));
Console.WriteLine($"Wrote {stem}-page1.png and {stem}-numbered.pdf");
return 0;
