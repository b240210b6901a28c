/*
 * Shows a tiny borderless window, with an optional tray icon, that watches for a target program
 * and relaunches it. A one-second timer checks whether a process named like EXE_NAME is running.
 * When it is absent and the target's own INI has its alive flag set to 1, the timer starts the
 * executable after a few ticks and logs the launch. The install folder, window position and tray
 * choice are kept in RegneRedo.ini in the working directory, read in MainForm_Load and written in
 * MainForm_Closed. The timer runs only after RegnePath has been validated, either from that INI or
 * through GetRegnePath.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RegneRedo
{
	public partial class MainForm : System.Windows.Forms.Form
	{
		//設定
		private string EXE_NAME = "nsmsgs.exe";					//RegneのEXE名
		/// <summary>
		/// A chosen folder must contain INI_DIR to be accepted, and timer_Tick reads its alive flag
		/// from INI_PATH appended to RegnePath.
		/// </summary>
		private string INI_DIR = @"\Plugins\RestoreMsg";		//RegneのIni格納サブフォルダ名
		private string INI_PATH = @"\Plugins\RestoreMsg\RestoreMsg.ini";	//RegneのIniパス
		private string APP_NAME = "RegneRedo";					//自分のiniセッション名

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timer;
		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.MenuItem mnuExecRegne;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem mnuChkWatch;
		private System.Windows.Forms.MenuItem mnuExit;
		private System.Windows.Forms.MenuItem mnuSetPath;
		private System.Windows.Forms.MenuItem menuItem5;

		[DllImport("kernel32.dll")]
		private static extern uint GetPrivateProfileString (
			string lpApplicationName,
			string lpEntryName,
			string lpDefault,
			StringBuilder lpReturnedString,
			uint nSize,
			string lpFileName);
		[DllImport("kernel32.dll")]
		public static extern uint GetPrivateProfileInt (
			string lpAppName,
			string lpKeyName,
			int    nDefault,
			string lpFileName
			);
		[DllImport("kernel32.dll")]
		private static extern uint WritePrivateProfileString (
			string lpApplicationName,
			string lpEntryName,
			string lpEntryString,
			string lpFileName);

		/// <summary>
		/// Every assignment enables mnuOpenPath, including the empty string set in the constructor;
		/// mnuOpenPath_Click itself rejects an empty or missing folder.
		/// </summary>
		private string RegnePath
		{
			get 
			{
				return regnePath; 
			}
			set 
			{
				regnePath = value;
				mnuOpenPath.Enabled = true;
			}
		}

		private string regnePath;
		private string myini;
		private string mylog;

		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.Windows.Forms.MenuItem mnuTasktray;
		private System.Windows.Forms.MenuItem mnuOpenLog;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.ToolTip toolTip;
		private System.Windows.Forms.MenuItem mnuOpenPath;

		private bool mouseDown = false;
		private Point prePoint;
		/// <summary>
		/// Counts ticks for the restart delay; timer_Tick raises it, resets it and sets it negative
		/// after a launch.
		/// </summary>
		private int count = 0;

		public MainForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			RegnePath = "";

			// Both paths come from the working directory at construction, not from the
			// executable's folder.
			myini = Directory.GetCurrentDirectory() + @"\RegneRedo.ini";
			mylog = Directory.GetCurrentDirectory() + @"\RegneRedo.log";
		}

		/// <summary>
		/// 使用されているリソースをすべてクリーンアップします。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.mnuExecRegne = new System.Windows.Forms.MenuItem();
			this.mnuSetPath = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.mnuChkWatch = new System.Windows.Forms.MenuItem();
			this.mnuTasktray = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.mnuExit = new System.Windows.Forms.MenuItem();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.mnuOpenLog = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.mnuOpenPath = new System.Windows.Forms.MenuItem();
			// 
			// timer
			// 
			this.timer.Interval = 1000;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// contextMenu
			// 
			this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.mnuExecRegne,
																						this.mnuOpenPath,
																						this.mnuOpenLog,
																						this.menuItem3,
																						this.mnuSetPath,
																						this.menuItem2,
																						this.mnuChkWatch,
																						this.mnuTasktray,
																						this.menuItem5,
																						this.mnuExit});
			// 
			// mnuExecRegne
			// 
			this.mnuExecRegne.Enabled = false;
			this.mnuExecRegne.Index = 0;
			this.mnuExecRegne.Text = "今すぐ&Regnessemを起動";
			this.mnuExecRegne.Click += new System.EventHandler(this.mnuExecRegne_Click);
			// 
			// mnuSetPath
			// 
			this.mnuSetPath.Index = 4;
			this.mnuSetPath.Text = "インストール先を設定(&F)...";
			this.mnuSetPath.Click += new System.EventHandler(this.mnuSetPath_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 5;
			this.menuItem2.Text = "-";
			// 
			// mnuChkWatch
			// 
			this.mnuChkWatch.Index = 6;
			this.mnuChkWatch.Text = "監視を一時停止(&S)";
			this.mnuChkWatch.Click += new System.EventHandler(this.mnuChkWatch_Click);
			// 
			// mnuTasktray
			// 
			this.mnuTasktray.Index = 7;
			this.mnuTasktray.Text = "タスクトレイに表示(&T)";
			this.mnuTasktray.Click += new System.EventHandler(this.mnuTasktray_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 8;
			this.menuItem5.Text = "-";
			// 
			// mnuExit
			// 
			this.mnuExit.Index = 9;
			this.mnuExit.Text = "終了(&X)";
			this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenu = this.contextMenu;
			this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
			this.notifyIcon.Text = "RegneRedo";
			this.notifyIcon.MouseDown += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDown);
			// 
			// mnuOpenLog
			// 
			this.mnuOpenLog.Enabled = false;
			this.mnuOpenLog.Index = 2;
			this.mnuOpenLog.Text = "ログを開く(&L)";
			this.mnuOpenLog.Click += new System.EventHandler(this.mnuOpenLog_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 3;
			this.menuItem3.Text = "-";
			// 
			// mnuOpenPath
			// 
			this.mnuOpenPath.Enabled = false;
			this.mnuOpenPath.Index = 1;
			this.mnuOpenPath.Text = "インストール先を開く(&O)";
			this.mnuOpenPath.Click += new System.EventHandler(this.mnuOpenPath_Click);
			// 
			// MainForm
			// 
			this.AutoScale = false;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = new System.Drawing.Size(50, 41);
			this.ContextMenu = this.contextMenu;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.KeyPreview = true;
			this.Name = "MainForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Regne Redo";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseDown);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.DoubleClick += new System.EventHandler(this.MainForm_DoubleClick);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseUp);
			this.Closed += new System.EventHandler(this.MainForm_Closed);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseMove);

		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// GetProcessesByName includes this process, so a length above one means another copy
			// with the same name is running; the prompt's default button is No.
			if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
			{
				if ( MessageBox.Show("本プログラムは既に起動中です。\r\nそれでも起動しますか？",
					"既に起動しています", 
					MessageBoxButtons.YesNo, 
					MessageBoxIcon.Information,
					MessageBoxDefaultButton.Button2) == DialogResult.No) 
				{
					this.Close();
					Application.Exit(); 
					return;
				}
			}

			StringBuilder path, taskTray;
			try
			{
				path = new StringBuilder(1024);
				// A missing key yields the empty default, which fails the check below and leads to
				// the folder prompt.
				GetPrivateProfileString(APP_NAME, "RegnePath", "", path, (uint)path.Capacity, myini);

				RegnePath = path.ToString();

				// A folder is accepted only if it holds both EXE_NAME and the INI_DIR subfolder;
				// the exception just routes to the catch that clears the path.
				if (! ( File.Exists(RegnePath + @"\" + EXE_NAME) && 
					Directory.Exists(RegnePath + INI_DIR) ))
				{
					throw new Exception( RegnePath 
						+ @" に "
						+ EXE_NAME + @" と "
						+ INI_DIR + @" が見つかりません。");
				}
			} 
			catch
			{
				RegnePath = "";
			}
			
			try
			{
				// With no valid path the user is asked for one, and GetRegnePath starts the timer
				// on success; otherwise watching starts right away.
				if (RegnePath.Length == 0)
				{
					GetRegnePath();
				}
				else
				{
					timer.Enabled = true;
				}

				// とりあえず強引に
				this.Width = 50;
				this.Height = 22;

				// Stored X/Y keys override the position, and when they are missing the current Top
				// and Left serve as defaults; the size is forced just before this.
				this.Top = (int)GetPrivateProfileInt(APP_NAME, "Y", this.Top, myini);
				this.Left = (int)GetPrivateProfileInt(APP_NAME, "X", this.Left, myini);

				taskTray = new StringBuilder(1024);
				GetPrivateProfileString(APP_NAME, "TaskTray", "false", taskTray, 1024, myini);
				// The value is compared in lower case, so "True" or "TRUE" also shows the tray
				// icon.
				if (taskTray.ToString().ToLower() == "true")
				{
					mnuTasktray.Checked = true;
					notifyIcon.Visible = true;
				}

				if (File.Exists(mylog))
				{
					mnuOpenLog.Enabled = true;
				}
				else 
				{
					mnuOpenLog.Enabled = false;
				}
			} 
			catch 
			{
			}
		}

		private void MainForm_Closed(object sender, System.EventArgs e)
		{
			try
			{
				// Saved on close so MainForm_Load can restore the position and tray state at the
				// next start; any failure is ignored.
				WritePrivateProfileString(APP_NAME, "Y", this.Top.ToString(), myini);
				WritePrivateProfileString(APP_NAME, "X", this.Left.ToString(), myini);
				if (mnuTasktray.Checked)
				{
					WritePrivateProfileString(APP_NAME, "TaskTray", "true", myini);
				}
				else
				{
					WritePrivateProfileString(APP_NAME, "TaskTray", "false", myini);
				}
			} 
			catch
			{
			}
		}

		private void MainForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Numpad keys nudge the window by one pixel, or five with Ctrl held; KeyPreview lets
			// the form receive them.
			int step = 1;
			if (e.Control) step = 5;
			switch (e.KeyCode)
			{
				case Keys.NumPad4:	//Left
					this.Left -= step;
					break;
				case Keys.NumPad6:	//Right
					this.Left += step;
					break;
				case Keys.NumPad8:	//Up
					this.Top -= step;
					break;
				case Keys.NumPad2:	//Down
					this.Top += step;
					break;
			}
		}

		private void MainForm_DoubleClick(object sender, System.EventArgs e)
		{
			MessageBox.Show(this, 
						"Regne Redo  ver.0.0.2\r\n\r\nCopyright (C) 2006 author    ", 
						"infomation", 
						MessageBoxButtons.OK, 
						MessageBoxIcon.Information);
		}

		private void notifyIcon_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			this.Activate();
		}

		private void MainForm_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				Point newPoint = new Point(e.X, e.Y);
				// Screen coordinates are stored because the form moves under the cursor, so client
				// coordinates would give no stable reference.
				prePoint = ((Control)sender).PointToScreen(newPoint);
				mouseDown = true;
			}
		}

		private void MainForm_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (mouseDown)
			{
				Point newPoint = new Point(e.X, e.Y);
				newPoint = ((Control)sender).PointToScreen(newPoint);
				// Moves the form by the cursor's screen delta since the last event, e.g. from
				// (100,100) to (110,95) shifts it 10 right and 5 up; prePoint is then advanced so
				// deltas are not applied twice.
				this.Location = new Point(
					this.Left + newPoint.X - prePoint.X,
					this.Top + newPoint.Y - prePoint.Y);
				prePoint = newPoint;
			}
		}

		private void MainForm_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				Point newPoint = new Point(e.X, e.Y);
				newPoint = ((Control)sender).PointToScreen(newPoint);

				// Applies the final delta on release and ends the drag.
				this.Location = new Point(
					this.Left + newPoint.X - prePoint.X,
					this.Top + newPoint.Y - prePoint.Y);
				mouseDown = false;
			}
		}

		private void mnuExecRegne_Click(object sender, System.EventArgs e)
		{
			// The log entry is written only if Process.Start returns without throwing.
			ExecRegne();
			WriteLog("exec");
		}

		private void mnuSetPath_Click(object sender, System.EventArgs e)
		{
			GetRegnePath();
		}

		private void mnuExit_Click(object sender, System.EventArgs e)
		{
			this.Close();	
		}

		private void mnuChkWatch_Click(object sender, System.EventArgs e)
		{
			MenuItem mnu = (MenuItem)sender;
			// Checked means paused, and timer_Tick returns at once while it is set.
			mnu.Checked = ! mnu.Checked;
		}

		private void mnuTasktray_Click(object sender, System.EventArgs e)
		{
			MenuItem mnu = (MenuItem)sender;
			mnu.Checked = ! mnu.Checked;
			notifyIcon.Visible = mnu.Checked;
		}

		private void mnuOpenLog_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (! File.Exists(mylog))
				{
					throw new Exception("まだログは記録されていません。");
				}
				// Process.Start on a file path opens it with its associated application.
				System.Diagnostics.Process.Start(mylog);
			} 
			catch (Exception exp)
			{
				// Any failure disables the item until WriteLog finds the file again.
				mnuOpenLog.Enabled = false;
				MessageBox.Show(this, 
					exp.Message,
					"ログファイル オープンエラー",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
			}
		}

		private void mnuOpenPath_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (RegnePath.Length == 0)
				{
					throw new Exception("インストール先が設定されていません。");
				}
				else if (! Directory.Exists(RegnePath))
				{
					throw new Exception("インストール先として指定されたフォルダが見つかりません。");
				}

				System.Diagnostics.Process.Start(RegnePath);
			} 
			catch (Exception exp)
			{
				// The item stays disabled until RegnePath is assigned again.
				mnuOpenPath.Enabled = false;
				MessageBox.Show(this, 
					exp.Message,
					"ログファイル オープンエラー",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
			}
		}

		private void timer_Tick(object sender, System.EventArgs e)
		{
			try
			{
				if (mnuChkWatch.Checked) return;	// 監視一時停止

				// The process name is EXE_NAME without its extension, which is the form
				// GetProcessesByName matches.
				Process[] process = Process.GetProcessesByName("nsmsgs");
				if (process.Length == 0)
				{
					if (RegnePath.Length > 0) mnuExecRegne.Enabled = true;

					// A missing file or key gives 0, so no restart; with an empty RegnePath the
					// path read is INI_PATH alone.
					if (GetPrivateProfileInt("restore message", "alive", 0, RegnePath + INI_PATH) == 1)
					{
						// The restart happens when count reaches 4, the fourth qualifying tick,
						// about four seconds. Setting it to -5 then needs nine more qualifying
						// ticks before another try. count is left unchanged when alive is not 1
						// and cleared to 0 whenever the process is running.
						count++;
						if (count > 3)
						{
							ExecRegne();
							count = -5;
							WriteLog("exec\tauto");
						}
					}
				}
				else
				{
					mnuExecRegne.Enabled = false;
					count = 0;
				}
			} 
			catch {}
		}

		private void ExecRegne()
		{
			System.Diagnostics.Process.Start(RegnePath + @"\" + EXE_NAME);
		}

		private void GetRegnePath()
		{
			try
			{
				using (FolderBrowserDialog dialog = new FolderBrowserDialog())
				{
					// Stops the timer so no tick checks or launches while the dialog is open.
					timer.Enabled = false;

					// do { ・・・} while (ループが出来るbool)
					bool requesting;
					do
					{
						requesting = false;
						dialog.ShowNewFolderButton = false;
						dialog.Description = "Regnessem がインストールされているフォルダを指定してください。";

						// Preselects the current folder when it still exists.
						if (Directory.Exists(RegnePath))
						{
							dialog.SelectedPath = RegnePath;
						}

						dialog.ShowDialog(this);

						// Uses the same test as MainForm_Load; only a passing folder replaces
						// RegnePath and is saved to the INI.
						if ( File.Exists(dialog.SelectedPath + @"\" + EXE_NAME) && 
							Directory.Exists(dialog.SelectedPath + INI_DIR) )
						{
							RegnePath = dialog.SelectedPath;
							WritePrivateProfileString(APP_NAME, "RegnePath", RegnePath, myini);
						}
						else
						{
							if (MessageBox.Show(this, 
								"指定されたフォルダに " + EXE_NAME + " および " + INI_DIR + " フォルダが見つかりません。" + "\r\n" +
								"選択し直しますか？", 
								"インストールフォルダではありません。", 
								MessageBoxButtons.YesNo, 
								MessageBoxIcon.Warning,
								MessageBoxDefaultButton.Button1) == DialogResult.Yes) 
							{
								// Yes reopens the dialog; No leaves RegnePath as it was.
								requesting = true;
							}
						}
					} while (requesting);

					if (RegnePath.Length > 0) timer.Enabled = true;	// 選び直さなくても、前のインストール先で監視を続ける
				}
			} 
			catch {}
		}

		private void WriteLog(string eventText)
		{
			try
			{
				DateTime now = System.DateTime.Now;

				// Appends one line per launch in Shift_JIS, holding the timestamp, a tab and the
				// event text; the tooltip then shows the last launch time.
				using (StreamWriter writer = new StreamWriter(mylog, 
							true, // 追記
							System.Text.Encoding.GetEncoding("Shift_JIS")))
				{
					writer.WriteLine(now.ToString("yyyy/MM/dd hh:mm:ss\t") + eventText);
					writer.Close();
				}

				toolTip.SetToolTip(this, "Last Redo : " + now.ToString("yyyy/MM/dd hh:mm:ss"));
			} 
			catch {}

			// Runs outside the try, so the log menu item follows whether the file exists even if
			// writing failed.
			if (File.Exists(mylog))
			{
				mnuOpenLog.Enabled = true;
			}
			else 
			{
				mnuOpenLog.Enabled = false;
			}
		}
	}
}
