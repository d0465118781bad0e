/*
 * Application entry point that enables visual styles and runs MainForm until it is closed.
 */
using System;
using System.Windows.Forms;

namespace FCOM_FW_Updater
{
	internal sealed class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
		}
	}
}
