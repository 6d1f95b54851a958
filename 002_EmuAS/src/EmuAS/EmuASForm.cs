using System;
using System.Threading;
using System.Windows.Forms;

namespace EmuAS
{
	/// <summary>
	/// The start of the tool: a window that lists the emulators and connects the chosen one to
	/// ActiveSync.
	/// </summary>
	internal class EmuASForm : Form
	{
		private const string CAPTION = "Connect Emulator using ActiveSync";
		/// <summary>
		/// How long ActiveSync may take to connect once it is started on the emulator.
		/// </summary>
		private const int ACTIVESYNC_TIMEOUT = 60000;

		private EmuASCfg	m_cfg;
		private ComboBox	m_cbDevices = new ComboBox();
		private Button		m_btnConnect = new Button();
		private Label		m_lblState = new Label();
		private System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();

		public EmuASForm(EmuASCfg cfg, string[] devices)
		{
			m_cfg = cfg;
			Text = CAPTION;
			ClientSize = new System.Drawing.Size(300, 100);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			m_cbDevices.DropDownStyle = ComboBoxStyle.DropDownList;
			m_cbDevices.SetBounds(12, 12, 276, 21);
			m_cbDevices.Items.AddRange(devices);
			m_cbDevices.SelectedIndex = 0;

			m_btnConnect.Text = "Connect";
			m_btnConnect.SetBounds(12, 42, 80, 24);
			m_btnConnect.Click += new EventHandler(OnConnect);

			m_lblState.SetBounds(12, 74, 276, 20);

			m_timer.Interval = 200;
			m_timer.Tick += new EventHandler(OnTimer);

			Controls.AddRange(new Control[] {m_cbDevices, m_btnConnect, m_lblState});
		}

		/// <summary>
		/// The connect job: configures the emulator, then waits for ActiveSync only when that
		/// succeeded, and always cleans up. Returns the message for the user.
		/// </summary>
		public static string ConnectEmulator(EmuASCfg cfg, string deviceName, int timeout)
		{
			string msg;
			if (!cfg.Config(deviceName))
				msg = cfg.ErrorMsg();
			else if (RapiProvider.ActiveSyncConnected(timeout))
				msg = "The emulator is connected using ActiveSync.";
			else
				msg = "ActiveSync did not connect in time.";

			cfg.ConfigCleanup();
			return msg;
		}

		private void OnConnect(object sender, EventArgs e)
		{
			string deviceName = m_cbDevices.Text;
			m_btnConnect.Enabled = false;
			m_timer.Start();

			new Thread(delegate()
			{
				string msg = ConnectEmulator(m_cfg, deviceName, ACTIVESYNC_TIMEOUT);
				BeginInvoke((MethodInvoker)delegate
				{
					m_timer.Stop();
					MessageBox.Show(this, msg, CAPTION);
					Close();
				});
			}).Start();
		}

		private void OnTimer(object sender, EventArgs e)
		{
			m_lblState.Text = m_cfg.State;
		}

		/// <summary>
		/// "/debug" writes EmuAs.log in the temp folder.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			EmuASCfg cfg = new EmuASCfg();
			if (args.Length > 0 && args[0].ToLower() == "/debug")
				cfg.SetDebug(true);

			if (!cfg.RequiredActiveSyncInstalled())
			{
				MessageBox.Show("ActiveSync 3.7 or later is required.", CAPTION);
				return;
			}
			if (!cfg.Init())
			{
				MessageBox.Show("The provisioning files could not be created in the temp folder.", CAPTION);
				return;
			}

			ConnectHelper helper = new ConnectHelper();
			string[] devices = helper.GetAllDevices();
			helper.Dispose();
			if (null == devices)
			{
				MessageBox.Show("No emulator was found.", CAPTION);
				return;
			}

			Application.Run(new EmuASForm(cfg, devices));
		}
	}
}
