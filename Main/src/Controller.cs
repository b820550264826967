/*
 * Owns the program's start-up, message routing and shutdown. InitAfterMainFormInitialized builds
 * the shared managers in dependency order, creates the rendering view, camera, preferences dialog,
 * banners and menus, then starts a thread that renders continuously. WndProc passes each window
 * message through priority dialogs, other dialogs, the preferences lock, the context menu, widgets
 * and the camera, and each stage runs only if no earlier one handled the message. It also keeps
 * the clipboard-viewer chain and handles keys, fullscreen, backgrounds, music and graphics
 * quality. The static g_ fields expose the shared objects to other classes, and
 * ExitBeforeMainFormExit tears them down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Graphics = Microsoft.Xna.Framework.Graphics.GraphicsDevice;
using Control = System.Windows.Forms.Control;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

using XnaUtils;
using PhysicsManagement;
using Main;



namespace Main
{
  public class Controller
  {
    /// <summary>
    /// Resolved through the media folder the first time music is switched on.
    /// </summary>
    private const string BackgroundMusicFile = "wow-legends_of_azeroth-sut.wav";

    /// <summary>
    /// Message ids shared with the widgets: WndProc matches WM_WWUSER_SETURL, and the others are
    /// sent through SendUserMessages. The values must stay distinct.
    /// </summary>
    public static uint WM_WWUSER_SETURL                = 1280;
    public static uint WM_WWUSER_COMMAND               = 1281;
    public static uint WM_WWUSER_SHOWCONTEXTMENU       = 1282;
    public static uint WM_WWUSER_WINDOWSIZECHANGED     = 1283;
    public static uint WM_WWUSER_COPYTOCLIPBOARDWAS    = 1284;
    public static uint WM_WWUSER_CLIPBOARDCHANGEDOUTSIDE = 1285;

    public static Controller         g_controller = null;
    public static XnaSM.ISceneManager g_sceneManager = null;
    public static  MainForm          g_mainForm = null;
    public static  IEMainUserControl g_mainUserControl = null;

    public static  XnaRM.RenderingManager g_renderingManager = null;
    public static  ThreadManager     g_threadManager = null;
    public static  SoundPlayer       g_soundPlayer = null;
    public static PhysicsManager g_PhysicsManager = null; 

    // Not static variables, have private references from static one ----
    private WidgetManager            m_widgetManager = null;
    private XnaRM.RenderingView      m_renderingView = null;
    private Thread                   m_renderingThread = null;
    private bool                     m_stopRenderingThread = false;

    private PrefsDlg                 m_prefsDlg   = null;
    private ContextMenu              m_contextMenu = null;
    private MainMenu                 m_mainMenu = null;
    /// <summary>
    /// Replaced in InitUserInterface by the height that Advertisement.Director returns.
    /// </summary>
    private int                      m_bannersHeight = 1;

    /// <summary>
    /// Background image paths, .jpg files first and then .dds files; this order is the order Ctrl+1
    /// and Ctrl+2 cycle through.
    /// </summary>
    private List<string>             m_backgroundFullPaths = new List<string>();
    private bool                     m_runFromBrowser = false;
    private bool                     m_isInitialized = false;
    /// <summary>
    /// Written by WndProc for every message and read by MainFormKeyDown, so a key that a dialog
    /// took runs no window command.
    /// </summary>
    private bool                     m_isKeyTakenByDialog = false;
    private EditBox                  m_clipboardEditbox = null;
    /// <summary>
    /// Next window in the clipboard-viewer chain; every clipboard message handled here is forwarded
    /// to it.
    /// </summary>
    private IntPtr                   m_clipboardViewerNext;

    private  SharedDouble            m_AnimationMutex = new SharedDouble();


    // Properties ------------------------------------------
    public SharedDouble AnimationMutex
    {
      get { return m_AnimationMutex; }
      set { m_AnimationMutex = value; }
    }

    public int BannersHeight
    {
        get { return m_bannersHeight; }
    }

    internal ContextMenu TheContextMenu
    {
        get { return m_contextMenu; }
    }

    public Control MainControl
    {
      get
      {
        Control control;
        // The hosted user control takes precedence when it exists; otherwise the main form is
        // used. The view, sizes and clipboard registration all use this control.
        if (Controller.g_mainUserControl != null) control = Controller.g_mainUserControl;
        else control = Controller.g_mainForm;
        return control;
      }
    }

    public PrefsDlg PreferencesDlg
    {
        get { return this.m_prefsDlg; }
    }




    public void InitBeforeMainFormInitialized()
    {
      Trace.WriteLine("InitBeforeMainFormInitialized()- 1");
    }

    // Shared data initialization
    public void InitAfterMainFormInitialized(bool p_runFromBrowser)
    {
      // The order is required. The thread manager exists before threads register with it. The
      // device exists before content and scene. The view exists before the camera, widget
      // post-init and UI. m_isInitialized is set before MainFormResized, which returns early
      // otherwise. The sound player exists before music is toggled. The rendering thread starts
      // only once everything it draws is ready.
      Trace.WriteLine("InitAfterMainFormInitialized()- 1");
      Trace.Flush();
            
      // global
      g_threadManager = new ThreadManager();
      g_threadManager.Init();
      if (Thread.CurrentThread.Name == null)  Thread.CurrentThread.Name = "Main Thread";

      m_widgetManager = new WidgetManager();
      m_widgetManager.Init();

      WWCursor.Initialize(Thread.CurrentThread.Name);

      // Rendering ------------------------------
      g_renderingManager = new XnaRM.RenderingManagerXna(this.MainControl);
      m_runFromBrowser = p_runFromBrowser;
      g_renderingManager.Init();

      // Content
      WWContentManager.Init((g_renderingManager as XnaRM.RenderingManagerXna).Device);
      
      // Scene
      g_sceneManager = new XnaSM.SceneManager((g_renderingManager as XnaRM.RenderingManagerXna).Device);
      g_sceneManager.Init();
     
      //physics
      g_PhysicsManager = new PhysicsManager();

      // Create a rendering view
      m_renderingView = g_renderingManager.AddView(this.MainControl, g_sceneManager);
      m_renderingView.IsShowTriad = false;
      m_renderingView.TriadAxesLength = 1000.0f;
      FindBackgroundFullPaths();
      try
      {
          // An error from this lookup is ignored; the line below then falls back to the first
          // background found, if any.
          m_renderingView.BackgroundImageUrl = Base.FindMediaFile("Backgrounds/background_neutral_800_600.jpg");
      }
      catch
      { }
      if (m_renderingView.BackgroundImageUrl == null && m_backgroundFullPaths.Count != 0) m_renderingView.BackgroundImageUrl = m_backgroundFullPaths[0];

      m_renderingView.EvOnBeforeRenderScreen += new EmptyDelegate(this.CallbackOnBeforeRenderScreen);
      // Widgets receive the minimum size first; MainFormResized later sends the real client size.
      if (m_widgetManager != null) m_widgetManager.SendUserMessages(WM_WWUSER_WINDOWSIZECHANGED, (uint)MainControl.MinimumSize.Width, MainControl.MinimumSize.Height, "");
      InitCamera();
      m_widgetManager.PostInit();

      SetGraphicsQuality();
    

      // User interface -------------------------
      InitUserInterface();
      m_isInitialized = true;

      MainFormResized();
      g_soundPlayer = new SoundPlayer();

      // Background music
      if (Main.Properties.Settings.Default.IsBackgroundMusicOn)
      {
        // The setting is cleared first so that ToggleBackgroundMusic flips it back on, opening the
        // file and starting playback.
        Main.Properties.Settings.Default.IsBackgroundMusicOn = false;
        ToggleBackgroundMusic();
        // Take to Prefs
        if (m_prefsDlg != null) m_prefsDlg.SetCheckedCheckBox((uint)CommandManager.UserCommand.Command_Music, true);
      }

      // Take to Prefs
      if (Main.Properties.Settings.Default.IsAutoUpdate)
      {
        if (m_prefsDlg != null) m_prefsDlg.SetCheckedCheckBox((uint)CommandManager.UserCommand.Command_AutoUpdate, true);
      }

      m_stopRenderingThread = false;
      m_renderingThread = new Thread(this.RenderingThreadJob);
      m_renderingThread.Name = "Rendering Thread";
      m_renderingThread.Start();
      // StopRenderingThreadFunc is the thread's stop callback; the thread ends after the render
      // pass that is in progress.
      g_threadManager.RegisterThread(m_renderingThread, new EmptyDelegate(this.StopRenderingThreadFunc));
 
      g_mainForm.ClientSize = Main.Properties.Settings.Default.MainFormClientSize;
       g_mainForm.Location = Main.Properties.Settings.Default.MainFormLocation;
      
      // Clipboard
      m_clipboardViewerNext = NativeMethods.SetClipboardViewer(MainControl.Handle);
    }
    


    private void RenderingThreadJob()
    {
      // Renders in a loop without any pause; the only exit is the stop flag.
      while (true)
      {
        if (m_stopRenderingThread) return;
        g_renderingManager.RenderAllViews();
      }
    }
    public void StopRenderingThreadFunc()
    {
      m_stopRenderingThread = true;
    }




    public void ExitBeforeMainFormExit()
    {
      Trace.WriteLine("ExitBeforeMainFormExit");
      // The banner timer is stopped first so no more ticks build dialogs during shutdown.
      Advertisement.g_advertisement.Finish();
      // The window leaves the clipboard chain while its handle is still valid, linking its
      // successor back in.
      NativeMethods.ChangeClipboardChain(MainControl.Handle, m_clipboardViewerNext);
      
     Main.Properties.Settings.Default.MainFormClientSize = g_mainForm.ClientSize;
     Main.Properties.Settings.Default.MainFormLocation = g_mainForm.Location;
      Main.Properties.Settings.Default.Save();

      if (g_soundPlayer != null) g_soundPlayer.Close();

      m_widgetManager.Exit();

      // The thread manager, which holds the rendering and update threads with their stop
      // callbacks, exits before the scene and rendering managers.
      g_threadManager.Exit();

      g_sceneManager.Exit();
      g_renderingManager.Exit();
    }

    public void ExitAfterMainFormExit()
    {
    }


    // Message handling --------------------------------------
    public bool DialogWndProcCaller(Dialog p_dialog, int p_x, int p_y, ref System.Windows.Forms.Message p_message, ref bool p_onDlg)
    {
      // Besides running the dialog's handler, this sets p_onDlg for mouse messages whose point
      // lies inside the dialog's rectangle, edges included, and leaves it false for any other
      // message.
      bool handled = p_dialog.MessageProc(p_message.HWnd, (NativeMethods.WindowMessage) p_message.Msg, p_message.WParam, p_message.LParam);
      p_onDlg = false;
      if (NativeMethods.WindowMessage.MouseFirst <= (NativeMethods.WindowMessage) p_message.Msg && (NativeMethods.WindowMessage) p_message.Msg <= NativeMethods.WindowMessage.MouseLast) {
        // correcting very little mistake from Microsoft base class
        if (p_dialog.Location.X <= p_x && p_x <= p_dialog.Location.X + p_dialog.Width)
          if (p_dialog.Location.Y <= p_y && p_y <= p_dialog.Location.Y + p_dialog.Height) p_onDlg = true;
      }
      return handled;
    }


    public void CallbackOnBeforeRenderScreen()
    {
      // The camera is moved only while the renderer holds its writer lock, the same lock WndProc
      // takes before sending it input.
      System.Diagnostics.Debug.Assert(m_renderingView.ThreadUnsafeCamera.IsWriterLockHeld());

      m_renderingView.ThreadUnsafeCamera.FrameMove((float)FrameworkTimer.GetElapsedTime());
    }



    public bool WndProc(ref System.Windows.Forms.Message p_message)
    {
      if (WWCursor.g_wwCursor != null) WWCursor.g_wwCursor.RefreshCursor();
      // Rendering is stopped before a minimize and restarted before a restore, ahead of the
      // routing below.
      if (p_message.Msg == (int)NativeMethods.WindowMessage.SystemCommand)
      {
        if (p_message.WParam.ToInt32() == (int)NativeMethods.WindowMessage.SC_MINIMIZE)
          OnBeforeMinimizeForm();
        if (p_message.WParam.ToInt32() == (int)NativeMethods.WindowMessage.SC_RESTORE)
          OnBeforeRestoreForm();
      }

      bool wasHandled = false;

      if (p_message.Msg == (int)NativeMethods.WindowMessage.LeftButtonDoubleClick) wasHandled = false;

      bool canHaveContextMenu = false;

      if (!wasHandled && m_renderingView != null)
      {
        // dialog messages
        short x = NativeMethods.LoWord((uint)p_message.LParam);
        short y = NativeMethods.HiWord((uint)p_message.LParam);
        bool onDlg = false;
        // Dialogs are read from a thread-safe copy and walked from last to first. The first pass
        // covers only priority dialogs; in that pass an unhandled mouse message is still swallowed
        // if the dialog is modal or the pointer is over it.
        List< Dialog > copy = m_renderingView.DialogsCopyTS;
        for (int i = copy.Count - 1; i >= 0; --i)
        {
          Dialog dialog = copy[i];
          if (dialog == null) continue;
          if (!dialog.Priority || dialog.IsMinimized) continue;
          wasHandled = DialogWndProcCaller(dialog, x, y, ref p_message, ref onDlg);
          if (NativeMethods.WindowMessage.MouseFirst <= (NativeMethods.WindowMessage) p_message.Msg && (NativeMethods.WindowMessage) p_message.Msg <= NativeMethods.WindowMessage.MouseLast && !wasHandled)
          {
            wasHandled = dialog.IsModal;
            if (!wasHandled) wasHandled = onDlg;
          }
          // A right click over a dialog can still open the context menu when that dialog allows
          // it, even if it handled the click.
          if (onDlg && !canHaveContextMenu) canHaveContextMenu = dialog.CanHaveContextMenu;
          if (wasHandled)
          {
             break;
          }
       }        
        if (!wasHandled)
        {
          // Second pass over ordinary dialogs. Here only a modal dialog swallows an unhandled
          // mouse message; the pointer being over the dialog is not enough.
          for (int i = copy.Count - 1; i >= 0; --i)
          {
            Dialog dialog = copy[i];
            if (dialog == null) continue;
            if (dialog.Priority || dialog.IsMinimized) continue;
            wasHandled = DialogWndProcCaller(dialog, x, y, ref p_message, ref onDlg);
            if ((NativeMethods.WindowMessage.MouseFirst <= (NativeMethods.WindowMessage) p_message.Msg && (NativeMethods.WindowMessage) p_message.Msg <= NativeMethods.WindowMessage.MouseLast) && !wasHandled)
            {
              wasHandled = dialog.IsModal;
            }
            if (onDlg && !canHaveContextMenu) canHaveContextMenu = dialog.CanHaveContextMenu;
            if (wasHandled)
            {
              break;
            }
          }
        }

        // a key that a dialog's control took runs none of the window's key commands (MainFormKeyDown)
        m_isKeyTakenByDialog = wasHandled;

        // lock the Camera View if PreferencesDlg is visible
        if (!wasHandled && m_renderingView.IsVisiblePreferencesDlg)
        {
          // While preferences are visible, every mouse and key message no dialog took is marked
          // handled, so it reaches neither widgets nor the camera.
          if (NativeMethods.WindowMessage.MouseFirst <= (NativeMethods.WindowMessage) p_message.Msg && (NativeMethods.WindowMessage) p_message.Msg <= NativeMethods.WindowMessage.MouseLast) wasHandled = true;
          else switch ((NativeMethods.WindowMessage)p_message.Msg)
          {
              case NativeMethods.WindowMessage.KeyDown:
              case NativeMethods.WindowMessage.KeyUp:
                case NativeMethods.WindowMessage.Character:
                  wasHandled = true;
                break;
          }
        }
      }

      // context menu
      if ((p_message.Msg == (int)NativeMethods.WindowMessage.RightButtonUp) && (!wasHandled || canHaveContextMenu))
      {
         short x = NativeMethods.LoWord((uint)p_message.LParam);
         short y = NativeMethods.HiWord((uint)p_message.LParam);
         // The menu is built from the click position, so IsOnEditBox can tell whether an edit box
         // is under it.
         CreateTheContextMenu(x, y);
      }

      if (!wasHandled && m_widgetManager != null)
      {
        wasHandled = m_widgetManager.WndProc(ref p_message);
        // A set-URL message that no widget handled is sent to all widgets.
        if (!wasHandled && p_message.Msg == (int)WM_WWUSER_SETURL)
        {
          SendUserMessagesToWidgets(WM_WWUSER_SETURL, (uint)p_message.WParam, (int)p_message.LParam, "");
        }
      }

      // change the camera view parameters
      if (!wasHandled && m_renderingView != null && p_message.Msg != (int)NativeMethods.WindowMessage.Activate)
      {
        Camera cameraT = m_renderingView.ThreadUnsafeCamera;
        if (cameraT.IsUsedWindowMessage((NativeMethods.WindowMessage) p_message.Msg))
        {
          using (cameraT.WriterLock)
          {
            wasHandled = cameraT.HandleMessages(m_renderingView.Form, p_message.HWnd, (NativeMethods.WindowMessage)p_message.Msg, p_message.WParam, p_message.LParam);
          }
        }
      }

      // ----- mouse -----------------
      if (p_message.Msg == (int)NativeMethods.WindowMessage.LeftButtonUp)
      {
        // if context menu is visible than hide it
        if (m_contextMenu != null && m_contextMenu.IsVisible && !wasHandled) m_contextMenu.HideMenu();
      }

      // ----- system --------------------------------------
      // Clipboard
      if (p_message.Msg == (int)NativeMethods.WindowMessage.WM_DRAWCLIPBOARD)
      {
        // Each viewer in the clipboard chain must pass this message on.
        Win32.SendMessage(m_clipboardViewerNext, (uint)p_message.Msg, (uint)p_message.WParam, (int)p_message.LParam);
        // Widgets are told of a change only when another window is in the foreground; changes made
        // while this window is in front are not reported.
        if (NativeMethods.GetForegroundWindow() != MainControl.Handle && m_widgetManager != null) m_widgetManager.SendUserMessages(WM_WWUSER_CLIPBOARDCHANGEDOUTSIDE, 0, 0, "");
      }

      // Clipboard chain
      if (p_message.Msg == (int)NativeMethods.WindowMessage.WM_CHANGECBCHAIN)
      {
        // When the next viewer leaves the chain, its successor becomes the new next viewer; any
        // other removal is passed further along.
        if (p_message.WParam == m_clipboardViewerNext) m_clipboardViewerNext = p_message.LParam;
        else Win32.SendMessage(m_clipboardViewerNext, (uint)p_message.Msg, (uint)p_message.WParam, (int)p_message.LParam);
      }

      return wasHandled;
    }

    internal void MainFormKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
    {
      // Keys that WndProc marked as taken by a dialog do nothing here, and widgets do not see them
      // either.
      if (m_isKeyTakenByDialog) return;
      if (m_widgetManager != null) m_widgetManager.MainFormKeyDown(sender, e);

      switch (e.KeyCode)
      {
        case System.Windows.Forms.Keys.Escape:
          if (m_contextMenu != null && m_contextMenu.IsVisible) m_contextMenu.HideMenu();
          // Shift+Esc exits only when the program is not run from the browser.
          if (e.Shift && !m_runFromBrowser) CommandManager.Execute(CommandManager.UserCommand.Command_Exit); // Exit
          break;
        case System.Windows.Forms.Keys.F2:
          break;
        case System.Windows.Forms.Keys.Home:
          break;
        case System.Windows.Forms.Keys.F3:
          break; 
        case System.Windows.Forms.Keys.F4:
          // Always-on-top toggles only in a window, because entering fullscreen forces TopMost on.
          if (!g_renderingManager.IsFullScreen)
          {
            g_mainForm.TopMost = !g_mainForm.TopMost;
            // Take to Prefs
            if (m_prefsDlg != null) m_prefsDlg.SetCheckedCheckBox((uint)CommandManager.UserCommand.Command_AlwaysOnTop, g_mainForm.TopMost);
          }
          break;
        case System.Windows.Forms.Keys.F9:
          CommandManager.Execute(CommandManager.UserCommand.Command_OpenPrefsDlg);
          break;
        case System.Windows.Forms.Keys.D1:
          if (e.Control) SetPreviousBackground();
          break;
        case System.Windows.Forms.Keys.D2:
          if (e.Control) SetNextBackground();
          break;
        case System.Windows.Forms.Keys.M:
          if (e.Control) ToggleBackgroundMusic();
          break;
        case System.Windows.Forms.Keys.F:
          if (e.Control && e.Shift) ToggleShowFps();
          break;
        case Keys.Return:
          if (e.Alt)
          {
            MainFormToggleFullscreen();
            // Marked handled so the form does not process Alt+Enter again.
            e.Handled = true;
          }
          break;
        default:
          break;
      }
    }

    public void SendUserMessagesToWidgets(uint p_message, uint p_wparam, int p_lparam, string p_string)
    {
      if (m_widgetManager != null) m_widgetManager.SendUserMessages(p_message, p_wparam, p_lparam, p_string);
    }

    public void InitCamera()
    {
      // The eye sits at z = -3000 and looks toward (-200, 0, 0).
      FirstPersonCamera camera = new FirstPersonCamera();
      Vector3 lookAt = new Microsoft.Xna.Framework.Vector3(-200.0f, 0.0f, 0.0f);
      Vector3 eyePt = new Microsoft.Xna.Framework.Vector3(0.0f, 0.0f, -3000.0f);
      camera.SetViewParameters(eyePt, lookAt);
      m_renderingView.SetCamera(camera);
    }





    // function callback ---------------------------------
    internal void MainFormResized()
    {
      // Ignored until initialization finishes and while minimized. Otherwise the view, preferences
      // dialog, widgets and banners are given the new client size and any open context menu is
      // closed.
      if (!m_isInitialized) return;
      System.Diagnostics.Trace.WriteLine("MainFormResized(): " + g_mainForm.Width + " x " + g_mainForm.Height);
      if (g_renderingManager == null) MessageBoxDialog.Show("SphereBrowser", "MainFormResized g_renderingManager == null", MessageBoxDialog.IconType.Exclamation);
      if (g_mainForm.WindowState == FormWindowState.Minimized) return;

      if (m_renderingView != null)
      { m_renderingView.Resize(); }

      if (m_prefsDlg != null) m_prefsDlg.ChangeSize(MainControl.Width, MainControl.Height);

      if (m_contextMenu != null) m_contextMenu.HideMenu();

      // sending messages for widgets
      if (m_widgetManager != null) m_widgetManager.SendUserMessages(WM_WWUSER_WINDOWSIZECHANGED, (uint)MainControl.ClientSize.Width, MainControl.ClientSize.Height, "");
      if (Advertisement.g_advertisement != null) Advertisement.g_advertisement.OnSize(GetWindowClientSize());
    }


    public Size GetWindowClientSize()
    {
      // In fullscreen the preferences dialog's size stands in for the client size.
      if (g_renderingManager.IsFullScreen && m_prefsDlg != null) return m_prefsDlg.GetSize();
      else return MainControl.ClientSize;
    }

    public Rectangle GetWindowRectangle()
    {
      Rectangle result = new Rectangle(0, 0, 1000, 760);
      if (g_renderingManager.IsFullScreen && m_prefsDlg != null) result = new Rectangle(new Point(0, 0), m_prefsDlg.GetSize());
      else { result = MainControl.DisplayRectangle; };
      return result;
    }


    public void MainFormToggleFullscreen()
    {
      // The main menu is refreshed before the mode changes.
      g_controller.ClearTheMainMenu();

      int newWidth = -1;
      int newHeight = -1;

      // Leaving fullscreen restores the saved windowed size and passes it on. Entering fullscreen
      // saves the current size, forces TopMost and passes -1. The values left after
      // ToggleFullscreen are what preferences, widgets and banners receive.
      if (g_renderingManager.IsFullScreen)
      { // return to Preferences settings
        g_mainForm.ClientSize = Main.Properties.Settings.Default.MainFormClientSize;
        newWidth = g_mainForm.ClientSize.Width;
        newHeight = g_mainForm.ClientSize.Height;
      }
      else
      { // save current size for returning
        Main.Properties.Settings.Default.MainFormClientSize = g_mainForm.ClientSize;
        g_mainForm.TopMost = true;
      }

       g_renderingManager.ToggleFullscreen(ref newWidth, ref newHeight);

      // Take to Prefs
      if (m_prefsDlg != null)
      {
        m_prefsDlg.SetCheckedCheckBox((uint)CommandManager.UserCommand.Command_AlwaysOnTop, g_mainForm.TopMost);
        // The always-on-top option is disabled while in fullscreen.
        m_prefsDlg.SetControlEnable((uint)CommandManager.UserCommand.Command_AlwaysOnTop, !g_renderingManager.IsFullScreen);
        m_prefsDlg.ChangeSize(newWidth, newHeight);
      }

      // sending messages for widgets
      m_widgetManager.SendUserMessages(WM_WWUSER_WINDOWSIZECHANGED, (uint)newWidth, newHeight, "");
      System.Drawing.Size newClientSize = new System.Drawing.Size(newWidth, newHeight);
      if (Advertisement.g_advertisement != null) Advertisement.g_advertisement.OnSize(newClientSize);
    }


    public void OnBeforeMinimizeForm()
    {
      g_renderingManager.StopRenderingAndWaitForStop();
    }

    public void OnBeforeRestoreForm()
    {
      g_renderingManager.StartRendering();
    }

    private void ToggleShowFps()
    {
      m_renderingView.IsShowFps = !m_renderingView.IsShowFps;
    }

    public void ToggleBackgroundMusic()
    {
      // The setting is flipped first and playback then follows it. The file is opened once, on the
      // first switch to on, and the new state is saved straight away.
      Properties.Settings.Default.IsBackgroundMusicOn = ! Properties.Settings.Default.IsBackgroundMusicOn;

      if (Properties.Settings.Default.IsBackgroundMusicOn)
      {
        if (g_soundPlayer.FileName == null)
        {
          string filenameFullpath = Base.FindMediaFile(BackgroundMusicFile);
          g_soundPlayer.Open(filenameFullpath);
        }
        g_soundPlayer.PlayLooping(true);
      }
      else g_soundPlayer.Stop();
      Main.Properties.Settings.Default.Save();
    }

    public void LaunchBrowser( string p_url)
    {
      // Fullscreen is left before launching. TopMost is then flipped, and since entering
      // fullscreen set it true, this usually clears it.
      if (g_renderingManager.IsFullScreen)
      {
        MainFormToggleFullscreen();
        g_mainForm.TopMost = !g_mainForm.TopMost;
        // Take to Prefs
        if (m_prefsDlg != null) m_prefsDlg.SetCheckedCheckBox((uint)CommandManager.UserCommand.Command_AlwaysOnTop, g_mainForm.TopMost);
      }
      try
      {
        // Any failure to start the shell is ignored.
        FileUtils.ShellStart(new ProcessStartInfo(p_url) { RedirectStandardOutput = false, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal });
      }
      catch
      { }
    }

    public string GetFirstWidgetName()
    {
      string  result = "";
      if (m_widgetManager != null) result = m_widgetManager.GetFirstWidgetName();
      return result;
    }


    private void FindBackgroundFullPaths() 
    {
       string mediaFolderFullPath = Base.MediaFolderFullPath;
       DirectoryInfo directoryInfo = new DirectoryInfo(mediaFolderFullPath + "/Backgrounds");
       FileInfo[] fileInfoList = directoryInfo.GetFiles("*.jpg");

      // .jpg files are collected before .dds files.
      for (int i = 0; i < fileInfoList.GetLength(0); i++) // FindFile
      {
        FileInfo fileInfo = fileInfoList[i];
        m_backgroundFullPaths.Add(fileInfo.FullName);
      }
      fileInfoList = directoryInfo.GetFiles("*.dds");
      for (int i = 0; i < fileInfoList.GetLength(0); i++) // FindFile
      {
        FileInfo fileInfo = fileInfoList[i];
        m_backgroundFullPaths.Add(fileInfo.FullName);
      }
    }

    private int GetCurrentBackgroundImageIndex()
    {
      // Returns -1 when the current background is not one of the collected paths.
      // SetPreviousBackground then moves to the last image (-1 - 1 < 0) and SetNextBackground to
      // the first (-1 + 1 = 0).
      for (int i = 0; i < m_backgroundFullPaths.Count; i++)
      {
        if (m_backgroundFullPaths[i] == m_renderingView.BackgroundImageUrl) return i; 
      }
      return -1;
    }

    private void SetPreviousBackground() 
    {
      if (m_backgroundFullPaths.Count == 0) return;
      int index = GetCurrentBackgroundImageIndex();
      index--;
      if (index < 0) index = m_backgroundFullPaths.Count - 1;
      m_renderingView.BackgroundImageUrl = m_backgroundFullPaths[index];
    }
    private void SetNextBackground()
    {
      if (m_backgroundFullPaths.Count == 0) return;
      int index = GetCurrentBackgroundImageIndex();
      index++;
      if (index >= m_backgroundFullPaths.Count) index = 0;
      m_renderingView.BackgroundImageUrl = m_backgroundFullPaths[index];
    }


 
    private void InitUserInterface()
    {
      // The preferences dialog is created first. The Advertisement constructor stores itself in
      // g_advertisement, which is why the static field is used on the next line.
      CreatePrefsDlg();
      Advertisement advertisement = new Advertisement(Main.Properties.Settings.Default.AdvertisementUrl);
      m_bannersHeight = Advertisement.g_advertisement.Director(m_renderingView);
          
      m_contextMenu = new ContextMenu(m_renderingView);
      m_mainMenu = new MainMenu(m_renderingView);
      MessageBoxDialog.Initialize(m_renderingView);
          
      CreateTheMainMenu();
    }



    public void ShowPrefsDlg(bool p_show)
    {
      if (m_prefsDlg != null) m_prefsDlg.ShowDialog(p_show);
    }

    public bool IsPrefsDlgVisible()
    {
      if (m_prefsDlg != null) return m_prefsDlg.IsVisible();
      else return false;
    }


    private void CreatePrefsDlg()
    {
      m_prefsDlg = new PrefsDlg(m_renderingView);
      m_prefsDlg.Init(MainControl.ClientSize.Width, MainControl.ClientSize.Height);
      m_prefsDlg.AddControls(m_runFromBrowser);

      // Widgets add their own controls before the dialog is completed.
      m_widgetManager.AppendPrefsDialog(m_prefsDlg);

      m_prefsDlg.Definiteness(); // !!! last row
    }


    public void SetCursor(Cursor p_cursor)
    {
      if (WWCursor.g_wwCursor != null) WWCursor.g_wwCursor.SetCursor(p_cursor);
    }

    public void ChangeBackgroundColor(Microsoft.Xna.Framework.Color p_color)
    {
      if (m_renderingView != null) m_renderingView.BackgroundColor = p_color;
    }


    public void SetGraphicsQuality()
    {
      // Widgets are given the quality name first. The view's frame cap is 15 for Low, 30 for
      // Medium and -1 for High; any other name trips the debug assertion and leaves the cap
      // unchanged.
      m_widgetManager.SetGraphicsQuality(Main.Properties.Settings.Default.GraphicsQuality);

      switch (Main.Properties.Settings.Default.GraphicsQuality)
      {
        case "Low": m_renderingView.MaxFPS = 15; break;
        case "Medium": m_renderingView.MaxFPS = 30; break;
        case "High": m_renderingView.MaxFPS = -1; break;
        default: Debug.Assert(false); break;
      }
    }


    public void GraphicsQualityAutoDetect()
    {
      // Starts at 2 (High), and each test can only lower the level with Math.Min. A video rating
      // under 6, a single processor or under 300 MB of memory lowers it to 1; a rating under 2 or
      // under 130 MB lowers it to 0. For example, a rating of 4 with 4 cores and 1 GB gives 1,
      // which is saved as "Medium".
      int preferredQuality = 2;
      ////////////////////////////////////////////////////////////////
      // VGA
      int vgaRating = g_renderingManager.GetVgaCardSpeedRating();
      if (vgaRating < 6) preferredQuality = Math.Min(preferredQuality, 1);
      if (vgaRating < 2) preferredQuality = Math.Min(preferredQuality, 0);

      ////////////////////////////////////////////////////////////////
      // CPU
      if (Environment.ProcessorCount < 2) preferredQuality = Math.Min(preferredQuality, 1);
      int cpuSpeed = 2500; // default speed ------------------
      if (cpuSpeed < 2000) preferredQuality = Math.Min(preferredQuality, 1);
      if (cpuSpeed < 1500) preferredQuality = Math.Min(preferredQuality, 0);

      ////////////////////////////////////////////////////////////////
      // Memory
      ulong totalMem = NativeMethods.GetTotalMemory();
      if (totalMem < 300 * 1024 * 1024) preferredQuality = Math.Min(preferredQuality, 1);
      if (totalMem < 130 * 1024 * 1024) preferredQuality = Math.Min(preferredQuality, 0);

      string[]    labels  = { "Low", "Medium", "High" };
      uint[]      itemIds = { (uint)CommandManager.UserCommand.Command_LowGraphicsQuality,
                              (uint)CommandManager.UserCommand.Command_MediumGraphicsQuality,
                              (uint)CommandManager.UserCommand.Command_HighGraphicsQuality };
      Main.Properties.Settings.Default.GraphicsQuality = labels[preferredQuality];
      Main.Properties.Settings.Default.Save();
      if (m_prefsDlg != null) m_prefsDlg.SetCheckedRadioButton(itemIds[preferredQuality], true);
    }


    // return true=if disabled
    private bool DisableMenuitem()
    {
      return false;
    }

 
    private void CreateTheMainMenu()
    {
      if (m_mainMenu != null)
      {
        // Items appear in the order they are appended: Preferences and Exit, then the widgets'
        // items, then the fullscreen toggle.
        m_mainMenu.Append("Preferences", 0, new EmptyDelegate(CommandManager.TogglePreferences), null, null);
        m_mainMenu.Append("Exit", 0, new EmptyDelegate(CommandManager.ExitWW), null, null);
        if (m_widgetManager != null) m_widgetManager.AppendMainMenu(m_mainMenu);
        m_mainMenu.Append("Toggle full screen", 2, new EmptyDelegate(this.MainFormToggleFullscreen), null, null);
        m_mainMenu.Ready();
      }
    }


    internal void ClearTheMainMenu()
    {
      if (m_mainMenu != null) m_mainMenu.Refresh();
    }


    private bool IsOnEditBox(int p_x, int p_y, out EditBox p_editbox)
    {
      // Checks dialogs in list order and converts the point to each dialog's own coordinates. The
      // first edit box found under the point is returned through the out parameter, which stays
      // null when there is none.
      bool result = false;
      p_editbox = null;
      List<Dialog> copy = m_renderingView.DialogsCopyTS;
      foreach (Dialog dialog in copy)
      {
        if (dialog == null || dialog.IsMinimized) continue;
        Point wr = new Point(p_x - dialog.Location.X, p_y - dialog.Location.Y);
        p_editbox = dialog.GetControlAtPoint(wr, false) as EditBox;
        result = (p_editbox != null);
        if (result) { break; }
      }
      return result;
    }

    private void MyCutToClipboard()
    {
      // Widgets are told before the edit box writes the clipboard.
      if (m_widgetManager != null) m_widgetManager.SendUserMessages(WM_WWUSER_COPYTOCLIPBOARDWAS, 0, 0, "");
      m_clipboardEditbox.CutToClipboard();
    }
    private void MyCopyToClipboard()
    {
      if (m_widgetManager != null) m_widgetManager.SendUserMessages(WM_WWUSER_COPYTOCLIPBOARDWAS, 0, 0, "");
      m_clipboardEditbox.CopyToClipboard();
    }


    private void CreateTheContextMenu(int p_x, int p_y)
    {
      if (m_contextMenu != null)
      {
        // Over an edit box, the menu shows Cut, Copy and Paste, each enabled by that box's own
        // checks; the box is kept in m_clipboardEditbox for the cut and copy handlers. Elsewhere,
        // widgets add their items and can return false to suppress the menu, and Preferences is
        // added last.
        m_contextMenu.Clear();
        bool userAllowPasteFromClipboard = false;
        

        // Edit box
        if (IsOnEditBox(p_x, p_y, out m_clipboardEditbox))
        {
          m_contextMenu.Append("Cut", 0, new EmptyDelegate(MyCutToClipboard),
                                      new BoolDelegate(m_clipboardEditbox.IsEnableCutCopy), null);
          m_contextMenu.Append("Copy", 0, new EmptyDelegate(MyCopyToClipboard),
                                       new BoolDelegate(m_clipboardEditbox.IsEnableCutCopy), null);
          m_contextMenu.Append("Paste", 0, new EmptyDelegate(m_clipboardEditbox.PasteFromClipboard),
                                        new BoolDelegate(m_clipboardEditbox.IsEnablePaste), null);
          userAllowPasteFromClipboard = true;

        }
        else // Widget context menu
        {
          if (m_widgetManager != null)
          {
            if (!m_widgetManager.AppendContextMenu(p_x, p_y,0, m_contextMenu)) return;
          }

          // Editor context menu
          m_contextMenu.Append("Preferences", 0, new EmptyDelegate(CommandManager.TogglePreferences), null, null);
        } 

        m_contextMenu.Ready();
        m_contextMenu.ShowMenu(p_x, p_y, false, userAllowPasteFromClipboard);
        if (m_mainMenu != null) m_mainMenu.Refresh();
      }
    }

    public void CreateSpecialContextMenu(int p_x, int p_y, int p_which)
    {
      if (m_contextMenu != null)
      {
        // Only the widgets' items for p_which are shown, and the return value is ignored, so the
        // menu always opens.
        m_contextMenu.Clear();

        if (m_widgetManager != null)
        {
          m_widgetManager.AppendContextMenu(p_x, p_y, p_which, m_contextMenu);
        }

        m_contextMenu.Ready();
        m_contextMenu.ShowMenu(p_x, p_y, false, false);
        if (m_mainMenu != null) m_mainMenu.Refresh();
      }
    }

    public void HideContextMenu()
    {
      m_contextMenu.HideMenu();
    }
  }
}
