using System.Runtime.InteropServices;
using System.Text;

namespace ZalleTor.Pdfium;

/// <summary>
/// Low-level PDFium handle with the geometry calls Branetec needs. Owns its native
/// resources, and every entry point takes <see cref="Lock"/> so a render
/// thread and the document cannot use the shared library at once.
/// </summary>
public sealed class PdfiumDocument : IDisposable
{
    /// <summary>
    /// PDFium is a native library with thread affinity. Every call from C# has
    /// to go through this lock.
    /// </summary>
    public static readonly object Lock = new();

    /// <summary>
    /// Guarded by Lock so the library is initialised exactly once across threads.
    /// </summary>
    private static bool initialized;

    /// <summary>
    /// How many pages the document has.
    /// </summary>
    public int PageCount { get; }
    public uint Permissions { get; }
    public int SecurityRevision { get; }

    private nint doc;
    private nint form;
    /// <summary>
    /// Holds the copied file bytes, which must outlive doc.
    /// </summary>
    private nint data;
    private nint formInfo;

    private unsafe PdfiumDocument(nint doc, nint data)
    {
        this.doc = doc;
        this.data = data;
        PageCount = Native.FPDF_GetPageCount(doc);
        Permissions = Native.FPDF_GetDocPermissions(doc);
        SecurityRevision = Native.FPDF_GetSecurityHandlerRevision(doc);

        // An empty form environment with version 2. Without it form fields
        // render blank.
        formInfo = Marshal.AllocHGlobal(512);
        // The structure must be all zeros apart from the version, or PDFium would read stray
        // callback pointers.
        new Span<byte>((void*)formInfo, 512).Clear();
        Marshal.WriteInt32(formInfo, 2);
        form = FormExtern.FPDFDOC_InitFormFillEnvironment(doc, formInfo);
        if (form != nint.Zero)
        {
            // PDFium defaults to painting a translucent highlight over every
            // form field; turn it off.
            Native.FPDF_SetFormFieldHighlightAlpha(form, 0);
        }
    }

    /// <summary>
    /// Initialises the native library once.
    /// </summary>
    public static void Init()
    {
        lock (Lock)
        {
            if (initialized)
            {
                return;
            }
            Native.FPDF_InitLibrary();
            initialized = true;
        }
    }

