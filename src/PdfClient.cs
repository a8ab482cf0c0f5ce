using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WfrLib
{
	/// <summary>
	/// PDF Clientを使用するクラス
	/// </summary>
	public class PdfClient : System.IDisposable
	{
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public PdfClient()
		{
		}
		/// <summary>
		/// デストラクタ
		/// CreateObjectを行わなくても可能です。
		/// </summary>
		~PdfClient()
		{
			// Runs on the finalizer thread when Dispose was not called; it releases the COM object
			// through the same path as an explicit Dispose.
			Dispose(false);
		}
		/// <summary>
		/// オブジェクト生成
		/// </summary>
		/// <returns>PdfClientオブジェクト</returns>
		public static PdfClient CreateObject()
		{
			PdfClient ret;

			// Every wrapper method calls into wfrPdf without a null check, so an instance built
			// with the public constructor alone throws NullReferenceException on first use;
			// CreateObject is the intended entry point.
			ret = new PdfClient();
			//初期化
			ret._CreateObject();
			return ret;
		}
		//--------------------------------------------
		// オブジェクト生成
		//--------------------------------------------
		private int _CreateObject()
		{
			//COMオブジェクトの生成
			wfrPdf = (WfrCom_PdfClient.CtrlObject)Activator.CreateInstance(Type.GetTypeFromProgID("Wfr.PdfClient.3"));
			// The flag is set only after the cast succeeds, so Dispose never releases an object
			// that was never created.
			wfrPdf_create = true;			//生成フラグ
			// Always 0; failure surfaces only as an exception from the line above, and
			// CreateObject ignores the value.
			return 0;
		}

		/// <summary>
		/// オブジェクトを破棄します。
		/// 特に必要とはしませんが対称性のために準備しています。
		/// 省略しても問題ありません。
		/// </summary>
		public void Dispose()
		{
			// Clears the flag after release, so a second Dispose call skips ReleaseComObject
			// instead of releasing an already released object.
			Dispose(true);
			// Once disposed explicitly, the finalizer has nothing left to do, so it is suppressed.
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Dispose
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			// The flag, not a null check, guards the release; it is true only when creation
			// succeeded.
			if (wfrPdf_create == true)
			{
				//COMオブジェクトの開放
				Marshal.ReleaseComObject(wfrPdf);
			}
			//生成フラグをクリア
			wfrPdf_create = false;
		}

		//--------------------------------------------
		/// <summary>
		/// 直近のエラーコードの取得
		/// </summary>
		/// <returns>エラーコード</returns>
		//--------------------------------------------
		public int GetLastErrorCode()
		{
			// The COM object tracks the last error itself; this wrapper keeps no error state of
			// its own.
			return wfrPdf.GetLastErrorCode();
		}
		//--------------------------------------------
		/// <summary>
		/// 直近のエラーメッセージの取得
		/// </summary>
		/// <returns>エラーメッセージ</returns>
		//--------------------------------------------
		public string GetLastErrorMsg()
		{
			return wfrPdf.GetLastErrorMsg();
		}
		//--------------------------------------------
		/// <summary>
		/// 開いているPDFの終了処理。
		/// 2回以上呼び出さないでください。
		/// </summary>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int Close()
		{
			// The engine's documentation comment forbids calling this twice; the wrapper does not
			// guard against it.
			return wfrPdf.Close();
		}
		//--------------------------------------------
		/// <summary>
		/// PDFを開く
		/// </summary>
		/// <param name="file">オープンするPDFファイルの名前</param>
		/// <param name="user">ユーザー権限のパスワード。指定しない場合はブランクを設定する。</param>
		/// <param name="password">オーナー権限のパスワード。指定しない場合はブランクを設定する。</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int Open(string file, string user = "", string password = "")
		{
			// Empty strings, not null, mean "no password" here, matching the defaults.
			return wfrPdf.Open(file, user, password);
		}
		//--------------------------------------------
		/// <summary>
		/// 新しくPDFを作成する
		/// </summary>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int Create()
		{
			return wfrPdf.Create();
		}
		//--------------------------------------------
		/// <summary>
		/// PDFのページ数を取得する
		/// </summary>
		/// <returns>ページ数</returns>
		//--------------------------------------------
		public int GetPageCount()
		{
			return wfrPdf.GetPageCount();
		}
		//--------------------------------------------
		/// <summary>
		/// データをインポートする
		/// </summary>
		/// <param name="name">データの識別名称</param>
		/// <param name="type">データの種類</param>
		/// <param name="info1">type=@TYPE_TABLEならODBC接続文字列、type=@TYPE_CSV/@TYPE_XMLならデータファイル</param>
		/// <param name="info2">type=@TYPE_TABLEならSQL文、type=@TYPE_CSV/@TYPE_XMLならブランク</param>
		/// <param name="option"></param>
		/// <param name="image_folder"></param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int Import(string name, int type, string info1, string info2 = "", string option = "", string image_folder = "")
		{
			// info1 and info2 change meaning with type: a connection string and SQL for table
			// data, a file path and an empty string for CSV or XML.
			return wfrPdf.Import(name, type, info1, info2, option, image_folder);
		}
		//--------------------------------------------
		/// <summary>
		/// 変数のセット
		/// </summary>
		/// <param name="name"></param>
		/// <param name="value"></param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
        public int SetVariable(string name, string value)
        {
            return wfrPdf.SetVariable(name, value);
		}
		//--------------------------------------------
		/// <summary>
		/// オプションの設定
		/// </summary>
		/// <param name="options">オプション文字列</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int SetOptions(string options)
		{
			return wfrPdf.SetOptions(options);
		}
		//--------------------------------------------
		/// <summary>
		/// オプションの設定
		/// </summary>
		/// <param name="name">オプション名</param>
		/// <param name="value">オプション値</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int SetOption(string name, string value)
		{
			return wfrPdf.SetOption(name, value);
		}
		//--------------------------------------------
		/// <summary>
		/// データIDの取得
		/// </summary>
		/// <param name="name"></param>
		/// <param name="initialize"></param>
		/// <returns>データID</returns>
		//--------------------------------------------
		public int GetDataId(string name, bool initialize = false)
		{
			// The COM interface takes an integer flag, so the bool is mapped to 1 or 0.
			return wfrPdf.GetDataId(name, initialize ? 1 : 0);
		}
		//--------------------------------------------
		/// <summary>
		/// データの値を取得する
		/// </summary>
		/// <param name="data_id">データＩＤ</param>
		/// <param name="x">取得データの位置Ｘ</param>
		/// <param name="y">取得データの位置Ｙ</param>
		/// <returns>データ値</returns>
		//--------------------------------------------
		public string GetDataValue(int data_id, int x, int y)
		{
			return wfrPdf.GetDataValue(data_id, x, y);
		}
		//--------------------------------------------
		/// <summary>
		/// データの値を設定する
		/// </summary>
		/// <param name="data_id">データＩＤ</param>
		/// <param name="x">取得データの位置Ｘ</param>
		/// <param name="y">取得データの位置Ｙ</param>
		/// <param name="value">設定する値</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int SetDataValue(int data_id, int x, int y, string value)
		{
			return wfrPdf.SetDataValue(data_id, x, y, value);
		}
		//--------------------------------------------
		/// <summary>
		/// 指定データのデータ数(Ｘ方向)を取得する
		/// </summary>
		/// <param name="data_id">データＩＤ</param>
		/// <returns>データ数(Ｘ方向)</returns>
		//--------------------------------------------
		public int GetDataCountX(int data_id)
		{
			return wfrPdf.GetDataCountX(data_id);
		}
		//--------------------------------------------
		/// <summary>
		/// 指定データのデータ数(Ｙ方向)を取得する
		/// </summary>
		/// <param name="data_id">データＩＤ</param>
		/// <returns>データ数(Ｙ方向)</returns>
		//--------------------------------------------
		public int GetDataCountY(int data_id)
		{
			return wfrPdf.GetDataCountY(data_id);
		}
		//--------------------------------------------
		/// <summary>
		/// 指定のフィールド名でデータを検索する
		/// </summary>
		/// <param name="data_id">データＩＤ</param>
		/// <param name="field_name">検索するフィールド名</param>
		/// <returns>フィールドのＸ座標</returns>
		//--------------------------------------------
		public int SearchDataX(int data_id, string field_name)
		{
			return wfrPdf.SearchDataX(data_id, field_name);
		}
		//--------------------------------------------
		/// <summary>
		/// 報告書を追加する
		/// </summary>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int AddReport()
		{
			return wfrPdf.AddReport();
		}
		//--------------------------------------------
		/// <summary>
		/// エラー時の処理設定
		/// </summary>
		/// <param name="mode">エラー時の処理</param>
		/// <param name="level">エラー表示レベル</param>
		//--------------------------------------------
		public void SetErrorMode(int mode, int level = 0)
		{
			wfrPdf.SetErrorMode(mode, level);
		}
		//--------------------------------------------
		/// <summary>
		/// バージョン情報を取得する
		/// </summary>
		/// <param name="level"></param>
		/// <returns>バージョン情報</returns>
		//--------------------------------------------
		public int GetVersionInfo(int level = 4)
		{
			return wfrPdf.GetVersionInfo(level);
		}
		//--------------------------------------------
		/// <summary>
		/// フォントファイルの設定
		/// </summary>
		/// <param name="font_file">フォントファイル名</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int SetFontFile(string font_file)
		{
			return wfrPdf.SetFontFile(font_file);
		}
		//--------------------------------------------
		/// <summary>
		/// データスクリプトを設定する
		/// </summary>
		/// <param name="data_name">データ名</param>
		/// <param name="script_name">スクリプト名(Where/Order)</param>
		/// <param name="script">スクリプトの内容</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int DataScript(string data_name, string script_name, string script)
		{
			return wfrPdf.DataScript(data_name, script_name, script);
		}
		//--------------------------------------------
		/// <summary>
		/// 帳票イベントで Script プロパティを設定する
		/// </summary>
		/// <param name="script"></param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int ItemScript(string script)
		{
			return wfrPdf.ItemScript(script);
		}
		//--------------------------------------------
		/// <summary>
		/// wfrpdfcが管理する値を取得する
		/// </summary>
		/// <param name="info_name"></param>
		/// <returns>wfrpdfcが管理する値</returns>
		//--------------------------------------------
		public string GetInfo(string info_name)
		{
			return wfrPdf.GetInfo(info_name);
		}
		//--------------------------------------------
		/// <summary>
		/// PDFの出力
		/// </summary>
		/// <param name="file"></param>
		/// <param name="option"></param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int PdfOut(string file, string option = "")
		{
			return wfrPdf.PdfOut(file, option);
		}
		//--------------------------------------------
		/// <summary>
		/// PDFのイメージ取得
		/// </summary>
		/// <param name="option"></param>
		/// <returns>エラー時もbyte[0]で返す</returns>
		//--------------------------------------------
		public byte[] GetPdfImage(string option = "")
		{
			// The COM call returns a VARIANT holding a byte array; the cast throws
			// InvalidCastException if anything else comes back.
			return (byte[])wfrPdf.GetPdfImage(option);
		}
		//--------------------------------------------
		/// <summary>
		/// 新規ページを追加する
		/// </summary>
		/// <param name="width">用紙の幅</param>
		/// <param name="height">用紙の高さ</param>
		/// <param name="orient">用紙の向き(L/P)</param>
		/// <param name="margin_left">左余白</param>
		/// <param name="margin_top">上余白</param>
		/// <param name="margin_right">右余白</param>
		/// <param name="margin_bottom">下余白</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int AddPage(int width, int height, string orient = "", int margin_left = 0, int margin_top = 0, int margin_right = 0, int margin_bottom = 0)
		{
			return wfrPdf.AddPage(width, height, orient, margin_left, margin_top, margin_right, margin_bottom);
		}
		//--------------------------------------------
		/// <summary>
		/// テンプレートにスタイル定義を追加する
		/// </summary>
		/// <param name="style_name">スタイル名</param>
		/// <param name="property">スタイルの属性</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int AddStyle(string style_name, string property)
		{
			return wfrPdf.AddStyle(style_name, property);
		}
		//--------------------------------------------
		/// <summary>
		/// テンプレートに印刷情報を追加する
		/// </summary>
		/// <param name="type_name">アイテム名(line,box,ellipse,text,bcode,image,data)</param>
		/// <param name="x1">配置座標１ Ｘ</param>
		/// <param name="y1">配置座標１ Ｙ</param>
		/// <param name="x2">配置座標２ Ｘ</param>
		/// <param name="y2">配置座標２ Ｙ</param>
		/// <param name="style_name">追加するアイテムのスタイル</param>
		/// <param name="property">追加するアイテムの属性</param>
		/// <param name="value">追加するアイテムの初期値</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int AddItem(string type_name, int x1, int y1, int x2, int y2, string style_name, string property, string value = "")
		{
			return wfrPdf.AddItem(type_name, x1, y1, x2, y2, style_name, property, value);
		}
		//--------------------------------------------
		/// <summary>
		/// リソース情報を含んだテンプレートファイルのロード
		/// </summary>
		/// <param name="file_name">テンプレートファイル名</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int LoadTemplate(string file_name)
		{
			return wfrPdf.LoadTemplate(file_name);
		}
		//--------------------------------------------
		/// <summary>
		/// ユニークなファイル名を返す
		/// </summary>
		/// <param name="dir">ファイルが作成されるパス</param>
		/// <param name="fname">ファイル名(拡張子を省く)</param>
		/// <param name="ext">拡張子</param>
		/// <returns>ファイル名(フルパスで返す)</returns>
		//--------------------------------------------
		public string GetUniqueFileName(string dir, string fname, string ext)
		{
			return wfrPdf.GetUniqueFileName(dir, fname, ext);
		}
		//--------------------------------------------
		/// <summary>
		/// 既存のアイテム構成を元に新規アイテムをテンプレートに定義する
		/// </summary>
		/// <param name="type_name">アイテム名</param>
		/// <param name="base_item_id">既存アイテムID</param>
		/// <param name="x1">配置座標１ Ｘ</param>
		/// <param name="y1">配置座標１ Ｙ</param>
		/// <param name="x2">配置座標２ Ｘ</param>
		/// <param name="y2">配置座標２ Ｙ</param>
		/// <param name="style_name">スタイル名</param>
		/// <param name="property">アイテムの属性</param>
		/// <param name="value">初期値</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int AddItemEx(string type_name, int base_item_id, int x1, int y1, int x2, int y2, string style_name, string property, string value = "")
		{
			return wfrPdf.AddItemEx(type_name, base_item_id, x1, y1, x2, y2, style_name, property, value);
		}

		//--------------------------------------------
		private WfrCom_PdfClient.CtrlObject	wfrPdf;			//Wfrpdfc(COM)
		/// <summary>
		/// Stays false until _CreateObject succeeds; Dispose reads it to decide whether to release.
		/// </summary>
		private bool	wfrPdf_create = false;			//COM生成フラグ
	}
}
