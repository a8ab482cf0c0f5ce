/*
 * Wraps a native reporting engine, loaded from a DLL, in a managed class that holds one native
 * object handle. CreateObject creates that handle, each native call after it takes the handle as
 * its first argument, and Dispose or the finalizer deletes it and resets it to zero. Status
 * results go through ErrorResult and counts, ids and page numbers through ErrorResultMinus. Both
 * throw an Exception carrying the engine's message only when exception mode is on and the engine's
 * last error code is nonzero. String results come back as BSTR out parameters, which the marshaler
 * turns into managed strings.
 */
using System;
using System.Runtime.InteropServices;

namespace WfrLib
{
    /// <summary>
    /// One instance owns one native engine object, so it must be disposed to release that object
    /// promptly rather than waiting for the finalizer.
    /// </summary>
    public class Preview : IDisposable
    {
        /// <summary>
        /// Every import uses the Cdecl convention; the ones marked CharSet.Unicode pass managed
        /// strings as UTF-16 wide strings.
        /// </summary>
        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static IntPtr Wfr_CreateObject();

        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_DeleteInterface(IntPtr hObj);

        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_GetErrorCode(IntPtr hObj);

        /// <summary>
        /// Functions with the BSTR prefix return text through a BSTR out parameter; the marshaler
        /// copies it into a managed string and frees the native BSTR.
        /// </summary>
        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_BSTR_GetErrorMessage(IntPtr hObj, [MarshalAs(UnmanagedType.BStr)]out string sResult);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static IntPtr Wfr_CreateWnd(IntPtr hObj, uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle, int nX, int nY, int nWidth, int nHeight, IntPtr hWndParent, uint nChildId);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_DoModal2(IntPtr hObj, IntPtr hParentWnd, int nCmdShow, string sCaption, int nX, int nY, int nWidth, int nHeight);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_Open(IntPtr hObj, string sFile, string sUser, string sPasswd);

        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_AddReport(IntPtr hObj);

        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_Create(IntPtr hObj);

        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_Close(IntPtr hObj);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SetOptions(IntPtr hObj, string sOptions);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SetOption(IntPtr hObj, string sName, string sValue);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_BSTR_GetOption(IntPtr hObj, string sName, [MarshalAs(UnmanagedType.BStr)]out string sResult);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SetPrintOptions(IntPtr hObj, string sOptions);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SetPrintOption(IntPtr hObj, string sName, string sValue);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SetPrintOptionId(IntPtr hObj, string sId);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_BSTR_GetPrintOption(IntPtr hObj, string sName, [MarshalAs(UnmanagedType.BStr)]out string sResult);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SetFontFile(IntPtr hObj, string sFontFile);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_ItemScript(IntPtr hObj, string sScript);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_Import(IntPtr hObj, string sName, int nType, string sInfo1, string sInfo2, string sOption, string sImageFolder, string sWhere, string sOrder);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_Export(IntPtr hObj, string sName, int nType, string sInfo1, string sInfo2, string sOption, string sImageFolder);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_BSTR_ExportStr(IntPtr hObj, string sName, string sOption, string sImageFolder, [MarshalAs(UnmanagedType.BStr)]out string sResult);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_DataScript(IntPtr hObj, string sName, string sScriptName, string sScript);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_GetDataId(IntPtr hObj, string sName, bool bInitialize);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_BSTR_GetDataValue(IntPtr hObj, int nDataId, int nX, int nY, [MarshalAs(UnmanagedType.BStr)]out string sResult);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SetDataValue(IntPtr hObj, int nDataId, int nX, int nY, string sValue);

        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_GetDataCountX(IntPtr hObj, int nDataId);

        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_GetDataCountY(IntPtr hObj, int nDataId);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SearchDataX(IntPtr hObj, int nDataId, string sFieldName);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SetVariable(IntPtr hObj, string sName, string sValue);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_BSTR_GetVariable(IntPtr hObj, string sName, [MarshalAs(UnmanagedType.BStr)]out string sResult);

        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_GetPageCount(IntPtr hObj);

        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_GetPageNo(IntPtr hObj);

