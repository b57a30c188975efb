/*
 * Keeps a hidden, idle-priority window that loads a control assembly from the application folder
 * and rebuilds an instance of one of its classes every fifteen minutes. Main starts the window
 * only when no arguments are given and no other copy of the same executable is running; a single
 * "kill" argument instead ends the running copy. The constructor loads the assembly, then creates
 * the first control, then starts the timer whose ticks replace it. That order matters because each
 * reload creates the control from the loaded assembly field.
 */
using System;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;

namespace RallaLia.PKM.StartupBooster
{
	/// <summary>
	/// Summary description for StartupBooster.
	/// </summary>
	public class StartupBooster : System.Windows.Forms.Form
	{
		private const Int32 MillisecondsPerMinute = 60 * 1000;
		
		private System.Windows.Forms.UserControl m_Mobilizer;
		
		private System.Reflection.Assembly m_MobilizerDllAssembly;
		
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Timer m_RefreshTimer = new Timer();
		
		public StartupBooster()
		{
			InitializeComponent();
			LoadMobilizerDll();
			ReloadMobilizer();
			SetupRefreshTimer();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main( string[] args  )
		{
			Process prior = GetPriorProcess();

			// Any other combination, such as "kill" with no running copy, exits without doing
			// anything.
			if (args.GetLength(0) == 0 && prior == null)
			{
				Process current = Process.GetCurrentProcess();
				current.PriorityClass = System.Diagnostics.ProcessPriorityClass.Idle;

				try
				{
					Application.Run(new StartupBooster());
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
				}
			}
			else if (args.GetLength(0) == 1 && args[0].ToLower().Equals("kill") && prior != null)
			{
				prior.Kill();
			}
		}

		/// <summary>
		///  Returns the one running process that is prior to the current one
		/// </summary>
		static Process GetPriorProcess()
		{
			// Find process by Name
			Process current = Process.GetCurrentProcess();
			Process[] processes = Process.GetProcessesByName(current.ProcessName);
			
			// The first match other than this process is returned; a process with the same name
			// but a different executable path is not counted.
			foreach(Process reference in processes)
				if ((reference.Id != current.Id) && (reference.MainModule.FileName == current.MainModule.FileName))
					return( reference );
			return( null );	
		}

		private void InitializeComponent()
		{
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(288, 118);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "StartupBooster";
			this.Opacity = 0;
			this.Text = "StartupBooster";
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.StartupBooster_Paint);

		}

		private void StartupBooster_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			// With opacity zero the form is never seen, and hiding it on paint takes it off screen
			// while the message loop, and so the timer, keeps running.
			if (Visible)
				Hide();
		}

		private void OnReloadMobilizer(object sender, EventArgs e)
		{
			ReloadMobilizer();
		}

		private void ReloadMobilizer()
		{
			// The old control is removed and disposed before a new one is made, so the form holds
			// at most one instance.
			if (m_Mobilizer != null)
			{
				Controls.Remove(m_Mobilizer);
				m_Mobilizer.Dispose();
				m_Mobilizer = null;
			}

			try
			{
				// CreateInstance uses the parameterless constructor; a type that is not a
				// UserControl gives null, and the property sets below then throw.
				m_Mobilizer = m_MobilizerDllAssembly.CreateInstance(MobilizerClassName) as UserControl;
			}
			catch (Exception)
			{
				throw;
			}

			this.SuspendLayout();
			// 
			// m_Mobilizer
			// 
			this.m_Mobilizer.AccessibleName = "Mobilizer";
			this.m_Mobilizer.Dock = System.Windows.Forms.DockStyle.None;
			this.m_Mobilizer.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, 
				System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.m_Mobilizer.Location = new System.Drawing.Point(0, 0);
			this.m_Mobilizer.Name = "m_Mobilizer";
			this.m_Mobilizer.Size = new System.Drawing.Size(584, 491);
			this.m_Mobilizer.TabIndex = 0;

			this.Controls.Add(m_Mobilizer);
			this.ResumeLayout(false);
			// Collecting and waiting for finalizers right after the swap reclaims the disposed
			// control now rather than at some later collection.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		private void LoadMobilizerDll()
		{
			string mobilizerDllFile = Path.Combine(Application.StartupPath, MobilizerDllName);

			try
			{
				m_MobilizerDllAssembly = Assembly.LoadFrom(mobilizerDllFile);
			}
			catch (Exception)
			{
				throw;
			}
		}

		private void SetupRefreshTimer()
		{
			// 15 × 60,000 gives an interval of 900,000 ms.
			m_RefreshTimer.Interval = MinutesPerRefresh * MillisecondsPerMinute;
			m_RefreshTimer.Tick += new System.EventHandler(OnReloadMobilizer);
			m_RefreshTimer.Enabled = true;
		}

		private static readonly string MobilizerDllName = "RallaLia.PKM.Mobilizer.dll";
		private static readonly string MobilizerClassName = "RallaLia.PKM.Mobilizer.Mobilizer";
		private static readonly Int32 MinutesPerRefresh = 15;

	}
}
