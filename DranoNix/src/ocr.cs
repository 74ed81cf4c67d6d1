/*
 * Runs the Windows built-in OCR on an image file, calling the Windows runtime directly through
 * P/Invoke and vtable slots. Read follows one chain: open the file as a random-access stream,
 * decode it with BitmapDecoder into a software bitmap, and hand that to an OCR engine. The engine
 * is tried for English first, then for the user's profile languages. The recognized lines and
 * words are copied into OcrLine and OcrWord objects. Each asynchronous step is polled to
 * completion by Await, and COM pointers and HSTRINGs are freed in finally blocks as the chain
 * unwinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

namespace DranoNix
{
    // One text line the Windows OCR engine read, plus where every word sits on the picture.
    internal class OcrLine
    {
        /// <summary>
        /// Text is the whole line as the engine joined it, and Words holds the same line split into
        /// words, each with its position.
        /// </summary>
        public string Text = "";
        public List<OcrWord> Words = new List<OcrWord>();
    }

    internal class OcrWord
    {
        public string Text = "";
        /// <summary>
        /// Bounding box in pixels of the decoded picture, as BoundingRect reports it. X and Y are
        /// the top-left corner, and W and H are the width and height.
        /// </summary>
        public float X, Y, W, H;
        public OcrWord() { }
        public OcrWord(string t, float x, float y, float w, float h) { Text = t; X = x; Y = y; W = w; H = h; }
    }

    // Text recognition with the OCR engine that ships with Windows.
    // Every call goes through the Windows runtime's own activation functions; each COM
    // object is reached through its vtable by raw memory offset (IID / slot numbers are the
    // published ones), so no COM interop library is required.
    internal static class WinOcr
    {
        [DllImport("combase.dll")] static extern int RoInitialize(int type);
        [DllImport("combase.dll")] static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);
        [DllImport("combase.dll", CharSet = CharSet.Unicode)] static extern int WindowsCreateString(string s, int len, out IntPtr hstring);
        [DllImport("combase.dll")] static extern int WindowsDeleteString(IntPtr hstring);
        [DllImport("combase.dll")] static extern IntPtr WindowsGetStringRawBuffer(IntPtr hstring, out uint len);
        /// <summary>
        /// Access mode and interface ID go straight through to the native call, which hands back a
        /// WinRT stream over the file.
        /// </summary>
        [DllImport("shcore.dll", CharSet = CharSet.Unicode)] static extern int CreateRandomAccessStreamOnFile(string path, int accessMode, ref Guid riid, out IntPtr stream);

        /// <summary>
        /// Interface identifiers passed to QueryInterface and RoGetActivationFactory. Each one has
        /// to match the interface whose slot numbers are used with it below.
        /// </summary>
        static Guid IID_IInspectable = new Guid("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90");
        static Guid IID_IAsyncInfo = new Guid("00000036-0000-0000-C000-000000000046");
        static Guid IID_IRandomAccessStream = new Guid("905A0FE1-BC53-11DF-8C49-001E4FC686DA");
        static Guid IID_IBitmapDecoderStatics = new Guid("438CCB26-BCEF-4E95-BAD6-23A822E58D01");
        static Guid IID_IBitmapFrameWithSoftwareBitmap = new Guid("FE287C9A-420C-4963-87AD-691436E08383");
        static Guid IID_IOcrEngineStatics = new Guid("5BFFA85A-3384-3540-9940-699120D428A8");
        static Guid IID_ILanguageFactory = new Guid("9B0252AC-0C27-44F8-B792-9793FB66C63E");

        /// <summary>
        /// Four sequential floats, so the struct lines up with the native rectangle filled by the
        /// bounding-rect call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RectF { public float X, Y, Width, Height; }

        /// <summary>
        /// Each delegate takes the object pointer as its first argument and returns an HRESULT,
        /// with the actual value in an out parameter.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetIntFn(IntPtr self, out int result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetPtrFn(IntPtr self, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetAtFn(IntPtr self, uint index, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int PtrToPtrFn(IntPtr self, IntPtr arg, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetRectFn(IntPtr self, out RectF r);

        /// <summary>
        /// Reads the vtable pointer at the start of the object, then the function pointer at slot
        /// times pointer size; slot 7 in a 64-bit process is byte offset 56. Slots 0 to 5 belong to
        /// IUnknown and IInspectable, so a WinRT interface's own methods start at slot 6.
        /// </summary>
        static T Slot<T>(IntPtr obj, int slot) where T : class
        {
            IntPtr vtbl = Marshal.ReadIntPtr(obj);
            return Marshal.GetDelegateForFunctionPointer(
                Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size), typeof(T)) as T;
        }

        /// <summary>
        /// A negative HRESULT is a failure and any non-negative code passes. The code is shown as
        /// eight hex digits in two's complement.
        /// </summary>
        static void Check(int hr, string what)
        {
            if (hr < 0) throw new Exception(what + " failed (0x" + hr.ToString("X8") + ")");
        }

        /// <summary>
        /// Null pointers are skipped, so cleanup can run over variables that were never filled.
        /// </summary>
        static void Rel(IntPtr p) { if (p != IntPtr.Zero) Marshal.Release(p); }

        /// <summary>
        /// Wraps the class name in an HSTRING, asks for the activation factory with the wanted
        /// interface, and deletes the HSTRING whether or not that worked. The caller owns the
        /// returned pointer and must release it.
        /// </summary>
        static IntPtr Factory(string cls, Guid iid)
        {
            IntPtr h;
            Check(WindowsCreateString(cls, cls.Length, out h), "WindowsCreateString");
            try
            {
                IntPtr f;
                Check(RoGetActivationFactory(h, ref iid, out f), "Windows component " + cls);
                return f;
            }
            finally { WindowsDeleteString(h); }
        }

        /// <summary>
        /// This method takes ownership of the HSTRING: it copies the characters using the reported
        /// length, then deletes the handle, so each handle may be passed here only once. A null
        /// handle is the runtime's empty string.
        /// </summary>
        static string Str(IntPtr hs)
        {
            if (hs == IntPtr.Zero) return "";
            try
            {
                uint len;
                IntPtr buf = WindowsGetStringRawBuffer(hs, out len);
                return Marshal.PtrToStringUni(buf, (int)len);
            }
            finally { WindowsDeleteString(hs); }
        }

        /// <summary>
        /// Polls IAsyncInfo Status (slot 7) every 10 ms: 1 is Completed, 2 Canceled and 3 Error,
        /// and for Error the ErrorCode (slot 8) is reported. It gives up after 60 s. On completion,
        /// GetResults (slot 8 of the operation itself) returns a new reference that the caller must
        /// release. The operation pointer itself stays with the caller.
        /// </summary>
        static IntPtr Await(IntPtr op, string what)
        {
            IntPtr info;
            Check(Marshal.QueryInterface(op, ref IID_IAsyncInfo, out info), what + " (IAsyncInfo)");
            try
            {
                var getStatus = Slot<GetIntFn>(info, 7);
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    int status;
                    Check(getStatus(info, out status), what + " status");
                    if (status == 1) break;
                    if (status == 2) throw new Exception(what + " was cancelled");
                    if (status == 3)
                    {
                        int err;
                        Slot<GetIntFn>(info, 8)(info, out err);
                        throw new Exception(what + " failed (0x" + err.ToString("X8") + ")");
                    }
                    if (sw.Elapsed.TotalSeconds > 60) throw new Exception(what + " took longer than 60 s");
                    Thread.Sleep(10);
                }
                IntPtr result;
                Check(Slot<GetPtrFn>(op, 8)(op, out result), what + " result");
                return result;
            }
            finally { Rel(info); }
        }

        public static List<OcrLine> Read(string imagePath)
        {
            var lines = new List<OcrLine>();
            // 1 selects the multithreaded apartment. The return value is not checked, so a thread
            // that was already initialized carries on.
            RoInitialize(1);
            // Every native pointer starts at zero, so the release loop at the end can run no
            // matter which step failed.
            IntPtr stream = IntPtr.Zero, decoderStatics = IntPtr.Zero, opBitmap = IntPtr.Zero;
            IntPtr decoder = IntPtr.Zero, bitmapFrame = IntPtr.Zero, opSoft = IntPtr.Zero, soft = IntPtr.Zero;
            IntPtr engineStatics = IntPtr.Zero, engine = IntPtr.Zero, opOcr = IntPtr.Zero, ocrRes = IntPtr.Zero;
            IntPtr ocrLines = IntPtr.Zero;
            try
            {
                // Access mode 0 opens the file read-only. A relative path is made absolute first.
                Check(CreateRandomAccessStreamOnFile(Path.GetFullPath(imagePath), 0, ref IID_IRandomAccessStream, out stream),
                    "Opening the picture for OCR");
                decoderStatics = Factory("Windows.Graphics.Imaging.BitmapDecoder", IID_IBitmapDecoderStatics);
                // Slot 14 of the decoder statics takes the stream and returns an async operation,
                // which Await turns into the decoder.
                Check(Slot<PtrToPtrFn>(decoderStatics, 14)(decoderStatics, stream, out opBitmap), "BitmapDecoder.CreateAsync");
                decoder = Await(opBitmap, "Decoding the picture");
                // Through this interface the decoder hands out its frame as a software bitmap.
                // Slot 6 starts that conversion.
                Check(Marshal.QueryInterface(decoder, ref IID_IBitmapFrameWithSoftwareBitmap, out bitmapFrame), "BitmapDecoder (SoftwareBitmap)");
                Check(Slot<GetPtrFn>(bitmapFrame, 6)(bitmapFrame, out opSoft), "GetSoftwareBitmapAsync");
                soft = Await(opSoft, "Reading the picture");

                engineStatics = Factory("Windows.Media.Ocr.OcrEngine", IID_IOcrEngineStatics);
                // English US first; user profile languages only if that fails.
                {
                    // This block owns its own pointers and releases them in its own finally, so a
                    // failure anywhere in it still falls through to the fallback below.
                    IntPtr langStatics = IntPtr.Zero, lang = IntPtr.Zero, tag = IntPtr.Zero;
                    try
                    {
                        langStatics = Factory("Windows.Globalization.Language", IID_ILanguageFactory);
                        Check(WindowsCreateString("en-US", 5, out tag), "WindowsCreateString");
                        // Slot 6 of the language factory builds a Language object from the tag.
                        // Its HRESULT only decides whether the English engine is attempted.
                        int h = Slot<PtrToPtrFn>(langStatics, 6)(langStatics, tag, out lang);
                        if (h >= 0 && lang != IntPtr.Zero)
                        {
                            // TryCreateFromLanguage
                            // TryCreateFromLanguage hands back a null engine, not an error, when
                            // that language pack is missing.
                            Slot<PtrToPtrFn>(engineStatics, 9)(engineStatics, lang, out engine);
                        }
                    }
                    catch { }
                    finally { if (tag != IntPtr.Zero) WindowsDeleteString(tag); Rel(lang); Rel(langStatics); }
                }
                // Reached when the English attempt threw, failed, or gave a null engine.
                if (engine == IntPtr.Zero)
                {
                    // TryCreateFromUserProfileLanguages
                    Slot<GetPtrFn>(engineStatics, 10)(engineStatics, out engine);
                }
                if (engine == IntPtr.Zero)
                    throw new Exception("Windows OCR is not available (the English OCR language component is missing: Settings > Time & language > Language > English > Options).");

                // Slot 6 of the engine starts recognition on the software bitmap. The awaited
                // result holds the lines.
                Check(Slot<PtrToPtrFn>(engine, 6)(engine, soft, out opOcr), "OcrEngine.RecognizeAsync");
                ocrRes = Await(opOcr, "Reading the text");
                // Lines and Words are read-only vectors, where slot 6 is GetAt and slot 7 is Size.
                Check(Slot<GetPtrFn>(ocrRes, 6)(ocrRes, out ocrLines), "OcrResult.Lines");
                int lineCount;
                Check(Slot<GetIntFn>(ocrLines, 7)(ocrLines, out lineCount), "Lines.Size");
                // A picture with no recognized text gives a count of 0, and Read returns an empty
                // list.
                for (uint i = 0; i < (uint)lineCount; i++)
                {
                    IntPtr line = IntPtr.Zero, words = IntPtr.Zero, lineText = IntPtr.Zero;
                    try
                    {
                        Check(Slot<GetAtFn>(ocrLines, 6)(ocrLines, i, out line), "Lines.GetAt");
                        var l = new OcrLine();
                        Check(Slot<GetPtrFn>(line, 7)(line, out lineText), "OcrLine.Text");
                        // Str deletes lineText, so it is not freed again in this line's finally.
                        l.Text = Str(lineText);
                        Check(Slot<GetPtrFn>(line, 6)(line, out words), "OcrLine.Words");
                        int wordCount;
                        Check(Slot<GetIntFn>(words, 7)(words, out wordCount), "Words.Size");
                        for (uint w = 0; w < (uint)wordCount; w++)
                        {
                            IntPtr word = IntPtr.Zero, wordText = IntPtr.Zero;
                            try
                            {
                                Check(Slot<GetAtFn>(words, 6)(words, w, out word), "Words.GetAt");
                                RectF r; Check(Slot<GetRectFn>(word, 6)(word, out r), "OcrWord.BoundingRect");
                                Check(Slot<GetPtrFn>(word, 7)(word, out wordText), "OcrWord.Text");
                                // Str frees the word's text handle, so only the word object needs
                                // Rel.
                                l.Words.Add(new OcrWord(Str(wordText), r.X, r.Y, r.Width, r.Height));
                            }
                            finally { Rel(word); }
                        }
                        // A line is added only after all its words were read. A failure on any
                        // word throws out of Read.
                        lines.Add(l);
                    }
                    finally { Rel(words); Rel(line); }
                }
            }
            finally
            {
                // Pointers are released roughly in reverse order of how they were acquired, each
                // of them once.
                foreach (IntPtr p in new[] { ocrLines, ocrRes, opOcr, engine, engineStatics, soft, opSoft, bitmapFrame, decoder, opBitmap, decoderStatics, stream })
                    Rel(p);
            }
            return lines;
        }
    }
}