        /// <summary>
        /// This import returns void, so SetPageNo has no status to check and cannot raise an engine
        /// error.
        /// </summary>
        [DllImport("wfr2016c.dll", CallingConvention = CallingConvention.Cdecl)]
        extern static void Wfr_SetPageNo(IntPtr hObj, int nPageNo);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SetTitle(IntPtr hObj, string sTitle);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_BSTR_GetTitle(IntPtr hObj, [MarshalAs(UnmanagedType.BStr)]out string sResult);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_SetReportTitle(IntPtr hObj, string sTitle);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_BSTR_GetReportTitle(IntPtr hObj, [MarshalAs(UnmanagedType.BStr)]out string sResult);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_PrintOut2(IntPtr hObj, IntPtr hParentWnd, int nMode, string sPrinterName, string sOptions, int nCurrentPageNo);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_FileOut2(IntPtr hObj, IntPtr hParentWnd, int nMode, string sPrinterName, string sOptions, int nCurrentPageNo);

        /// <summary>
        /// UnmanagedType.Struct on an object out parameter marshals it as a VARIANT, so the managed
        /// value is whatever type the engine's VARIANT converts to.
        /// </summary>
        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_GetBinaryImage(IntPtr hObj, int nMode, [MarshalAs(UnmanagedType.Struct)]out object pImage);

