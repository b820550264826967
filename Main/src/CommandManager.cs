/*
 * Turns a user command into an action. The host handles its own commands itself, through the
 * global controller and the saved settings: fullscreen, exit, always on top, music, updates,
 * about, graphics quality and the preferences toggle. Every other value, including Command_None
 * and the ids that widget controls pass in, goes to the widgets as a user command message along
 * with its int and string parameters. The preferences dialog calls Execute with its control ids,
 * so the enum values also serve as control ids. Opening and closing the preferences share one flag
 * that TogglePreferences flips.
 */
using System;
using XnaUtils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Forms;
using XnaRM;
using XnaSM;
using System.Diagnostics.Contracts;

namespace Main
{
	/// <summary>
	/// CommandManager                                                     #
	/// </summary>
	public static class CommandManager
	{
        /// <summary>
        /// Values count up from 0 in declaration order, and PrefsDlg uses them as control ids. Its
        /// OK_BUTTON id of 5 equals Command_ClosePrefsDlg, so reordering the members changes which
        /// command a control runs.
        /// </summary>
        public enum UserCommand
        {
            Command_None,
            Command_TestFunction,
            Command_ToggleFullscreen,
            Command_Exit,
            Command_OpenPrefsDlg,
            Command_ClosePrefsDlg,
            Command_AlwaysOnTop,
            Command_Music,
            Command_AutoUpdate,
            Command_Update,
            Command_About,
            Command_LowGraphicsQuality,
            Command_MediumGraphicsQuality,
            Command_HighGraphicsQuality,
            Command_AutoGraphicsQuality,
        }
		/// <summary>
		/// The one state behind both the open and the close command: true while the preferences
		/// dialog is shown.
		/// </summary>
		private static Boolean m_bShowPrefsDlg = false;

        //////////////////////////////////////////////////////////////////

        public static void Execute(UserCommand p_command)
		{
			// With p_param 0, a command that reads a checked state takes it as unchecked. For
			// example, Command_AlwaysOnTop would clear TopMost.
			Execute(p_command, 0, "");
		}

        //////////////////////////////////////////////////////////////////
        // static public void Execute(UserCommand p_command, int p_param, string p_string)       //
        //////////////////////////////////////////////////////////////////
        public static void Execute(UserCommand p_command, int p_param, string p_string)
		{
			Boolean bSaveSettings = false;
			
			switch(p_command)
			{
				case UserCommand.Command_ToggleFullscreen:
					Controller.g_controller.MainFormToggleFullscreen();
					break;
				case UserCommand.Command_Exit:
					ExitWW();
					break;
				case UserCommand.Command_OpenPrefsDlg:
				// Both values flip the same flag, so the command name does not force a state. A
				// close that arrives while the dialog is closed opens it.
				case UserCommand.Command_ClosePrefsDlg:
					TogglePreferences();
					break;
				case UserCommand.Command_AlwaysOnTop:
					if(Controller.g_mainForm != null)
						Controller.g_mainForm.TopMost = (p_param == 1);
					break;
				case UserCommand.Command_Music:
					Controller.g_controller.ToggleBackgroundMusic();
					break;
				case UserCommand.Command_AutoUpdate:
					// The setting is saved at once. A check starts only when the option is turned
					// on.
					Main.Properties.Settings.Default.IsAutoUpdate = (p_param == 1);
					Main.Properties.Settings.Default.Save();
					if(Main.Properties.Settings.Default.IsAutoUpdate)
						AutoUpdate.Start(true, Controller.g_controller.GetFirstWidgetName());
					break;
				case UserCommand.Command_Update:
					AutoUpdate.Start(false, Controller.g_controller.GetFirstWidgetName());
					break;
				case UserCommand.Command_About:
					AutoUpdate.CallAboutUrl();
					break;
				case UserCommand.Command_LowGraphicsQuality:
					GraphicsQualityChanged("Low");
					break;
				case UserCommand.Command_MediumGraphicsQuality:
					GraphicsQualityChanged("Medium");
					break;
				case UserCommand.Command_HighGraphicsQuality:
					GraphicsQualityChanged("High");
					break;
					case UserCommand.Command_AutoGraphicsQuality:
					Controller.g_controller.GraphicsQualityAutoDetect();
					break;
				case UserCommand.Command_TestFunction:
					break;
				default:
					// This reaches any value without a case above, including ids outside the enum
					// such as PrefsDlg's 101 to 109. The number, p_param and p_string go to the
					// widgets unchanged.
					Controller.g_controller.SendUserMessagesToWidgets(Controller.WM_WWUSER_COMMAND, (uint)p_command, p_param, p_string);
					break;
			}

			if(bSaveSettings)
				Main.Properties.Settings.Default.Save();
		}

        //////////////////////////////////////////////////////////////////

        private static void GraphicsQualityChanged(string p_which)
		{
			// Only a real change saves and reapplies the quality. Choosing the quality already in
			// effect does nothing.
			if(Main.Properties.Settings.Default.GraphicsQuality != p_which)
			{
				Main.Properties.Settings.Default.GraphicsQuality = p_which;
				Main.Properties.Settings.Default.Save();
				Controller.g_controller.SetGraphicsQuality();
			}
		}

        //////////////////////////////////////////////////////////////////

        public static void TogglePreferences()
		{
			m_bShowPrefsDlg = !m_bShowPrefsDlg;
			Controller.g_controller.ShowPrefsDlg(m_bShowPrefsDlg);
			Controller.g_controller.ClearTheMainMenu();
            
			// Execute handles Command_ClosePrefsDlg itself and never forwards it. The widgets
			// learn of a close only from this message, and they get none when the dialog opens.
			if(m_bShowPrefsDlg == false)
				Controller.g_controller.SendUserMessagesToWidgets(Controller.WM_WWUSER_COMMAND, (uint)UserCommand.Command_ClosePrefsDlg, 0, "");
		}

        //////////////////////////////////////////////////////////////////

        public static void ExitWW()
        {
            // Closing the form first lets its closing handlers run before Environment.Exit ends
            // the process.
            if (Controller.g_mainForm != null)
                Controller.g_mainForm.Close();
            System.Environment.Exit(-133);
        }

        public static void DoTest()
        {
            MessageBoxDialog.Show("SphereBrowser", "DoTest", MessageBoxDialog.IconType.Information);
        }
	}
}
