// Stand-in for the interop type of the report engine's PDF server COM server (ProgID Wfr.PdfServer.3).
// It declares only the members that WfrLib calls, so the library compiles; it does no work,
// and Mono cannot activate a COM server, so nothing here is run.
using System.Runtime.InteropServices;

namespace WfrCom_PdfServer
{
	[ComImport, Guid("b31e6d36-c082-4ab6-8ed6-7514fc3a0abd"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface CtrlObject
	{
		int GetLastErrorCode();
		string GetLastErrorMsg();
		int Close();
		int Open(string file, string user, string password);
		int Create();
		int GetPageCount();
		int Import(string name, int type, string info1, string info2, string option, string image_folder);
		int SetVariable(string name, string value);
		int SetOptions(string options);
		int SetOption(string name, string value);
		int GetDataId(string name, int initialize);
		string GetDataValue(int data_id, int x, int y);
		int SetDataValue(int data_id, int x, int y, string value);
		int GetDataCountX(int data_id);
		int GetDataCountY(int data_id);
		int SearchDataX(int data_id, string field_name);
		int AddReport();
		void SetErrorMode(int mode, int level);
		int GetVersionInfo(int level);
		int SetFontFile(string font_file);
		int DataScript(string data_name, string script_name, string script);
		int ItemScript(string script);
		string GetInfo(string info_name);
		int PdfOut(string file, string option);
		object GetPdfImage(string option);
		int AddPage(int width, int height, string orient, int margin_left, int margin_top, int margin_right, int margin_bottom);
		int AddStyle(string style_name, string property);
		int AddItem(string type_name, int x1, int y1, int x2, int y2, string style_name, string property, string value);
		int LoadTemplate(string file_name);
		string GetUniqueFileName(string dir, string fname, string ext);
		int AddItemEx(string type_name, int base_item_id, int x1, int y1, int x2, int y2, string style_name, string property, string value);
	}
}
