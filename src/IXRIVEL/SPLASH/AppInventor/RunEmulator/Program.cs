/*
 * Starts the Windows Forms app with visual styles, with fmMain as its main window.
 */
using System;
using System.Windows.Forms;

namespace IXRIVEL.SPLASH.AppInventor.RunEmulator
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new fmMain());
		}
	}
}
