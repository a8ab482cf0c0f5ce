/*
 * Wraps a PDF generation server in one class that works either through a COM object, created
 * locally or on a named machine, or by building a command line and launching an external program
 * when output is requested. The mode chosen in CreateObject steers every later call: COM mode
 * forwards to the object, Command mode appends quoted options to m_cmdArgs, and an unset mode
 * yields -12. Most calls clear the stored error first and end in SetError, which either returns
 * the code or throws, depending on m_errorMode. A Command-mode run is CreateObject("Command"),
 * then Open, Import or SetVariable calls, then PdfOut or GetPdfImage, then Close to drop the built
 * arguments, and finally Dispose. Optional logging, configured in the registry, appends one line
 * per step to a file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace WfrLib
{
	/// <summary>
	/// PDF Serverを使用するクラス
	/// </summary>
	public class PdfServer : System.IDisposable
	{
		/// <summary>
		/// Backend chosen once by _CreateObject; every public method switches on it.
		/// </summary>
		private enum ExecuteMode
		{
			/// <summary>
			/// Initial state, also the state after a failed creation or after Dispose; most methods
			/// report -12 in it.
			/// </summary>
			None=0,
			Com=1,
			Command=2
		}

		/// <summary>
		/// Starts as None and is reset to None at the start of each creation attempt, so a failed
		/// creation leaves the object unusable rather than half set.
		/// </summary>
		private ExecuteMode		m_executeMode = ExecuteMode.None;
		/// <summary>
		/// With the default of 1, every non-zero result that passes through SetError becomes an
		/// exception, including "Not supported" results in Command mode.
		/// </summary>
		private int				m_errorMode   = 1;					//処理方法 0:コード返し 1:例外
		private string			m_errorMessage= "";
		private int				m_errorCode   = 0;
		/// <summary>
		/// Command-mode argument string, built by Open, Import, Import2, SetVariable, SetOption,
		/// SetFontFile and AddReport. It grows across calls and is emptied only by _CreateObject
		/// and Close, so PdfOut sends everything appended since then.
		/// </summary>
		private string			m_cmdArgs     = "";
		/// <summary>
		/// Holds the password in the same doubled-quote form that Open writes into m_cmdArgs, so
		/// PdfOut can find that exact text and mask it in the log line.
		/// </summary>
		private string			m_passwdArg;

		//--------------- Log ----------------
		private string			m_logFile;
		/// <summary>
		/// Registry LogOption value; LogEnd deletes the log only when it equals NoErrorDelete=on,
		/// ignoring case.
		/// </summary>
		private string			m_logOption;
		/// <summary>
		/// Counter shared by GetUniqueFileName and GetTempFilePath so that names built in the same
		/// millisecond on the same thread still differ; it runs 1 to 999 and then wraps to 0.
		/// </summary>
		private int				m_tmpFile_no = 0;
		//--------------- COM -----------------
		private WfrCom_PdfServer.CtrlObject	wfrPdf;						//Wfrpdfs(COM)
		/// <summary>
		/// Set only after a COM instance was created; Dispose releases the object only when this is
		/// true.
		/// </summary>
		private bool	wfrPdf_create = false;							//COM生成フラグ

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public PdfServer()
		{
			// Runs before any mode is chosen, so the log file name comes from the local branch of
			// GetUniqueFileName rather than from a COM object.
			LogStart();
		}
		/// <summary>
		/// デストラクタ
		/// CreateObjectを行わなくても可能です。
		/// </summary>
		~PdfServer()
		{
			// The finalizer takes the same path as Dispose, so it also releases the COM object and
			// closes out logging if Dispose was never called.
			Dispose(false);
		}
		/// <summary>
		/// オブジェクト生成
		/// </summary>
		/// <param name="server">PDF Server を動作させる方法</param>
		/// <returns>PdfServerオブジェクト</returns>
		public static PdfServer CreateObject(string server = "")
		{
			// The constructor starts logging; _CreateObject then picks the mode. Its return code
			// is discarded, so under error mode 1 a failure surfaces as an exception from here,
			// and under mode 0 the caller gets an object in mode None.
			PdfServer ret;

			ret = new PdfServer();
			//初期化
			ret._CreateObject(server);
			return ret;
		}
		//--------------------------------------------
		// オブジェクト生成
		//--------------------------------------------
		private int _CreateObject(string server="")
		{
			string	sErrorMessage;
			int		nErrorCode;

			m_cmdArgs		= "";
			m_errorCode		= 0;
			m_errorMessage	= "";
			sErrorMessage	= "";
			nErrorCode		= 0;
			// The log line names the requested server, so Command, a machine name or the empty
			// local case can be told apart.
			OutPutLog(0, null, string.Format("CreateObject({0})",server), "Start");
			try
			{
				m_executeMode = ExecuteMode.None;
				// Matching is exact and case sensitive, so "command" is not taken as Command mode;
				// it would be treated as a machine name.
				if (string.Compare(server, "Command") == 0)
				{
					m_executeMode = ExecuteMode.Command;
				}
				else if (!server.Equals("")) {
					// Any other non-empty string is used as the machine name passed to
					// Type.GetTypeFromProgID, so the COM object is created on that server.
					wfrPdf = (WfrCom_PdfServer.CtrlObject)Activator.CreateInstance(Type.GetTypeFromProgID("Wfr.PdfServer.3", server));
					m_executeMode = ExecuteMode.Com;
				}
                else
                {
					wfrPdf = (WfrCom_PdfServer.CtrlObject)Activator.CreateInstance(Type.GetTypeFromProgID("Wfr.PdfServer.3"));								//COMオブジェクトの生成
					m_executeMode = ExecuteMode.Com;
				}
				// Only reached when no exception occurred, so the flag is never set for a failed
				// creation.
				wfrPdf_create = true;			//生成フラグ
			} catch (Exception e) {
				// Any creation failure becomes -1 with the exception text; the mode stays None.
				nErrorCode = -1;
				sErrorMessage = e.Message;
			}
			OutPutLog(nErrorCode, sErrorMessage, "CreateObject", "END");
			return SetError(nErrorCode, sErrorMessage);
		}
		/// <summary>
		/// オブジェクトを破棄します。特に必要とはしませんが対称性
		///のために準備しています。省略しても問題ありません。
		/// </summary>
		public void Dispose()
		{
			// After this the object is in mode None, so further calls return -12 instead of using
			// a released COM object.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Dispose
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			// The null check lets Dispose run on an object whose creation failed or that was
			// already disposed.
			if ((wfrPdf_create == true) && (wfrPdf != null))
			{
				//COMオブジェクトの開放
				Marshal.ReleaseComObject(wfrPdf);
			}
			wfrPdf_create = false ;			//生成フラグをクリア
			// Clearing the reference and the flag means a second Dispose call, or the finalizer
			// after a manual Dispose, releases nothing twice.
			wfrPdf = null;
			m_executeMode = ExecuteMode.None;
			// LogEnd runs on both the explicit and the finalizer path; on a second call the log
			// file is already null, so it writes nothing.
			LogEnd();
		}

		//--------------------------------------------
		/// <summary>
		/// 直近のエラーコードの取得
		/// </summary>
		/// <returns>エラーコード</returns>
		//--------------------------------------------
		public int GetLastErrorCode()
		{
			int _retVal;
			// COM mode asks the object; Command mode answers from the code stored by SetError;
			// mode None gives -12.
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					_retVal = wfrPdf.GetLastErrorCode();
					break;
				case ExecuteMode.Command:
					_retVal = m_errorCode;
					break;
				default:
					_retVal = -12;
					break;
			}
			return _retVal;
		}
		//--------------------------------------------
		/// <summary>
		/// 直近のエラーメッセージの取得
		/// </summary>
		/// <returns>エラーメッセージ</returns>
		//--------------------------------------------
		public string GetLastErrorMsg()
		{
			string _retVal;
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					_retVal = wfrPdf.GetLastErrorMsg();
					break;
				case ExecuteMode.Command:
					_retVal = m_errorMessage;
					break;
				default:
					// Before successful creation or after Dispose this returns null rather than an
					// empty string.
					_retVal = null;
					break;
			}
			return _retVal;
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
			int		iRC = 0;
			// Resetting m_cmdArgs here is what ends one Command-mode job; without a Close, the
			// next PdfOut would repeat the previous Open and Import arguments.
			m_cmdArgs		= "";
			m_errorCode		= 0;
			m_errorMessage	= "";
			OutPutLog(0, null, "Close", "START");
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.Close();
					break;
				case ExecuteMode.Command:
					// Command mode has nothing to close beyond clearing the arguments above.
					iRC = 0; //OK
					break;
				default:
					iRC = -12;
					break;
			}
			OutPutLog(iRC, null, "Close", "END");
			return	SetError(iRC, null);
		}
		//--------------------------------------------
		/// <summary>
		/// PDFを開く
		/// </summary>
		/// <param name="file">オープンするPDFファイルの名前</param>
		/// <param name="user">ユーザー権限のパスワード。指定しない場合はnull</param>
		/// <param name="password">オーナー権限のパスワード。指定しない場合はnull</param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int Open(string file, string user = "", string password = "")
		{
			int		iRC = 0;
			// Unlike Close, Open keeps m_cmdArgs, so arguments appended before Open stay ahead of
			// the file name.
			m_errorCode		= 0;
			m_errorMessage	= "";
			OutPutLog(0, null, "Open", "START");
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.Open(file, user, password);
					break;
				case ExecuteMode.Command:
					// The input file is the first quoted token Open adds; a null file passes
					// through EscapeArg and appears as an empty pair of quotes.
					m_cmdArgs += string.Format("\"{0}\" ", EscapeArg(file)); //IN
					// A password alone is ignored; /passwd is written only together with a
					// non-empty user. For user a"b and password x, the tokens are /user "a""b"
					// /passwd "x".
					if(user!=null && user.Length >0 )
					{
						if (password != null && password.Length > 0)
						{
							// Kept only for masking in the PdfOut log line.
							m_passwdArg = password.Replace("\"", "\"\"");
							m_cmdArgs += string.Format("/user \"{0}\" /passwd \"{1}\" ", user.Replace("\"", "\"\""), password.Replace("\"", "\"\""));
						}
						else
						{
							m_cmdArgs += string.Format("/user \"{0}\" ", user.Replace("\"", "\"\""));
						}
					}
					break;
				default:
					iRC = -12;
					break;
			}
			OutPutLog(iRC, null, "Open", "END");
			return	SetError(iRC, null);
		}
		//--------------------------------------------
		/// <summary>
		/// 新しくPDFを作成する
		/// </summary>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int Create()
		{
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			OutPutLog(0, null, "Create", "START");
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.Create();
					break;
				case ExecuteMode.Command:
					iRC = 0; //OK
					break;
				default:
					iRC = -12;
					break;
			}
			OutPutLog(iRC, null, "Create", "END");
			return	SetError(iRC, null);
		}
		//--------------------------------------------
		/// <summary>
		/// PDFのページ数を取得する
		/// </summary>
		/// <returns>ページ数</returns>
		//--------------------------------------------
		public int GetPageCount()
		{
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.GetPageCount();
					break;
				case ExecuteMode.Command:
				// Command mode and mode None share this branch; SetError records -12 with the
				// message and, under error mode 1, throws, so the return value is only seen in
				// error mode 0.
				default:
					iRC = SetError(-12, "Not supported GetPageCount()");
					break;
			}
			return	iRC;
		}
		//--------------------------------------------
		/// <summary>
		/// データをインポートする
		/// </summary>
		/// <param name="name">データの識別名称</param>
		/// <param name="type">データの種類</param>
		/// <param name="info1">type=@TYPE_TABLEならODBC接続文字列、type=@TYPE_CSV/@TYPE_XMLならデータファイル</param>
		/// <param name="info2">type=@TYPE_TABLEならSQL文、type=@TYPE_CSV/@TYPE_XMLならnull</param>
		/// <param name="option"></param>
		/// <param name="image_folder"></param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int Import(string name, int type, string info1, string info2 = "", string option = "", string image_folder = "")
		{
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			OutPutLog(0, null, "Import", string.Format("START({0})",name));
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.Import(name, type, info1, info2, option  , image_folder);
					break;
				case ExecuteMode.Command:
					// Unlike the COM path, info1 and option must not be null here; Replace on
					// null throws NullReferenceException, and only info2 and image_folder go
					// through the null-tolerant EscapeArg.
					m_cmdArgs	+= string.Format("/d \"{0}\" {1} \"{2}\" \"{3}\" \"{4}\" \"{5}\" ", name.Replace("\"", "\"\""), type, info1.Replace("\"", "\"\""), EscapeArg(info2), option.Replace("\"", "\"\""), EscapeArg(image_folder));
					// Nothing is checked in Command mode; problems with the data show up only when
					// PdfOut runs the external program.
					iRC = 0;
					break;
				default:
					iRC = -12;
					break;
			}
			OutPutLog(iRC, null, "Import", "END");
			return	SetError(iRC, null);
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			OutPutLog(0, null, "SetVariable", string.Format("START({0})",name));
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.SetVariable(name, value);
					break;
				case ExecuteMode.Command:
					// Both name and value must be non-null here, because Replace is called on each
					// directly.
					m_cmdArgs	+= string.Format("/v \"{0}\" \"{1}\" ", name.Replace("\"", "\"\""), value.Replace("\"", "\"\""));
					iRC = 0;
					break;
				default:
					iRC = -12;
					break;
			}
			OutPutLog(iRC, null, "SetVariable", "END");
			return	SetError(iRC, null);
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.SetOptions(options);
					break;
				case ExecuteMode.Command:
				default:
					// As with the other unsupported calls, the COM-only SetOptions fails in
					// Command mode, while SetOption below builds a /o argument instead.
					iRC = SetError(-12, "Not supported SetOptions()");
					break;
			}
			return	iRC;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			OutPutLog(0, null, "SetOption", string.Format("START({0})",name));
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.SetOption(name, value);
					break;
				case ExecuteMode.Command:
					// Each call adds one /o pair, so repeated names are all passed on in call
					// order.
					m_cmdArgs	+= string.Format("/o \"{0}\" \"{1}\" ", name.Replace("\"", "\"\""), value.Replace("\"", "\"\""));
					iRC = 0;
					break;
				default:
					iRC = -12;
					break;
			}
			OutPutLog(iRC, null, "SetOption", "END");
			return	SetError(iRC, null);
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					// The bool is converted to 1 or 0 for the COM interface.
					iRC = wfrPdf.GetDataId(name, initialize ? 1 : 0);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported GetDataId()");
					break;
			}
			return	iRC;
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
			string	val = null;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					val = wfrPdf.GetDataValue(data_id, x, y);
					break;
				case ExecuteMode.Command:
				default:
					// The error is recorded, but val stays null, so a caller in error mode 0 gets
					// null and must check GetLastErrorCode.
					SetError(-12, "Not supported GetDataValue()");
					break;
			}
			return	val;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.SetDataValue(data_id, x, y, value);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported SetDataValue()");
					break;
			}
			return	iRC;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.GetDataCountX(data_id);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported GetDataCountX()");
					break;
			}
			return	iRC;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.GetDataCountY(data_id);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported GetDataCountY()");
					break;
			}
			return	iRC;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.SearchDataX(data_id, field_name);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported SearchDataX()");
					break;
			}
			return	iRC;
		}
		//--------------------------------------------
		/// <summary>
		/// 報告書を追加する
		/// </summary>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int AddReport()
		{
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			OutPutLog(0, null, "AddReport", "START");
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.AddReport();
					break;
				case ExecuteMode.Command:
					// Each call adds one /add token at that point in the argument order, between
					// the arguments appended before and after it.
					m_cmdArgs	+=  "/add ";
					iRC = 0;
					break;
				default:
					iRC = -12;
					break;
			}
			OutPutLog(iRC, null, "AddReport", "END");
			return	SetError(iRC, null);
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
			// Stored in every mode so that SetError follows it; only COM mode also passes mode and
			// level on to the object.
			m_errorMode = mode; //処理方法 0:戻り値 1:例外
			OutPutLog(0, null, "SetErrorMode", string.Format("{0}",mode));
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					wfrPdf.SetErrorMode(mode, level);
					break;
				case ExecuteMode.Command:
				default:
					break;
			}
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
			int		iRC = 0;
			// Does not touch the stored error or call SetError, so this never throws, and unknown
			// modes or levels give -1 rather than -12.
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.GetVersionInfo(level);
					break;
				case ExecuteMode.Command:
					//Commandの場合はアセンブリより取得
					AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
					switch(level)
					{
						case 1:
							iRC = assemblyName.Version.Major;
							break;
						case 2:
							iRC = assemblyName.Version.Minor;
							break;
						case 3:
							iRC = assemblyName.Version.Build;
							break;
						case 4:
							iRC = assemblyName.Version.MinorRevision;
							break;
						default:
							iRC = -1;
							break;
					}
					break;
				default:
					iRC = -1;
					break;
			}
			return iRC;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			OutPutLog(0, null, "SetFontFile", "START");
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.SetFontFile(font_file);
					break;
				case ExecuteMode.Command:
					// A null font file becomes an empty quoted argument through EscapeArg.
					m_cmdArgs	+= string.Format("/font \"{0}\" ", EscapeArg(font_file));
					iRC = 0;
					break;
				default:
					iRC = -12;
					break;
			}
			OutPutLog(iRC, null, "SetFontFile", "END");
			return SetError(iRC, null);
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.DataScript(data_name, script_name, script);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported DataScript()");
					break;
			}
			return	iRC;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.ItemScript(script);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported ItemScript()");
					break;
			}
			return	iRC;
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
			string	val = null;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					val = wfrPdf.GetInfo(info_name);
					break;
				case ExecuteMode.Command:
				default:
					SetError(-12, "Not supported GetInfo()");
					break;
			}
			return	val;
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
			// Starts at -1 so that Command mode keeps -1 if the process start throws before an
			// exit code is read.
			int	iRC = -1;
			string	sTmpFile;
			string errMessage = "";
			m_errorCode		= 0;
			m_errorMessage	= "";
			OutPutLog(0, null, "PdfOut", "START");
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.PdfOut(file, option);
					break;
				case ExecuteMode.Command:
					// Temporary path for the /rf argument; when the exit code is non-zero its
					// content is read as the error message, and it is deleted in every case below.
					sTmpFile = GetTempFilePath("WfrLib_", ".tmp");
					// Arguments are the accumulated m_cmdArgs between a leading fixed token and
					// the output options; option must be non-null because Replace is called on it
					// directly.
					string sCmdPdfArgs = string.Format("/2021 {0}/pdf \"{1}\" /pdf_option \"{2}\" /rf \"{3}\"", m_cmdArgs, EscapeArg(file), option.Replace("\"", "\"\""), sTmpFile);

					string sLogArgs = sCmdPdfArgs;
					// The exact /passwd "..." text written by Open is replaced with asterisks so
					// the log never holds the password.
					if (m_passwdArg != null && m_passwdArg.Length > 0)
					{
						sLogArgs = sLogArgs.Replace(string.Format("/passwd \"{0}\"", m_passwdArg), "/passwd \"****\"");
					}
					OutPutLog(0, null, "PdfOut", sLogArgs);
					try
					{
						// The program is started by name without a path, so it must be found by
						// the usual executable search; WaitForExit has no timeout and blocks until
						// the program ends.
						using (Process p = Process.Start("wfr2016pdfs.exe", sCmdPdfArgs))
						{
							p.WaitForExit();
							iRC = p.ExitCode;
							// A zero exit code leaves errMessage empty, which OutPutLog marks as
							// OK rather than --.
							if (iRC != 0)
							{
								try
								{
									using (System.IO.StreamReader sr = System.IO.File.OpenText(sTmpFile))
									{
										errMessage = sr.ReadToEnd();
									}
								}
								catch
								{
									if (iRC != 0)
									{
										errMessage = string.Format("can not open error file. ({0})", sTmpFile);
									}
								}
							}
						}
					}
					catch(Exception e)
					{
						// Covers failure to start the process, such as a missing program; the
						// exception message becomes the error text.
						iRC = -1;
						errMessage = e.Message;
					}
					finally
					{
						// Deletion errors are swallowed so a locked or missing file cannot hide
						// the real result.
						if(sTmpFile!=null && sTmpFile.Length>0)
						{
							try
							{
								System.IO.File.Delete(sTmpFile);
							}
							catch
							{
							}
						}
					}
					break;
				default:
					iRC = -12;
					break;
			}
			// The external program's exit code goes to SetError unchanged, so any non-zero code
			// throws under error mode 1.
			OutPutLog(iRC, errMessage, "PdfOut", "END");
			return	SetError(iRC, errMessage);
		}
		//--------------------------------------------
		/// <summary>
		/// PDFのイメージ取得
		/// </summary>
		/// <param name="option"></param>
		/// <returns>エラー時もbyte[0]で返す</returns>
		//--------------------------------------------
		public byte[] GetPdfImage(string option="")
		{
			string	sErrorMessage;
			int		nErrorCode;
			byte[]	bufread=null;

			m_errorCode		= 0;
			m_errorMessage	= "";
			sErrorMessage	= "";
			nErrorCode		= 0;
			OutPutLog(0, null, "GetPdfImage", "START");
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					// COM mode returns straight away and so skips the END log line and SetError;
					// the stored error keeps the zero set above.
					return (byte[])wfrPdf.GetPdfImage(option);
				case ExecuteMode.Command:
					// Command mode has no in-memory output, so it runs PdfOut into a temporary
					// file and reads the file back.
					string _tmpFile = GetTempFilePath("WfrLib", ".tmp");
					try
					{
						// Under error mode 1 a failed PdfOut throws; the bare catch below swallows
						// it, and the finally picks up the code and message that SetError stored
						// before throwing.
						PdfOut(_tmpFile, option);
						// The file is read only when PdfOut succeeded.
						if (m_errorCode == 0)
						{
							//ノーマルの場合
							try
							{
								using (FileStream fs = File.OpenRead(_tmpFile))
								{
									//Byte配列の用意
									OutPutLog(0, null, "GetPdfImage", string.Format("Length={0}",fs.Length));
									// A zero-length file leaves bufread null, which is also what
									// every failure path returns.
									if(fs.Length > 0)
									{
										bufread = new byte[fs.Length];
										//ファイルから読み取る
										fs.Read(bufread, 0, (int)fs.Length);
									}
								}
							}
							catch (Exception e)
							{
								//なんらかのエラー
								sErrorMessage = e.Message;
								nErrorCode = -1;
							}
						}
					}
					catch
					{
						//ここには通常来ない
					}
					finally
					{
						// A read error caught above is kept; otherwise PdfOut's result is taken.
						if(nErrorCode==0)
						{
							// Example: PdfOut exits with 3 and the file is never read, so
							// nErrorCode is 0 here and becomes 3 with PdfOut's message.
							nErrorCode = m_errorCode;
							sErrorMessage = m_errorMessage;
						}
						if(_tmpFile!=null && _tmpFile.Length>0)
						{
							try
							{
								System.IO.File.Delete(_tmpFile);
							}
							catch
							{
							}
						}
					}
					break;
				default:
					nErrorCode = -12;
					sErrorMessage = "Not supported GetPdfImage()";
					break;
			}
			OutPutLog(nErrorCode, sErrorMessage, "GetPdfImage", "END");
			// Sets the stored error again and, under error mode 1, throws once more with the same
			// code, so the caller still sees the failure.
			SetError(nErrorCode, sErrorMessage);
			// Null on any error or on an empty file; a caller in error mode 0 must check both the
			// array and GetLastErrorCode.
			return bufread;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.AddPage(width, height, orient, margin_left, margin_top, margin_right, margin_bottom);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported AddPage()");
					break;
			}
			return	iRC;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.AddStyle(style_name, property);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported AddStyle()");
					break;
			}
			return	iRC;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.AddItem(type_name, x1, y1, x2, y2, style_name, property, value);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported AddItem()");
					break;
			}
			return	iRC;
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.LoadTemplate(file_name);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported LoadTemplate()");
					break;
			}
			return	iRC;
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
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					return wfrPdf.GetUniqueFileName(dir, fname, ext);
				default:
					// Outside COM mode, including mode None during LogStart, the name is built
					// locally from dir, fname, a millisecond time stamp, the thread id and the
					// shared counter, for example dir\fname_<time>_5_12.log for thread 5 and
					// counter 12.
					m_tmpFile_no = m_tmpFile_no + 1;
					if( m_tmpFile_no > 999)
					{
						// The custom format ### prints nothing for zero, so after the wrap the
						// name ends with the thread id and an underscore directly before ext.
						m_tmpFile_no = 0;
					}
					return dir + string.Format("\\{0}_", fname) + DateTime.Now.ToString("yyyyMMddHHmmssfff_") + string.Format("{0}_{1:###}", Thread.CurrentThread.ManagedThreadId, m_tmpFile_no) + ext;
			}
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
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					iRC = wfrPdf.AddItemEx(type_name, base_item_id, x1, y1, x2, y2, style_name, property, value);
					break;
				case ExecuteMode.Command:
				default:
					iRC = SetError(-12, "Not supported AddItemEx()");
					break;
			}
			return	iRC;
		}
		//--------------------------------------------
		/// <summary>
		/// データをインポートする
		/// </summary>
		/// <param name="name">データの識別名称</param>
		/// <param name="type">データの種類</param>
		/// <param name="info1">type=@TYPE_TABLEならODBC接続文字列、type=@TYPE_CSV/@TYPE_XMLならデータファイル</param>
		/// <param name="info2">type=@TYPE_TABLEならSQL文、type=@TYPE_CSV/@TYPE_XMLならnull</param>
		/// <param name="option"></param>
		/// <param name="image_folder"></param>
		/// <param name="script_where"></param>
		/// <param name="script_order"></param>
		/// <returns>0:正常、0以外:エラー</returns>
		//--------------------------------------------
		public int Import2(string name, int type, string info1, string info2 = "", string option = "", string image_folder = "", string script_where = "", string script_order = "")
		{
			int		iRC = 0;
			m_errorCode		= 0;
			m_errorMessage	= "";
			OutPutLog(0, null, "Import2", string.Format("START({0})",name));
			switch(m_executeMode)
			{
				case ExecuteMode.Com:
					// Steps run in order and stop at the first failure: Import, then the Where
					// script, then the Order script, each script only when non-empty, and iRC
					// keeps the first non-zero code.
					iRC = wfrPdf.Import(name, type, info1, info2, option  , image_folder);
					if(iRC==0 && script_where!=null && script_where.Length>0)
					{
						iRC = wfrPdf.DataScript(name, "Where", script_where);
					}
					if(iRC==0 && script_order!=null && script_order.Length>0)
					{
						iRC = wfrPdf.DataScript(name, "Order", script_order);
					}
					break;
				case ExecuteMode.Command:
					// Command mode passes the two scripts as two extra quoted arguments of the
					// same /d option instead of separate calls; a null script passes as empty.
					m_cmdArgs	+= string.Format("/d \"{0}\" {1} \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\" \"{7}\" ", name.Replace("\"", "\"\""), type, info1.Replace("\"", "\"\""), EscapeArg(info2), option.Replace("\"", "\"\""), EscapeArg(image_folder), EscapeArg(script_where), EscapeArg(script_order));
					// As with Import, Command mode records the request without checking it.
					iRC = 0;
					break;
				default:
					iRC = -12;
					break;
			}
			OutPutLog(iRC, null, "Import2", "END");
			return	SetError(iRC, null);
		}
		//--------------------------------------------
		/// <summary>
		/// tmpファイルパスの取得
		/// </summary>
		/// <param name="baseString"></param>
		/// <param name="extString"></param>
		/// <returns></returns>
		//--------------------------------------------
		public string GetTempFilePath(string baseString, string extString)
		{
			// Shares the counter and naming scheme with GetUniqueFileName; Path.GetTempPath ends
			// with a separator, so the prefix is joined directly without one.
			m_tmpFile_no = m_tmpFile_no + 1;
			if( m_tmpFile_no > 999)
			{
				m_tmpFile_no = 0;
			}
			return Path.GetTempPath() + string.Format("{0}_", baseString) + DateTime.Now.ToString("yyyyMMddHHmmssfff_") + string.Format("{0}_{1:###}", Thread.CurrentThread.ManagedThreadId, m_tmpFile_no) + extString;
		}

		private static string EscapeArg(string value)
		{
			// Doubles every double quote so the value can sit inside a quoted argument, for
			// example a"b becomes a""b. A null value stays null, and string.Format turns it into
			// an empty argument.
			return value == null ? null : value.Replace("\"", "\"\"");
		}

		/// <summary>
		/// Every stored error goes through here: the code and message are always recorded, zero
		/// returns at once, and any other code is logged and then either thrown as an Exception
		/// with the message or returned, depending on m_errorMode.
		/// </summary>
		private int SetError(int errorCode, string errorMessage)
		{
			m_errorCode    = errorCode;
			m_errorMessage = errorMessage;
			if(errorCode==0)
			{
				return 0;
			}
			OutPutLog(m_errorCode, m_errorMessage, "Error");
			if(m_errorMode==1)
			{
				// The exception carries only the message; the code stays readable through
				// GetLastErrorCode.
				throw new Exception(m_errorMessage);
			}
			return(m_errorCode);
		}
		private void LogStart()
		{
			try
			{
				string sFolder;
				// Reads the 32-bit registry view of the local machine. If the key is missing,
				// regKey is null and the GetValue call throws, which the catch turns into logging
				// being off.
				using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (RegistryKey regKey = baseKey.OpenSubKey(@"SOFTWARE\ELRIRIO DESIGN\Wonderful Report 2016 PDF Server"))
				{
					sFolder = (string)regKey.GetValue("LogFolder");
					m_logOption = (string)regKey.GetValue("LogOption");
				}
				// Logging is on only when a non-empty LogFolder value exists; otherwise m_logFile
				// stays null and every OutPutLog call returns at once.
				if(sFolder!=null && sFolder.Length>0)
				{
					Assembly assembly = Assembly.GetExecutingAssembly();
					// Uses up one step of the shared counter, so the first temporary file of the
					// object gets number 2.
					m_logFile = GetUniqueFileName(sFolder,"WfrLib", ".log");
					OutPutLog(0, null, string.Format("LogStart({0})",m_logOption), string.Format("\"{0}\",\"{1}\"",System.Environment.UserName,assembly.FullName));
				}
			}
			catch
			{
				m_logFile = null;
			}
		}
		private void LogEnd()
		{
			OutPutLog(0, null, "LogEnd");
			// Uses the last stored error code, so a log is deleted when the last call succeeded,
			// even if earlier calls failed.
			if(m_errorCode==0 && m_logFile!=null && m_logFile.Length>0 && m_logOption!=null && m_logOption.Length>0)
			{
				if(string.Compare(m_logOption,"NoErrorDelete=on",true)==0)
				{
					System.IO.File.Delete(m_logFile);
				}
			}
			// Clearing both fields makes any later OutPutLog a no-op, including the logging from a
			// second Dispose.
			m_logFile   = null;
			m_logOption = null;
		}
		private void OutPutLog(int nError, string strError, string strCommand, string strMessage=null)
		{
			string	sLine;
			// No log file means logging is off; this check lets callers log freely without testing
			// for it.
			if(m_logFile==null || m_logFile.Length<=0)
			{
				return;
			}
			try
			{
				// The first field is NG(code) for a failure, -- when there is no error text, and
				// OK when the code is zero and the text is non-null, even if empty; for example
				// --,<time>,Open,START.
				if(nError!=0)
				{
					sLine = string.Format("NG({0}),",nError);
				}
				else
				{
					if(strError==null)
					{
						sLine  = "--,";
					}
					else
					{
						sLine  = "OK,";
					}
				}
				sLine += DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss(fff)");
				if(strCommand!=null && strCommand.Length>0)
				{
					sLine = sLine + "," + strCommand;
				}
				if(strMessage!=null && strMessage.Length>0)
				{
					sLine = sLine + string.Format(",{0}",strMessage);
				}
				if(strError!=null && strError.Length>0)
				{
					sLine += string.Format(",{0}",strError);
				}
				// The file is opened in append mode and closed for each line, so lines survive a
				// crash and several objects may append to their own files.
				using(StreamWriter sw = new StreamWriter(m_logFile, true))
				{
					// Line breaks inside messages are turned into spaces so each call yields
					// exactly one log line.
					sw.WriteLine(sLine.Replace("\n", " ").Replace("\r", " "));
					sw.Flush();
					sw.Close();
				}
			}
			catch
			{
				// A single write failure turns logging off for the rest of the object's life
				// instead of failing the PDF call.
				m_logFile = null;
			}
		}
	}
}