    public static PdfiumDocument Open(byte[] bytes, string? password = null)
    {
        Init();
        lock (Lock)
        {
            // PDFium reads the buffer for the whole life of the document, so
            // it lives in unmanaged memory owned by this class.
            nint data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, data, bytes.Length);

            // The password may be null for unprotected files.
            nint doc = Native.FPDF_LoadMemDocument64(data, (nuint)bytes.Length, password);
            if (doc == nint.Zero)
            {
                var error = Native.FPDF_GetLastError();
                // The buffer is freed before throwing because no document will own it.
                Marshal.FreeHGlobal(data);
                // Error 4 is a password failure and gets its own exception so the caller can ask
                // for a password and retry.
                if (error == 4)
                {
                    throw new PdfPasswordException();
                }
                var detail = error switch
                {
                    2 => "The file could not be found or opened.",
                    3 => "This is not a PDF or it is damaged.",
                    5 => "This PDF uses an unsupported security handler.",
                    _ => "This PDF could not be opened."
                };
                throw new PdfOpenException(detail);
            }

            return new PdfiumDocument(doc, data);
        }
    }

    /// <summary>
    /// Supplies inherited media and crop boxes for pages where PDFium reports
    /// none.
    /// </summary>
    public Func<int, (double[]? Media, double[]? Crop)>? InheritedBoxes { get; set; }


    private readonly Dictionary<int, TextChar[]> textCache = [];
    private readonly Dictionary<int, PageGeometry> geometry = [];

    public PageGeometry Geometry(int index)
    {
        lock (Lock)
        {
            // Geometry is cached per page, so changes to InheritedBoxes after the first call do
            // not affect pages already measured.
            if (geometry.TryGetValue(index, out var cached))
            {
                return cached;
            }
            nint page = Native.FPDF_LoadPage(doc, index);
            if (page == nint.Zero)
            {
                // A page that cannot load falls back to a US Letter box of 612 x 792 points and is
                // not cached.
                return new PageGeometry(0, 0, 612, 792, 0);
            }
            try
            {
                float x0 = 0, y0 = 0, x1 = 612, y1 = 792;
                bool hasMedia = FormExtern.FPDFPage_GetMediaBox(page,
                    out float mx0, out float my0, out float mx1, out float my1) != 0;
                bool hasCrop = FormExtern.FPDFPage_GetCropBox(page,
                    out float cx0, out float cy0, out float cx1, out float cy1) != 0;

                // Missing boxes are inherited, and PDFium does not always
                // resolve them. Ask the resolver for the inherited ones.
                if (!hasMedia || !hasCrop)
                {
                    var fix = default((double[]? Media, double[]? Crop));
                    // Resolver failures are swallowed so a bad inherited box only falls back to
                    // defaults instead of breaking layout.
                    try { fix = InheritedBoxes?.Invoke(index) ?? default; } catch { }
                    if (!hasMedia && fix.Media is { Length: 4 } m)
                    { mx0 = (float)m[0]; my0 = (float)m[1]; mx1 = (float)m[2]; my1 = (float)m[3]; hasMedia = true; }
                    if (!hasCrop && fix.Crop is { Length: 4 } c)
                    { cx0 = (float)c[0]; cy0 = (float)c[1]; cx1 = (float)c[2]; cy1 = (float)c[3]; hasCrop = true; }
                }

                if (hasMedia)
                {
                    // Boxes may be stored with corners in any order, so they are normalised here.
                    x0 = MathF.Min(mx0, mx1);
                    y0 = MathF.Min(my0, my1);
                    x1 = MathF.Max(mx0, mx1);
                    y1 = MathF.Max(my0, my1);
                }
                else if (hasCrop)
                {
                    x0 = MathF.Min(cx0, cx1);
                    y0 = MathF.Min(cy0, cy1);
                    x1 = MathF.Max(cx0, cx1);
                    y1 = MathF.Max(cy0, cy1);
                }
                else
                {
                    // With no boxes at all, the page size from PDFium is used with the origin at
                    // 0, 0.
                    x1 = Native.FPDF_GetPageWidthF(page);
                    y1 = Native.FPDF_GetPageHeightF(page);
                }

                // The crop box is the region that is actually shown, the media
                // box is the paper behind it. Clipping the paper to the crop
                // box gives the visible region.
                if (hasCrop)
                {
                    x0 = MathF.Max(x0, MathF.Min(cx0, cx1));
                    y0 = MathF.Max(y0, MathF.Min(cy0, cy1));
                    x1 = MathF.Min(x1, MathF.Max(cx0, cx1));
                    y1 = MathF.Min(y1, MathF.Max(cy0, cy1));
                }

                // PDFium returns rotation as 0 to 3 quarter turns; for example 3 becomes 270.
                int rotation = Native.FPDFPage_GetRotation(page) % 4 * 90;
                // Widths and heights are forced to at least one point, so an empty or inverted
                // crop still yields a usable page.
                var geom = new PageGeometry(x0, y0,
                    Math.Max(x1, x0 + 1), Math.Max(y1, y0 + 1), rotation);
                geometry[index] = geom;
                return geom;
            }
            finally
            {
                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Render the whole page at width x height pixels on a white background,
    /// with annotations and form fields when asked.
    /// </summary>
    public byte[] Render(int index, int width, int height,
        bool annotations = true, bool printing = false, bool grayscale = false)
    {
        // PDFium will not render into a null bitmap, but an empty page or a
        // zoom step that rounds to zero would otherwise crash the fill rather
        // than blank the view.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // Four bytes per pixel; a 100 x 50 render takes 20000 bytes.
        var pixels = new byte[width * height * 4];
        lock (Lock)
        {
            nint page = Native.FPDF_LoadPage(doc, index);
            if (page == nint.Zero)
            {
                // A page that fails to load returns the zeroed buffer, which is transparent rather
                // than white.
                return pixels;
            }
            // The managed array is pinned because PDFium writes straight into it while the bitmap
            // exists.
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                nint bitmap = Native.FPDFBitmap_CreateEx(
                    width, height, 4, handle.AddrOfPinnedObject(), width * 4);
                // Fill before rendering so transparent page areas show as white paper.
                Native.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);

                int flags = (annotations ? 1 : 0)
                    | (printing ? 2048 : 2);
                if (grayscale)
                {
                    flags |= 8;
                }

                // Form fields are drawn separately from the page contents.
                if (form != nint.Zero && annotations)
                {
                    // The form layer must know the page is loaded before form fields can be drawn
                    // on it, and must be told before it closes.
                    Native.FORM_OnAfterLoadPage(page, form);
                }
                Native.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, flags);
                if (form != nint.Zero && annotations)
                {
                    Native.FPDF_FFLDraw(form, bitmap, page, 0, 0, width, height, 0, flags);
                    Native.FORM_OnBeforeClosePage(page, form);
                }
                Native.FPDFBitmap_Destroy(bitmap);
                return pixels;
            }
            finally
            {
                handle.Free();
                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Render what falls inside a crop region at zoom scale. The region is in
    /// display points, with origin at the top left of the rotated page.
    /// Rendering regions rather than whole pages lets very large zooms stay
    /// sharp: the pixel budget goes on detail instead of padding.
    /// </summary>
    public byte[] RenderRegion(int index, double scale,
        double x, double y, int width, int height, bool annotations = true)
    {
        // Geometry is read before taking the lock here; the lock is reentrant so the nested call
        // is also fine.
        var geom = Geometry(index);

        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var pixels = new byte[width * height * 4];
        lock (Lock)
        {
            nint page = Native.FPDF_LoadPage(doc, index);
            if (page == nint.Zero)
            {
                return pixels;
            }
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                nint bitmap = Native.FPDFBitmap_CreateEx(
                    width, height, 4, handle.AddrOfPinnedObject(), width * 4);
                Native.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);

                // The full page is laid out at scale and shifted so only the requested region
                // falls into the bitmap; for example x = 100 at scale 4 starts the page 400 pixels
                // to the left.
                int pageWidth = (int)Math.Round(geom.Width * scale);
                int pageHeight = (int)Math.Round(geom.Height * scale);
                int originX = -(int)Math.Round(x * scale);
                int originY = -(int)Math.Round(y * scale);

                int flags = (annotations ? 1 : 0) | 2;

                if (form != nint.Zero && annotations)
                {
                    Native.FORM_OnAfterLoadPage(page, form);
                }
                Native.FPDF_RenderPageBitmap(bitmap, page,
                    originX, originY, pageWidth, pageHeight, 0, flags);
                if (form != nint.Zero && annotations)
                {
                    Native.FPDF_FFLDraw(form, bitmap, page,
                        originX, originY, pageWidth, pageHeight, 0, flags);
                    Native.FORM_OnBeforeClosePage(page, form);
                }
                Native.FPDFBitmap_Destroy(bitmap);
                return pixels;
            }
            finally
            {
                handle.Free();
                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Characters on a page, with font detail and boxes, in normalised page
    /// points regardless of rotation. Cached per page.
    /// </summary>
    public TextChar[] Text(int index)
    {
        lock (Lock)
        {
            // Text is cached per page for the life of the document and the same array is handed to
            // every caller.
            if (textCache.TryGetValue(index, out var cached))
            {
                return cached;
            }
            nint page = Native.FPDF_LoadPage(doc, index);
            if (page == nint.Zero)
            {
                return [];
            }
            nint tp = Native.FPDFText_LoadPage(page);
            try
            {
                if (tp == nint.Zero)
                {
                    return [];
                }
                int n = Native.FPDFText_CountChars(tp);
                var chars = new TextChar[Math.Max(0, n)];
                for (int i = 0; i < n; i++)
                {
                    uint unicode = Native.FPDFText_GetUnicode(tp, i);
                    // Characters outside the basic plane cannot fit one char and become the
                    // replacement character, so indices still match PDFium's char indices.
                    char ch = unicode <= 0xFFFF ? (char)unicode : '\uFFFD';
                    bool generated = Native.FPDFText_IsGenerated(tp, i) == 1;
                    double l = 0, b = 0, r = 0, t = 0, ox = 0, oy = 0, size = 0, angle = 0;
                    string fontName = "";
                    int weight = 400;
                    uint fill = 0xFF000000;
                    // Generated characters such as inserted spaces keep zero boxes and default
                    // font values, so HasBox is false for them.
                    if (!generated)
                    {
                        // Loose box first: it is the height of the line rather
                        // than the tight box of the glyph, so highlights cover
                        // the whole line of text.
                        if (Native.FPDFText_GetLooseCharBox(tp, i, out var rect) != 0 && rect.Right > rect.Left)
                        {
                            l = rect.Left; r = rect.Right;
                            // Top and bottom are ordered here because the loose box can come back
                            // flipped on rotated text.
                            t = Math.Max(rect.Top, rect.Bottom);
                            b = Math.Min(rect.Top, rect.Bottom);
                        }
                        else if (Native.FPDFText_GetCharBox(tp, i, out double bl, out double br, out double bb, out double bt) != 0)
                        {
                            l = bl; r = br; b = bb; t = bt;
                        }
                        Native.FPDFText_GetCharOrigin(tp, i, out ox, out oy);
                        size = Native.FPDFText_GetFontSize(tp, i);
                        weight = Native.FPDFText_GetFontWeight(tp, i);
                        angle = Native.FPDFText_GetCharAngle(tp, i);
                        if (Native.FPDFText_GetFillColor(tp, i,
                            out uint fr, out uint fg, out uint fb, out uint fa) != 0)
                        {
                            // Packed as ARGB, for example opaque red is 0xFFFF0000; without a
                            // colour the default stays opaque black.
                            fill = (fa << 24) | (fr << 16) | (fg << 8) | fb;
                        }
                        fontName = FontName(tp, i);
                    }
                    chars[i] = new TextChar(ch, l, b, r, t, ox, oy, size, fontName, weight,
                        generated, fill, angle);
                }
                textCache[index] = chars;
                return chars;
            }
            finally
            {
                if (tp != nint.Zero)
                {
                    Native.FPDFText_ClosePage(tp);
                }
                Native.FPDF_ClosePage(page);
            }
        }
    }

    private static unsafe string FontName(nint tp, int i)
    {
        var buffer = stackalloc byte[256];
        nuint size = Native.FPDFText_GetFontInfo(tp, i, buffer, 256, out _);
        // The reported size counts the terminating zero, so one byte is dropped; a name longer
        // than the buffer gives an empty string rather than a cut one.
        return size == 0 || size > 256 ? "" : Encoding.UTF8.GetString(buffer, (int)(size - 1 > 0 ? size - 1 : 0));
    }


    /// <summary>
    /// The characters of a page as one string.
    /// </summary>
    public string PageString(int index)
    {
        // One char per entry, so string positions match indices into Text.
        return new string(Text(index).Select(c => c.Ch).ToArray());
    }

    /// <summary>
    /// The form environment is shut down before the document, and the buffer is freed only after
    /// the document that reads it is closed.
    /// </summary>
    public void Dispose()
    {
        lock (Lock)
        {
            if (form != nint.Zero)
            {
                FormExtern.FPDFDOC_ExitFormFillEnvironment(form);
                form = nint.Zero;
            }
            if (doc != nint.Zero)
            {
                Native.FPDF_CloseDocument(doc);
                doc = nint.Zero;
            }
            if (data != nint.Zero)
            {
                Marshal.FreeHGlobal(data);
                data = nint.Zero;
            }
            if (formInfo != nint.Zero)
            {
                Marshal.FreeHGlobal(formInfo);
                formInfo = nint.Zero;
            }
        }
    }
}