        [DllImport("wfr2016c.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        extern static int Wfr_Save(IntPtr hObj, int nMode, string sFile);

        /// <summary>
        /// Native engine handle shared by every wrapper method; zero means no native object exists
        /// or it has already been released.
        /// </summary>
        private IntPtr wfr_obj = IntPtr.Zero;

        /// <summary>
        /// True means exception mode, where failing calls with an engine error code set throw;
        /// false means code mode, where the raw result is returned.
        /// </summary>
        private bool m_error_exception = true;

        /// <summary>
        /// An instance built with this constructor keeps a zero handle, because only CreateObject
        /// assigns one.
        /// </summary>
        public Preview()
        {
        }
        ~Preview()
        {
            // Passes false because the finalizer runs on the finalizer thread; the release path is
            // the same either way.
            Dispose(false);
        }
        /// <summary>
        /// Preferred way to get a usable instance: it constructs the wrapper and immediately
        /// creates the native object.
        /// </summary>
        public static Preview CreateObject()
        {
            Preview wfr = new Preview();
            wfr._CreateObject();
            return wfr;
        }
        int _CreateObject()
        {
            // The returned handle is stored without checking it, and the 0 result is ignored by
            // CreateObject.
            wfr_obj = Wfr_CreateObject();
            return 0;
        }
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the finalizer from running after an explicit Dispose;
            // the zeroed handle would make it a no-op anyway.
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Deleting only a nonzero handle lets Dispose run any number of times; after the first
            // call the handle is zero and nothing is deleted.
            if (wfr_obj != IntPtr.Zero)
            {
                Wfr_DeleteInterface(wfr_obj);
            }
            // Resetting to zero after deletion prevents a second delete of the same native object
            // from a later Dispose or the finalizer.
            wfr_obj = IntPtr.Zero;
        }
        /// <summary>
        /// Zero is success and is returned at once. A nonzero result is returned unchanged in code
        /// mode, or when the engine reports no error code. For example, a result of -3 in exception
        /// mode with last error code 7 throws with the engine's message, while the same -3 in code
        /// mode is returned to the caller.
        /// </summary>
        int ErrorResult(int nResult)
        {
            if (nResult == 0)
            {
                return nResult;
            }
            if (!m_error_exception)
            {
                return nResult;
            }
            // Checking the engine's error code means a nonzero result the engine does not flag as
            // an error passes through even in exception mode.
            if (GetLastErrorCode() == 0)
            {
                return nResult;
            }
            throw new Exception(GetLastErrorMsg());
        }
        /// <summary>
        /// Used for calls whose result is a count, id or index, not a status. Non-negative results
        /// are returned unchanged. A negative result throws when exception mode is on and the
        /// engine holds a nonzero last error code.
        /// </summary>
        int ErrorResultMinus(int nResult)
        {
            // Unlike ErrorResult, zero and positive values are valid answers here, so only
            // negative results are treated as possible failures.
            if (nResult >= 0)
            {
                return nResult;
            }
            if (!m_error_exception)
            {
                return nResult;
            }
            if (GetLastErrorCode() == 0)
            {
                return nResult;
            }
            throw new Exception(GetLastErrorMsg());
        }
        /// <summary>
        /// Mode 0 selects code mode and mode 1 exception mode; any other value leaves the current
        /// mode as it is.
        /// </summary>
        public void SetErrorMode(int mode, int level = 0)
        {
            switch (mode)
            {
                case 0:
                    m_error_exception = false;
                    break;
                case 1:
                    m_error_exception = true;
                    break;
            }
        }
        public int GetLastErrorCode()
        {
            // Reads the last error recorded by the engine for this handle; ErrorResult and
            // ErrorResultMinus rely on it to decide whether to throw.
            return Wfr_GetErrorCode(wfr_obj);
        }

        public string GetLastErrorMsg()
        {
            string err_msg;
            // The status of the message fetch itself goes through ErrorResult, so the returned
            // string may be null if the fetch fails in code mode.
            ErrorResult(Wfr_BSTR_GetErrorMessage(wfr_obj, out err_msg));
            return err_msg;
        }
        public int ShowDialog(System.Windows.Forms.IWin32Window parent_form, bool maximize = false, string caption = "")
        {
            // 3 and 5 match the Win32 ShowWindow values for maximized and normal display. The
            // int.MinValue position and width arguments are used instead of the caller-supplied
            // geometry that ShowDialogEx passes.
            int nCmdShow = (maximize) ? 3 : 5;
            // The result is returned without ErrorResult, so a failing dialog never throws,
            // whatever the error mode. parent_form must be non-null because its Handle is read.
            return Wfr_DoModal2(wfr_obj, parent_form.Handle, nCmdShow, caption, int.MinValue, 0, int.MinValue, 0);
        }
        public int ShowDialogEx(System.Windows.Forms.IWin32Window parent_form, int x, int y, int width, int height, string caption = "")
        {
            // Always opens in normal display mode (5) with the caller's position and size; as with
            // ShowDialog, the result bypasses error handling.
            return Wfr_DoModal2(wfr_obj, parent_form.Handle, 5, caption, x, y, width, height);
        }
        public int Open(string file, string user = "", string passwd = "")
        {
            // user and passwd default to empty strings, which are passed through to the engine as
            // they are.
            return ErrorResult(Wfr_Open(wfr_obj, file, user, passwd));
        }
        public int AddReport()
        {
            return ErrorResult(Wfr_AddReport(wfr_obj));
        }
        public int Create()
        {
            return ErrorResult(Wfr_Create(wfr_obj));
        }
        public int Close()
        {
            return ErrorResult(Wfr_Close(wfr_obj));
        }
        public int SetOptions(string options)
        {
            return ErrorResult(Wfr_SetOptions(wfr_obj, options));
        }
        public int SetOption(string name, string value)
        {
            return ErrorResult(Wfr_SetOption(wfr_obj, name, value));
        }
        public string GetOption(string name)
        {
            string value;
            // The status is checked but not returned. In code mode a failed lookup returns
            // whatever the out parameter holds, which may be null.
            ErrorResult(Wfr_BSTR_GetOption(wfr_obj, name, out value));
            return value;
        }
        public int SetPrintOptions(string options)
        {
            return ErrorResult(Wfr_SetPrintOptions(wfr_obj, options));
        }
        public int SetPrintOption(string name, string value)
        {
            return ErrorResult(Wfr_SetPrintOption(wfr_obj, name, value));
        }
        public string GetPrintOption(string name)
        {
            string value;
            ErrorResult(Wfr_BSTR_GetPrintOption(wfr_obj, name, out value));
            return value;
        }
        public int SetPrintOptionId(string id)
        {
            return ErrorResult(Wfr_SetPrintOptionId(wfr_obj, id));
        }
        public int SetFontFile(string font_file)
        {
            return ErrorResult(Wfr_SetFontFile(wfr_obj, font_file));
        }
        public int ItemScript(string script)
        {
            return ErrorResult(Wfr_ItemScript(wfr_obj, script));
        }
        public int Import(string name, int type, string info1, string info2 = "", string option = "", string image_folder = "")
        {
            // The last two native arguments, sWhere and sOrder, are always passed as empty strings
            // from this overload.
            return ErrorResult(Wfr_Import(wfr_obj, name, type, info1, info2, option, image_folder, "", ""));
        }
        public int Export(string name, int type, string file, string option = "", string image_folder = "")
        {
            // The file path goes into the engine's first info argument, and the second info
            // argument is passed empty.
            return ErrorResult(Wfr_Export(wfr_obj, name, type, file, "", option, image_folder));
        }
        public string ExportStr(string name, string option = "", string image_folder = "")
        {
            string value;
            // Returns the export as a string instead of writing a file; the same null-on-failure
            // rule as the other getters applies in code mode.
            ErrorResult(Wfr_BSTR_ExportStr(wfr_obj, name, option, image_folder, out value));
            return value;
        }
        /// <summary>
        /// Returns a data id used by the data accessors below. A negative value throws in exception
        /// mode.
        /// </summary>
        public int GetDataId(string name, bool initialize)
        {
            return ErrorResultMinus(Wfr_GetDataId(wfr_obj, name, initialize));
        }
        public string GetDataValue(int data_id, int x, int y)
        {
            string value;
            // x and y index into the data set named by data_id from GetDataId; the status goes
            // through ErrorResult.
            ErrorResult(Wfr_BSTR_GetDataValue(wfr_obj, data_id, x, y, out value));
            return value;
        }
        public int SetDataValue(int data_id, int x, int y, string value)
        {
            return ErrorResult(Wfr_SetDataValue(wfr_obj, data_id, x, y, value));
        }
        public int GetDataCountX(int data_id)
        {
            // Counts go through ErrorResultMinus, so a count of zero is returned normally rather
            // than being treated as a status.
            return ErrorResultMinus(Wfr_GetDataCountX(wfr_obj, data_id));
        }
        public int GetDataCountY(int data_id)
        {
            return ErrorResultMinus(Wfr_GetDataCountY(wfr_obj, data_id));
        }
        /// <summary>
        /// A negative result throws in exception mode; in code mode it is returned unchanged, so
        /// callers must test for it.
        /// </summary>
        public int SearchDataX(int data_id, string field_name)
        {
            return ErrorResultMinus(Wfr_SearchDataX(wfr_obj, data_id, field_name));
        }
        public int SetVariable(string name, string value)
        {
            return ErrorResult(Wfr_SetVariable(wfr_obj, name, value));
        }
        public string GetVariable(string name)
        {
            string value;
            ErrorResult(Wfr_BSTR_GetVariable(wfr_obj, name, out value));
            return value;
        }
        public int GetPageCount()
        {
            // Page count and current page number are values, not statuses, so only a negative
            // result can throw.
            return ErrorResultMinus(Wfr_GetPageCount(wfr_obj));
        }
        public int GetPageNo()
        {
            return ErrorResultMinus(Wfr_GetPageNo(wfr_obj));
        }
        public void SetPageNo(int page)
        {
            // No error handling is possible here because the native call returns nothing.
            Wfr_SetPageNo(wfr_obj, page);
        }
        public int SetTitle(string title)
        {
            return ErrorResult(Wfr_SetTitle(wfr_obj, title));
        }
        public string GetTitle()
        {
            string title;
            ErrorResult(Wfr_BSTR_GetTitle(wfr_obj, out title));
            return title;
        }
        public int SetReportTitle(string title)
        {
            return ErrorResult(Wfr_SetReportTitle(wfr_obj, title));
        }
        public string GetReportTitle()
        {
            string title;
            ErrorResult(Wfr_BSTR_GetReportTitle(wfr_obj, out title));
            return title;
        }
        public int PrintOut(System.Windows.Forms.IWin32Window parent_wnd, int mode = 1, string printer = "", string option = "")
        {
            // The current page number argument is passed as 0 here.
            int ret = Wfr_PrintOut2(wfr_obj, parent_wnd.Handle, mode, printer, option, 0);
            // Results 0, -100 and -109 are returned directly, so they never throw even in
            // exception mode. Every other nonzero result goes through ErrorResult; for example, -5
            // with an engine error code set throws.
            if (ret != -109 && ret != -100 && ret != 0)
            {
                return ErrorResult(ret);
            }
            return ret;
        }
        public int Save(int mode, string file)
        {
            // mode and file are passed unchanged to the engine; a nonzero status follows the usual
            // ErrorResult rules.
            return ErrorResult(Wfr_Save(wfr_obj, mode, file));
        }
        public byte[] GetBinaryImage(int mode)
        {
            object image;
            // In code mode a failed call leaves image as whatever the marshaler produced, possibly
            // null.
            ErrorResult(Wfr_GetBinaryImage(wfr_obj, mode, out image));
            // The cast gives null when image is null and throws InvalidCastException when the
            // VARIANT held something other than a byte array.
            return (byte[])image;
        }
    }
}
