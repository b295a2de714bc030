/*
 * Runs a multi-threaded import from an old quarantine database. Start opens the chosen .mdb
 * through the connection ReadQuarDB supplies, reads every itemidshort in ascending order, and
 * starts four background ReadAddElem workers on the shared connection. Workers draw ids one at a
 * time through getNextId and report each item through printOutput. A 200 ms timer notices when
 * every worker has ended, closes the connection and returns the window to Ready.
 */
using System;
using System.Collections;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace QssImport
{
	/// <summary>
	/// The import window: the user picks the old quarantine's quarmdat.mdb and its raw-data folder
	/// and presses Start, Pause or Stop. The workers (ReadAddElem) share the window's connection,
	/// ask it for the next itemidshort and hand it one row per item read.
	/// </summary>
	public class ImportWindow : Form
	{
		/// <summary>
		/// These delegates let the workers call the window's nextId and print through the public
		/// fields below.
		/// </summary>
		public delegate int GetNextIdHandler();
		public delegate void PrintOutputHandler(int recNo, object senderEmail, object addrTo, object deliveryTime, object subject, string result, object rawFile);

		private const int WORKERS = 4;

		public GetNextIdHandler getNextId;
		public PrintOutputHandler printOutput;

		private TextBox mdbFile;
		private TextBox rawDir;
		private Button startButton;
		private Button pauseButton;
		private Button stopButton;
		private ListView output;
		private Label status;
		private System.Windows.Forms.Timer watch;

		private ProgState state = ProgState.Stopped;
		private OleDbConnection conn;
		/// <summary>
		/// ids holds every item id in ascending order, and next is the index of the one getNextId
		/// hands out next; both are reset on each Start.
		/// </summary>
		private ArrayList ids = new ArrayList();
		private int next;
		private ArrayList workers = new ArrayList();
		private int okCount, duplicateCount, failCount;

		public ImportWindow()
		{
			getNextId = new GetNextIdHandler(nextId);
			printOutput = new PrintOutputHandler(print);

			Text = "Quarantine import";
			Width = 900;
			Height = 500;

			mdbFile = pathRow("Quarantine database:", 10, new EventHandler(mdbBrowse_Click));
			mdbFile.Text = "quarmdat.mdb";
			rawDir = pathRow("Raw data folder:", 40, new EventHandler(rawBrowse_Click));

			startButton = new Button();
			startButton.Text = "Start";
			startButton.SetBounds(150, 70, 90, 26);
			startButton.Click += new EventHandler(startButton_Click);
			pauseButton = new Button();
			pauseButton.Text = "Pause";
			pauseButton.SetBounds(250, 70, 90, 26);
			pauseButton.Click += new EventHandler(pauseButton_Click);
			stopButton = new Button();
			stopButton.Text = "Stop";
			stopButton.SetBounds(350, 70, 90, 26);
			stopButton.Click += new EventHandler(stopButton_Click);

			output = new ListView();
			output.View = View.Details;
			output.FullRowSelect = true;
			output.SetBounds(8, 104, 872, 326);
			output.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			output.Columns.Add("Record", 60, HorizontalAlignment.Right);
			output.Columns.Add("Sender", 150, HorizontalAlignment.Left);
			output.Columns.Add("Recipient", 150, HorizontalAlignment.Left);
			output.Columns.Add("Delivery time", 130, HorizontalAlignment.Left);
			output.Columns.Add("Subject", 170, HorizontalAlignment.Left);
			output.Columns.Add("Result", 80, HorizontalAlignment.Left);
			output.Columns.Add("Raw file", 120, HorizontalAlignment.Left);

			status = new Label();
			status.SetBounds(8, 438, 872, 20);
			status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

			watch = new System.Windows.Forms.Timer();
			watch.Interval = 200;
			watch.Tick += new EventHandler(watch_Tick);

			Controls.AddRange(new Control[] { startButton, pauseButton, stopButton, output, status });
			showState();
		}

		// A label, a text box for a path and its Browse button on one line.
		private TextBox pathRow(string text, int top, EventHandler browse)
		{
			Label label = new Label();
			label.Text = text;
			label.SetBounds(8, top + 2, 140, 20);
			TextBox path = new TextBox();
			path.SetBounds(150, top, 620, 20);
			path.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			Button button = new Button();
			button.Text = "Browse...";
			button.SetBounds(780, top - 2, 100, 24);
			button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			button.Click += browse;
			Controls.AddRange(new Control[] { label, path, button });
			return path;
		}

		private void mdbBrowse_Click(object sender, EventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = "Quarantine database (*.mdb)|*.mdb|All files (*.*)|*.*";
			dlg.FileName = mdbFile.Text;
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				mdbFile.Text = dlg.FileName;
			}
		}

		private void rawBrowse_Click(object sender, EventArgs e)
		{
			FolderBrowserDialog dlg = new FolderBrowserDialog();
			dlg.SelectedPath = rawDir.Text;
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				rawDir.Text = dlg.SelectedPath;
			}
		}

		private void startButton_Click(object sender, EventArgs e)
		{
			// From Paused, Start only resumes: a call waiting in nextId's pause loop returns, and
			// no new threads start.
			if (state == ProgState.Paused)
			{
				state = ProgState.Start;
				showState();
				return;
			}
			// While workers from a run remain, Start starts nothing new.
			if (workers.Count > 0)
			{
				return;
			}

			// ReadAddElem puts the raw file's name right after the folder
			string raw = rawDir.Text;
			if (!raw.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				raw += Path.DirectorySeparatorChar;
			}

			try
			{
				conn = new ReadQuarDB().connection;
				// The builder keeps every key of the supplied connection string, such as the
				// provider, and swaps only Data Source for the chosen file.
				DbConnectionStringBuilder jet = new DbConnectionStringBuilder();
				jet.ConnectionString = conn.ConnectionString;
				jet["Data Source"] = mdbFile.Text;
				conn.ConnectionString = jet.ConnectionString;
				conn.Open();

				OleDbCommand select = new OleDbCommand();
				select.CommandText = "SELECT itemidshort FROM quaritemprops ORDER BY itemidshort";
				select.Connection = conn;
				OleDbDataReader reader = select.ExecuteReader();
				ids.Clear();
				while (reader.Read())
				{
					ids.Add(reader.GetInt32(0));
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("ImportWindow: " + ex, "QssImport");
				// On any failure no worker starts, and the status line shows the message instead
				// of the counts.
				if (conn != null)
				{
					conn.Close();
				}
				status.Text = "The quarantine database does not open: " + ex.Message;
				return;
			}

			// The cursor and counters are reset only after the ids have loaded, so a failed Start
			// leaves the previous run's output on screen.
			next = 0;
			okCount = duplicateCount = failCount = 0;
			output.Items.Clear();
			state = ProgState.Start;
			for (int i = 0; i < WORKERS; i++)
			{
				Thread worker = new Thread(new ThreadStart(new ReadAddElem(conn, this, raw).work));
				// Background threads do not keep the process alive once the window's thread ends.
				worker.IsBackground = true;
				workers.Add(worker);
				worker.Start();
			}
			watch.Start();
			showState();
		}

		private void pauseButton_Click(object sender, EventArgs e)
		{
			if (state == ProgState.Start)
			{
				state = ProgState.Paused;
				showState();
			}
		}

		private void stopButton_Click(object sender, EventArgs e)
		{
			// Stop only sets the state; nextId then returns 0 to each worker's next call, and the
			// timer finishes the run once all threads have ended.
			state = ProgState.Stopped;
			showState();
		}

		// Runs on the window's thread (the workers call it through Invoke). While paused it keeps
		// the window answering until Start or Stop is pressed.
		private int nextId()
		{
			while (state == ProgState.Paused)
			{
				Application.DoEvents();
				Thread.Sleep(50);
			}
			// 0 is the end value, returned once stopped or after the last id: with 3 ids, the
			// fourth call and every one after it get 0.
			if (state == ProgState.Stopped || next >= ids.Count)
			{
				return 0;
			}
			return (int)ids[next++];
		}

		private void print(int recNo, object senderEmail, object addrTo, object deliveryTime, object subject, string result, object rawFile)
		{
			// The first column is the record number; Convert.ToString turns null or DBNull values
			// into empty text.
			ListViewItem row = new ListViewItem(recNo.ToString());
			row.SubItems.Add(Convert.ToString(senderEmail));
			row.SubItems.Add(Convert.ToString(addrTo));
			row.SubItems.Add(Convert.ToString(deliveryTime));
			row.SubItems.Add(Convert.ToString(subject));
			row.SubItems.Add(result);
			row.SubItems.Add(Convert.ToString(rawFile));
			output.Items.Add(row);
			// Any result other than the exact strings OK or DUPLICATE counts as a failure.
			if (result == "OK")
			{
				okCount++;
			}
			else if (result == "DUPLICATE")
			{
				duplicateCount++;
			}
			else
			{
				failCount++;
			}
			showState();
		}

		// Ends the run once every worker has returned.
		private void watch_Tick(object sender, EventArgs e)
		{
			foreach (Thread worker in workers)
			{
				if (worker.IsAlive)
				{
					return;
				}
			}
			watch.Stop();
			workers.Clear();
			// The connection is closed only here, once no worker thread is still alive to use it.
			conn.Close();
			state = ProgState.Stopped;
			showState();
		}

		private void showState()
		{
			// With workers still running, Stopped shows as Stopping until the timer sees them all
			// end; with none, the text is Ready whatever the state.
			string what = workers.Count == 0 ? "Ready" : (state == ProgState.Paused ? "Paused" : (state == ProgState.Stopped ? "Stopping" : "Importing"));
			status.Text = what + ": " + output.Items.Count + " of " + ids.Count + " items read; OK " + okCount + ", DUPLICATE " + duplicateCount + ", FAIL " + failCount;
			// Start is offered to begin a run or to resume a pause, Pause only while importing,
			// and Stop while a run is not yet stopping.
			startButton.Enabled = workers.Count == 0 || state == ProgState.Paused;
			pauseButton.Enabled = workers.Count > 0 && state == ProgState.Start;
			stopButton.Enabled = workers.Count > 0 && state != ProgState.Stopped;
		}

		// The workers call the window until they end: let them finish their item first.
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			state = ProgState.Stopped;
			// Calling watch_Tick directly clears workers once every thread has ended, which is
			// what ends this loop; with no run it ends at once.
			while (workers.Count > 0)
			{
				Application.DoEvents();
				watch_Tick(this, EventArgs.Empty);
				Thread.Sleep(20);
			}
			base.OnClosing(e);
		}
	}
}
