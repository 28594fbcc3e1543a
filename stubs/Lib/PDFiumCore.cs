/*
 * Stand-in for the PDFiumCore managed binding (not served): only the calls the app makes, bound
 * straight to the native pdfium library that the served bblanchon.PDFium package ships.
 */
using System.Runtime.InteropServices;

namespace PDFiumCore;

public abstract class FpdfHandle
{
    public IntPtr Handle { get; protected init; }

    internal static T? Wrap<T>(IntPtr handle) where T : FpdfHandle, new() =>
        handle == IntPtr.Zero ? null : new T { Handle = handle };
}

public sealed class FpdfDocumentT : FpdfHandle { }
public sealed class FpdfPageT : FpdfHandle { }
public sealed class FpdfBitmapT : FpdfHandle { }
public sealed class FpdfTextpageT : FpdfHandle { }

/// <summary>
/// Only the pdfium functions wrapped below are bound, while the real binding exposes the whole
/// pdfium API, so any new pdfium call the app starts to use has to be added here before it will
/// compile.
/// </summary>
public static class fpdfview
{
    const string Lib = "pdfium";

    [DllImport(Lib, EntryPoint = "FPDF_InitLibrary")] static extern void InitLibrary();
    [DllImport(Lib, EntryPoint = "FPDF_DestroyLibrary")] static extern void DestroyLibrary();
    [DllImport(Lib, EntryPoint = "FPDF_LoadDocument")] static extern IntPtr LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    [DllImport(Lib, EntryPoint = "FPDF_CloseDocument")] static extern void CloseDocument(IntPtr doc);
    [DllImport(Lib, EntryPoint = "FPDF_GetPageCount")] static extern int GetPageCount(IntPtr doc);
    [DllImport(Lib, EntryPoint = "FPDF_LoadPage")] static extern IntPtr LoadPage(IntPtr doc, int index);
    [DllImport(Lib, EntryPoint = "FPDF_ClosePage")] static extern void ClosePage(IntPtr page);
    [DllImport(Lib, EntryPoint = "FPDF_GetPageWidthF")] static extern float GetPageWidthF(IntPtr page);
    [DllImport(Lib, EntryPoint = "FPDF_GetPageHeightF")] static extern float GetPageHeightF(IntPtr page);
    [DllImport(Lib, EntryPoint = "FPDF_RenderPageBitmap")] static extern void RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int w, int h, int rotate, int flags);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_Create")] static extern IntPtr BitmapCreate(int w, int h, int alpha);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_FillRect")] static extern int BitmapFillRect(IntPtr bitmap, int left, int top, int w, int h, uint color);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetBuffer")] static extern IntPtr BitmapGetBuffer(IntPtr bitmap);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetStride")] static extern int BitmapGetStride(IntPtr bitmap);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetFormat")] static extern int BitmapGetFormat(IntPtr bitmap);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_Destroy")] static extern void BitmapDestroy(IntPtr bitmap);

    public static void FPDF_InitLibrary() => InitLibrary();
    public static void FPDF_DestroyLibrary() => DestroyLibrary();
    public static FpdfDocumentT? FPDF_LoadDocument(string path, string? password) => FpdfHandle.Wrap<FpdfDocumentT>(LoadDocument(path, password));
    public static void FPDF_CloseDocument(FpdfDocumentT doc) => CloseDocument(doc.Handle);
    public static int FPDF_GetPageCount(FpdfDocumentT doc) => GetPageCount(doc.Handle);
    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT doc, int index) => FpdfHandle.Wrap<FpdfPageT>(LoadPage(doc.Handle, index));
    public static void FPDF_ClosePage(FpdfPageT page) => ClosePage(page.Handle);
    public static float FPDF_GetPageWidthF(FpdfPageT page) => GetPageWidthF(page.Handle);
    public static float FPDF_GetPageHeightF(FpdfPageT page) => GetPageHeightF(page.Handle);
    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int x, int y, int w, int h, int rotate, int flags) =>
        RenderPageBitmap(bitmap.Handle, page.Handle, x, y, w, h, rotate, flags);
    public static FpdfBitmapT? FPDFBitmapCreate(int w, int h, int alpha) => FpdfHandle.Wrap<FpdfBitmapT>(BitmapCreate(w, h, alpha));
    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int w, int h, uint color) => BitmapFillRect(bitmap.Handle, left, top, w, h, color);
    public static IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => BitmapGetBuffer(bitmap.Handle);
    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => BitmapGetStride(bitmap.Handle);
    public static int FPDFBitmapGetFormat(FpdfBitmapT bitmap) => BitmapGetFormat(bitmap.Handle);
    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => BitmapDestroy(bitmap.Handle);
}

public static class fpdf_text
{
    const string Lib = "pdfium";

    [DllImport(Lib, EntryPoint = "FPDFText_LoadPage")] static extern IntPtr LoadPage(IntPtr page);
    [DllImport(Lib, EntryPoint = "FPDFText_ClosePage")] static extern void ClosePage(IntPtr textPage);
    [DllImport(Lib, EntryPoint = "FPDFText_CountChars")] static extern int CountChars(IntPtr textPage);
    [DllImport(Lib, EntryPoint = "FPDFText_GetCharBox")] static extern int GetCharBox(IntPtr textPage, int index, ref double left, ref double right, ref double bottom, ref double top);

    public static FpdfTextpageT? FPDFTextLoadPage(FpdfPageT page) => FpdfHandle.Wrap<FpdfTextpageT>(LoadPage(page.Handle));
    public static void FPDFTextClosePage(FpdfTextpageT textPage) => ClosePage(textPage.Handle);
    public static int FPDFTextCountChars(FpdfTextpageT textPage) => CountChars(textPage.Handle);

    /// <summary>Same parameter order as the native call: left, right, bottom, top.</summary>
    public static int FPDFTextGetCharBox(FpdfTextpageT textPage, int index, ref double left, ref double right, ref double bottom, ref double top) =>
        GetCharBox(textPage.Handle, index, ref left, ref right, ref bottom, ref top);
}
