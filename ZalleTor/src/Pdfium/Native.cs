using System.Runtime.InteropServices;

namespace ZalleTor.Pdfium;

/// <summary>
/// Rectangle filled by FPDFText_GetLooseCharBox, in the field order of the C
/// struct (left, top, right, bottom).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FS_RECTF
{
    public float Left;
    public float Top;
    public float Right;
    public float Bottom;
}

/// <summary>
/// The PDFium entry points of fpdfview.h, fpdf_text.h, fpdf_edit.h and
/// fpdf_formfill.h that the engine calls. Handles are nint; C's unsigned long
/// (FPDF_DWORD) returns are read as uint, sizes passed as nuint.
/// Every call must be made under <see cref="PdfiumDocument.Lock"/>.
/// </summary>
internal static unsafe class Native
{
    private const string Lib = "pdfium";

    // fpdfview.h
    [DllImport(Lib)]
    public static extern void FPDF_InitLibrary();

    [DllImport(Lib)]
    public static extern uint FPDF_GetLastError();

    [DllImport(Lib)]
    public static extern nint FPDF_LoadMemDocument64(nint dataBuf, nuint size,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(Lib)]
    public static extern void FPDF_CloseDocument(nint document);

    [DllImport(Lib)]
    public static extern int FPDF_GetPageCount(nint document);

    [DllImport(Lib)]
    public static extern uint FPDF_GetDocPermissions(nint document);

    [DllImport(Lib)]
    public static extern int FPDF_GetSecurityHandlerRevision(nint document);

    [DllImport(Lib)]
    public static extern nint FPDF_LoadPage(nint document, int pageIndex);

    [DllImport(Lib)]
    public static extern void FPDF_ClosePage(nint page);

    [DllImport(Lib)]
    public static extern float FPDF_GetPageWidthF(nint page);

    [DllImport(Lib)]
    public static extern float FPDF_GetPageHeightF(nint page);

    [DllImport(Lib)]
    public static extern nint FPDFBitmap_CreateEx(int width, int height, int format,
        nint firstScan, int stride);

    [DllImport(Lib)]
    public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top,
        int width, int height, uint color);

    [DllImport(Lib)]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    [DllImport(Lib)]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    // fpdf_edit.h
    [DllImport(Lib)]
    public static extern int FPDFPage_GetRotation(nint page);

    [DllImport(Lib)]
    public static extern int FPDFPage_CountObjects(nint page);

    [DllImport(Lib)]
    public static extern nint FPDFPage_GetObject(nint page, int index);

    [DllImport(Lib)]
    public static extern int FPDFPageObj_GetType(nint pageObject);

    // fpdf_formfill.h
    [DllImport(Lib)]
    public static extern void FPDF_SetFormFieldHighlightAlpha(nint form, byte alpha);

    [DllImport(Lib)]
    public static extern void FORM_OnAfterLoadPage(nint page, nint form);

    [DllImport(Lib)]
    public static extern void FORM_OnBeforeClosePage(nint page, nint form);

    [DllImport(Lib)]
    public static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    // fpdf_text.h
    [DllImport(Lib)]
    public static extern nint FPDFText_LoadPage(nint page);

    [DllImport(Lib)]
    public static extern void FPDFText_ClosePage(nint textPage);

    [DllImport(Lib)]
    public static extern int FPDFText_CountChars(nint textPage);

    [DllImport(Lib)]
    public static extern uint FPDFText_GetUnicode(nint textPage, int index);

    [DllImport(Lib)]
    public static extern int FPDFText_IsGenerated(nint textPage, int index);

    [DllImport(Lib)]
    public static extern double FPDFText_GetFontSize(nint textPage, int index);

    /// <summary>Buffer gets the font name (UTF-8, zero-terminated); returns its
    /// length with the terminator.</summary>
    [DllImport(Lib)]
    public static extern nuint FPDFText_GetFontInfo(nint textPage, int index,
        byte* buffer, nuint bufLen, out int flags);

    [DllImport(Lib)]
    public static extern int FPDFText_GetFontWeight(nint textPage, int index);

    [DllImport(Lib)]
    public static extern int FPDFText_GetFillColor(nint textPage, int index,
        out uint r, out uint g, out uint b, out uint a);

    [DllImport(Lib)]
    public static extern float FPDFText_GetCharAngle(nint textPage, int index);

    /// <summary>Note the C order: left, right, bottom, top.</summary>
    [DllImport(Lib)]
    public static extern int FPDFText_GetCharBox(nint textPage, int index,
        out double left, out double right, out double bottom, out double top);

    [DllImport(Lib)]
    public static extern int FPDFText_GetLooseCharBox(nint textPage, int index,
        out FS_RECTF rect);

    [DllImport(Lib)]
    public static extern int FPDFText_GetCharOrigin(nint textPage, int index,
        out double x, out double y);
}

/// <summary>
/// The form-fill environment and the page boxes. The FPDF_FORMFILLINFO is
/// passed as a pointer to memory the caller owns and keeps alive.
/// </summary>
internal static class FormExtern
{
    [DllImport("pdfium")]
    public static extern nint FPDFDOC_InitFormFillEnvironment(nint document, nint formInfo);

    [DllImport("pdfium")]
    public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);

    // fpdf_transformpage.h
    [DllImport("pdfium")]
    public static extern int FPDFPage_GetMediaBox(nint page,
        out float left, out float bottom, out float right, out float top);

    [DllImport("pdfium")]
    public static extern int FPDFPage_GetCropBox(nint page,
        out float left, out float bottom, out float right, out float top);
}
