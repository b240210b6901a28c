/*
 * Drives a real MainForm against a throwaway Regnessem folder in the temp directory, which holds a
 * stub nsmsgs.exe copied from the build output. SetUp builds that folder, makes it the current
 * directory and starts a timer that answers modal dialogs. TearDown disposes the form, kills
 * nsmsgs processes and deletes the folder. Each test writes an ini with Ini, calls Start, then
 * reads private fields by reflection and clicks menu items. A modal dialog runs its own message
 * loop on the test thread, so AnswerDialogs ticks inside it, consumes replies queued by Answer and
 * records each dialog's title.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace RegneRedo
{
	/// <summary>
	/// RegneRedo の各機能を、本物の MainForm を通して試します。
	/// </summary>
	[TestFixture]
	public class MainFormTest
	{
		/// <summary>
		/// Working directory to restore in TearDown before the temp folder is deleted.
		/// </summary>
		private string home;
		private string dir;
		private string regne;
		private MainForm form;
		/// <summary>
		/// Title of every modal dialog, in the order seen; tests assert on the count and on
		/// specific titles.
		/// </summary>
		private List<string> dialogs;
		private Queue<object> replies;
		private System.Windows.Forms.Timer answering;

		[SetUp]
		public void SetUp()
		{
			home = Directory.GetCurrentDirectory();
			// A GUID-named folder keeps each test's files apart from other runs.
			dir = Path.Combine(Path.GetTempPath(), "RegneRedoTest" + Guid.NewGuid().ToString("N"));
			regne = Path.Combine(dir, "Regnessem");
			Directory.CreateDirectory(Path.Combine(regne, "Plugins/RestoreMsg"));
			File.Copy(AppDomain.CurrentDomain.BaseDirectory + "../stubs/Regnessem/nsmsgs.exe", Path.Combine(regne, "nsmsgs.exe"));
			// Tests read RegneRedo.ini and RegneRedo.log by relative path, so the form's files are
			// expected in this folder.
			Directory.SetCurrentDirectory(dir);
			// Tests start with alive=0; the watch test expects no restart until Alive(1).
			Alive(0);
			dialogs = new List<string>();
			replies = new Queue<object>();
			answering = new System.Windows.Forms.Timer();
			answering.Interval = 100;
			answering.Tick += AnswerDialogs;
			answering.Start();
		}

		[TearDown]
		public void TearDown()
		{
			answering.Dispose();
			form.Dispose();
			// A running nsmsgs.exe would keep its file locked, and Directory.Delete would fail.
			foreach (Process process in Process.GetProcessesByName("nsmsgs"))
			{
				process.Kill();
				process.WaitForExit();
			}
			Directory.SetCurrentDirectory(home);
			Directory.Delete(dir, true);
		}

		private void Alive(int alive)
		{
			File.WriteAllText(regne + "/Plugins/RestoreMsg/RestoreMsg.ini", "[restore message]\nalive=" + alive + "\n");
		}

		private void Ini(string lines)
		{
			// RegnePath always points at the temp Regnessem folder; extra settings follow, e.g.
			// "X=130\nY=70\n".
			File.WriteAllText("RegneRedo.ini", "[RegneRedo]\nRegnePath=" + regne + "\n" + lines);
		}

		private void Start()
		{
			form = new MainForm();
			form.Show();
		}

		private object Field(string name)
		{
			return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private MenuItem Menu(string name)
		{
			return (MenuItem)Field(name);
		}

		private void Call(string name, EventArgs e)
		{
			// Looks up the protected Form handler by the exact runtime type of e, e.g.
			// OnKeyDown(KeyEventArgs). The call dispatches virtually to MainForm's override, as if
			// Windows had delivered the event.
			typeof(Form).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { e.GetType() }, null).Invoke(form, new object[] { e });
		}

		/// 開いたモーダル ダイアログに順に答えます: DialogResult はそのまま、文字列はフォルダを選んで OK、尽きたら Cancel。
		private void AnswerDialogs(object sender, EventArgs e)
		{
			// The list is copied because closing a dialog changes OpenForms during the loop.
			foreach (Form dialog in new ArrayList(Application.OpenForms))
			{
				if (! dialog.Modal) continue;
				dialogs.Add(dialog.Text);
				// With the queue empty, Cancel closes an unexpected dialog and the test carries
				// on.
				object reply = replies.Count > 0 ? replies.Dequeue() : DialogResult.Cancel;
				if (reply is string)
				{
					// A string reply means this form belongs to a FolderBrowserDialog, reached
					// through its private owner field. The path is set there, and the accept
					// button is clicked as a user would.
					FieldInfo owner = dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
					((FolderBrowserDialog)owner.GetValue(dialog)).SelectedPath = (string)reply;
					((IButtonControl)dialog.AcceptButton).PerformClick();
				}
				else
				{
					// Setting DialogResult on a modal form closes it and makes ShowDialog return
					// that value.
					dialog.DialogResult = (DialogResult)reply;
				}
			}
		}

		private void Answer(params object[] answers)
		{
			foreach (object answer in answers) replies.Enqueue(answer);
		}

		/// done が真になるまで、最長 ms ミリ秒メッセージを処理しながら待ちます。
		private bool Wait(Func<bool> done, int ms)
		{
			// Polls every 50 ms and pumps messages so the form's timer and the dialog answerer run
			// on this thread.
			for (DateTime end = DateTime.Now.AddMilliseconds(ms); ! done() && DateTime.Now < end; Thread.Sleep(50))
			{
				Application.DoEvents();
			}
			// Checks once more after the loop, so a condition met at the deadline still counts.
			return done();
		}

		private bool Running()
		{
			return Process.GetProcessesByName("nsmsgs").Length > 0;
		}

		private string LastLog()
		{
			string[] lines = File.ReadAllLines("RegneRedo.log");
			return lines[lines.Length - 1];
		}

		[Test]
		public void StartRestoresSettingsAndWatches()
		{
			Ini("X=130\nY=70\nTaskTray=true\n");
			File.WriteAllText("RegneRedo.log", "");
			Start();
			Assert.AreEqual(new Point(130, 70), form.Location);
			// Size is expected to be 50x22 whatever the ini holds.
			Assert.AreEqual(new Size(50, 22), form.Size);
			Assert.IsTrue(Menu("mnuTasktray").Checked);
			Assert.IsTrue(((NotifyIcon)Field("notifyIcon")).Visible);
			Assert.IsTrue(Menu("mnuOpenLog").Enabled);
			Assert.IsTrue(((System.Windows.Forms.Timer)Field("timer")).Enabled);
		}

		[Test]
		public void StartWithoutRegnessemAsksForTheFolder()
		{
			File.Delete(regne + "/nsmsgs.exe");
			Ini("");
			Start();
			// Both dialogs are cancelled by default; the second is the not-an-install-folder
			// message.
			Assert.AreEqual(2, dialogs.Count);
			Assert.AreEqual("インストールフォルダではありません。", dialogs[1]);
			Assert.IsFalse(((System.Windows.Forms.Timer)Field("timer")).Enabled);
		}

		[Test]
		public void WatchRestartsRegnessemOnlyWhenItDied()
		{
			Ini("");
			Start();
			// With alive=0, no nsmsgs should appear within 6 seconds.
			Assert.IsFalse(Wait(Running, 6000));
			Assert.IsTrue(Menu("mnuExecRegne").Enabled);

			Alive(1);
			Assert.IsTrue(Wait(Running, 8000));
			StringAssert.EndsWith("exec\tauto", LastLog());
			Assert.IsTrue(Wait(delegate { return ! Menu("mnuExecRegne").Enabled; }, 3000));
		}

		[Test]
		public void PausedWatchDoesNotRestart()
		{
			Ini("");
			Start();
			Menu("mnuChkWatch").PerformClick();
			Assert.IsTrue(Menu("mnuChkWatch").Checked);
			Alive(1);
			Assert.IsFalse(Wait(Running, 7000));
		}

		[Test]
		public void StartNowStartsRegnessemAndLogs()
		{
			Ini("");
			Start();
			Assert.IsFalse(Menu("mnuOpenLog").Enabled);
			Assert.IsTrue(Wait(delegate { return Menu("mnuExecRegne").Enabled; }, 3000));
			Menu("mnuExecRegne").PerformClick();
			Assert.IsTrue(Wait(Running, 3000));
			StringAssert.EndsWith("\texec", LastLog());
			Assert.IsTrue(Menu("mnuOpenLog").Enabled);
		}

		[Test]
		public void SetPathSavesOnlyAnInstallFolder()
		{
			Ini("");
			Start();
			// Moving the exe makes the new folder the only valid install folder.
			string other = regne + "2";
			Directory.CreateDirectory(other + "/Plugins/RestoreMsg");
			File.Move(regne + "/nsmsgs.exe", other + "/nsmsgs.exe");
			Answer(other);
			Menu("mnuSetPath").PerformClick();
			StringAssert.Contains("RegnePath=" + other + "\n", File.ReadAllText("RegneRedo.ini"));

			// Picking regne, which now lacks nsmsgs.exe, shows the error (dialogs[2]); Yes reopens
			// the browser, and No after the second pick gives up, leaving the saved path
			// unchanged.
			Answer(regne, DialogResult.Yes, regne, DialogResult.No);
			Menu("mnuSetPath").PerformClick();
			Assert.AreEqual("インストールフォルダではありません。", dialogs[2]);
			Assert.AreEqual(5, dialogs.Count);
			StringAssert.Contains("RegnePath=" + other + "\n", File.ReadAllText("RegneRedo.ini"));
			Assert.IsTrue(((System.Windows.Forms.Timer)Field("timer")).Enabled);
		}

		[Test]
		public void TasktrayTogglesAndIsSavedOnExit()
		{
			Ini("");
			Start();
			NotifyIcon icon = (NotifyIcon)Field("notifyIcon");
			Menu("mnuTasktray").PerformClick();
			Assert.IsTrue(Menu("mnuTasktray").Checked && icon.Visible);
			Menu("mnuTasktray").PerformClick();
			Assert.IsFalse(Menu("mnuTasktray").Checked || icon.Visible);
			// The third click leaves the tray option on, so Exit must save TaskTray=true.
			Menu("mnuTasktray").PerformClick();
			Menu("mnuExit").PerformClick();
			StringAssert.Contains("TaskTray=true", File.ReadAllText("RegneRedo.ini"));
		}

		[Test]
		public void OpenLogWithoutLogWarnsAndDisables()
		{
			Ini("");
			File.WriteAllText("RegneRedo.log", "");
			Start();
			File.Delete("RegneRedo.log");
			Menu("mnuOpenLog").PerformClick();
			Assert.AreEqual(new string[] { "ログファイル オープンエラー" }, dialogs.ToArray());
			Assert.IsFalse(Menu("mnuOpenLog").Enabled);
		}

		[Test]
		public void OpenPathWithoutFolderWarnsAndDisables()
		{
			// With no ini written, startup dialogs plus the Open Path warning make three.
			Start();
			Menu("mnuOpenPath").PerformClick();
			Assert.AreEqual(3, dialogs.Count);
			Assert.IsFalse(Menu("mnuOpenPath").Enabled);

			Answer(regne);
			Menu("mnuSetPath").PerformClick();
			Assert.IsTrue(Menu("mnuOpenPath").Enabled);
			Directory.Delete(regne, true);
			Menu("mnuOpenPath").PerformClick();
			Assert.AreEqual(5, dialogs.Count);
			Assert.IsFalse(Menu("mnuOpenPath").Enabled);
		}

		[Test]
		public void KeysAndDragMoveTheWindow()
		{
			Ini("X=100\nY=100\n");
			Start();
			// Each axis gets one Ctrl step forward and one plain step back; the net +4 means the
			// Ctrl and plain steps differ by 4 pixels.
			Call("OnKeyDown", new KeyEventArgs(Keys.NumPad6 | Keys.Control));
			Call("OnKeyDown", new KeyEventArgs(Keys.NumPad4));
			Call("OnKeyDown", new KeyEventArgs(Keys.NumPad2 | Keys.Control));
			Call("OnKeyDown", new KeyEventArgs(Keys.NumPad8));
			Assert.AreEqual(new Point(104, 104), form.Location);

			// Dragging from (10,10) to (30,25) shifts by (20,15): (104,104) becomes (124,119).
			Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
			Call("OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 30, 25, 0));
			Call("OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
			Assert.AreEqual(new Point(124, 119), form.Location);
		}

		[Test]
		public void DoubleClickShowsVersion()
		{
			Ini("");
			Start();
			Call("OnDoubleClick", EventArgs.Empty);
			Assert.AreEqual(new string[] { "infomation" }, dialogs.ToArray());
		}

		[Test]
		public void ExitSavesPlaceAndNextStartRestoresIt()
		{
			Ini("");
			Start();
			form.Location = new Point(150, 60);
			Menu("mnuExit").PerformClick();
			// A fresh form reads the ini written on exit, so the saved place returns and the tray
			// option stays off.
			Start();
			Assert.AreEqual(new Point(150, 60), form.Location);
			Assert.IsFalse(Menu("mnuTasktray").Checked);
		}
	}
}
