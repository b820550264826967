/*
 * Finds widget plug-ins by reflection, keeps those whose Name is in an accepted-name table, and
 * forwards host events to them. Init scans the DLLs in a Widgets folder beside the executing
 * assembly, while InitDebug reads one fixed assembly. Both fill m_widgets and then call each
 * widget's Init with this manager. PostInit calls each widget's PostInit and then sets
 * m_widgetsInitialized. That flag gates the window-message, key, context-menu, main-menu and
 * graphics-quality dispatchers, while user messages, preference pages and Exit reach the list
 * regardless. Widgets are visited in list order, which is load order.
 */
using System;
using System.Windows.Forms;

using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using XnaUtils;
using System.IO;


namespace Main
{
    class WidgetManager : IWidgetManager
    {

        /// <summary>
        /// Holds accepted widget instances in discovery order. Nothing here removes entries, so
        /// each Init or InitDebug call appends another set.
        /// </summary>
        List<IWidget> m_widgets = new List<IWidget>();

        /// <summary>
        /// Stays false until PostInit has run over every widget. The gated dispatchers return early
        /// before then.
        /// </summary>
        bool m_widgetsInitialized = false;

        /// <summary>
        /// Whitelist keyed by widget Name. Only ContainsKey is consulted, so the bool value plays
        /// no part in the filter.
        /// </summary>
        Dictionary<string, bool> AcceptedCoreWidgets = new Dictionary<string, bool>();

        public WidgetManager()
        {
            // With only this key, a loaded widget is kept only when its Name matches it exactly,
            // since the default string comparer is ordinal and case-sensitive.
            AcceptedCoreWidgets.Add("SphereBrowser", true);
        }

        public void InitDebug()
        {
            // One try covers the whole assembly, so the first failing type ends the scan. Widgets
            // added before the failure are kept and still initialized below.
            try
            {
                System.Reflection.Assembly dynamicLibrary = System.Reflection.Assembly.LoadFrom(@"G:\work\Archi-data\WidgetWorld\Application\Widgets\XnaSphereBrowser\bin\Release\XnaSphereBrowser.dll");
                foreach (Type theType in dynamicLibrary.GetTypes())
                {
                    if (typeof(IWidget).IsAssignableFrom(theType))
                    {
                        // CreateInstance needs a public parameterless constructor. A type without
                        // one throws and lands in the catch.
                        IWidget instancedWidget = Activator.CreateInstance(theType) as IWidget;
                        if (instancedWidget == null)
                        {
                            MessageBoxDialog.Show("SphereBrowser", "Cannot instantiate widget type " + theType.ToString() + " in assembly ", MessageBoxDialog.IconType.Exclamation);
                        }
                        else
                        {
                            // Instances whose Name is not accepted are dropped here, and Init is
                            // never called on them.
                            if (! AcceptedCoreWidgets.ContainsKey(instancedWidget.Name)) continue;
                            m_widgets.Add(instancedWidget);
                        }
                    }
                }

            }
            catch (Exception exc)
            {
                MessageBoxDialog.Show("SphereBrowser", "There was a problem loading widget from assembly XnaSphereBrowser.dll: " + exc.ToString(), MessageBoxDialog.IconType.Exclamation);

            }
            //
            // Initialize all widgets.
            foreach (IWidget widget in m_widgets)
            {
                // Init runs only after the whole list is built, so each widget's Init sees the
                // manager with every accepted widget already present.
                widget.Init(this);
            }
        }

        public void Init()
        {
            // The folder is resolved from the executing assembly's location, so an assembly in
            // folder X yields X\Widgets.
            FileInfo thisExe = new System.IO.FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string widgetsDir  = System.IO.Path.Combine(thisExe.Directory.FullName, "Widgets");
            DirectoryInfo widgetsDirInfo = new DirectoryInfo(widgetsDir);

            if (!widgetsDirInfo.Exists)
            {
                // When the folder is missing, only the message is shown. No widget is loaded or
                // initialized, and the list keeps whatever it held.
                MessageBoxDialog.Show("SphereBrowser", "The Widget directory does not exists: " + widgetsDirInfo, MessageBoxDialog.IconType.Exclamation);
            }
            else {

                //
                // Dynamically loads the dlls found in the Widgets subdir
                //
                foreach (FileInfo file in widgetsDirInfo.GetFiles("*.dll"))
                {
                    // The try wraps each file separately, so one bad DLL is reported and skipped
                    // while the rest of the folder is still scanned.
                    try
                    {
                        System.Reflection.Assembly dynamicLibrary = System.Reflection.Assembly.LoadFrom(file.FullName);
                        // GetTypes throws if any type in the DLL cannot be loaded, which sends the
                        // whole file to the catch.
                        foreach (Type theType in dynamicLibrary.GetTypes())
                        {
                            if (typeof(IWidget).IsAssignableFrom(theType))
                            {
                                IWidget instancedWidget = Activator.CreateInstance(theType) as IWidget;
                                if (instancedWidget == null)
                                {
                                    MessageBoxDialog.Show("SphereBrowser", "Cannot instantiate widget type " + theType.ToString() + " in assembly " + file.FullName, MessageBoxDialog.IconType.Exclamation);
                                }
                                else
                                {
                                    // As in InitDebug, a rejected instance is discarded without
                                    // Init.
                                    if (!AcceptedCoreWidgets.ContainsKey(instancedWidget.Name)) continue;
                                    m_widgets.Add(instancedWidget);
                                }
                            }
                        }

                    }
                    catch (Exception exc)
                    {
                        MessageBoxDialog.Show("SphereBrowser", "There was a problem loading widget from assembly " + file.FullName + ": " + exc.ToString(), MessageBoxDialog.IconType.Exclamation);

                    }
                }

                //
                // Initialize all widgets.
                foreach (IWidget widget in m_widgets)
                {
                    widget.Init(this);
                }
            }
        }

        public void Exit()
        {
            // Exit is not gated by the initialization flag, so it reaches widgets even if PostInit
            // never ran.
            foreach (IWidget widget in m_widgets)
            {
                widget.Exit();
            }
        }
        internal void PostInit()
        {
            foreach (IWidget widget in m_widgets)
            {
                widget.PostInit();
            }

            // The flag is set only after every PostInit returns. If one throws, the flag stays
            // false and gated dispatch stays off.
            m_widgetsInitialized = true; 
        }

        public bool WndProc(ref Message p_message)
        {
            // Before PostInit, every message is reported as unhandled.
            if (!m_widgetsInitialized) return false; 

            foreach (IWidget widget in m_widgets)
            {        
                // The first widget that returns true consumes the message, and later widgets never
                // see it.
                if (widget.MainFormWndProc(ref p_message)) return true;
            }

            return false;
        }

        //
        // Messages sent to all widgets
        //
        public void SendUserMessages(uint p_message, uint p_wparam, int p_lparam, string p_string)
        {
            // This loop is not gated by m_widgetsInitialized, so widgets can receive messages
            // between Init and PostInit.
            foreach (IWidget widget in m_widgets)
            {
                widget.UserMessageHandler(p_message, p_wparam, p_lparam, p_string);
            }
        }
        //
        // Append menu to the preference dialog
        //
        public void AppendPrefsDialog(PrefsDlg p_prefsDlg)
        {
            foreach (IWidget widget in m_widgets)
            {
                widget.AppendPrefsDialog(p_prefsDlg);
            }
        }
        
        internal void MainFormKeyDown(object sender, KeyEventArgs e)
        {
            if (!m_widgetsInitialized) return;

            foreach (IWidget widget in m_widgets)
            {
                widget.MainFormKeyDown(sender, e);
            }
        }


        public string GetFirstWidgetName()
        {
            string name = "";
            // Returns the empty string when no widget was loaded, otherwise the Name of the
            // first-loaded widget.
            if (m_widgets.Count > 0)
            {
                IWidget widget = m_widgets[0];
                name = widget.Name;
            }
            return name;
        }

        internal bool AppendContextMenu(int p_x, int p_y, int p_which, ContextMenu p_menu)
        {
            bool result = true;
            if (!m_widgetsInitialized) return result; 

            foreach (IWidget widget in m_widgets)
            {
                // Each widget overwrites result, so the return value is the last widget's answer.
                // It is true when the list is empty or PostInit has not run.
                result = widget.AppendContextMenu(p_x, p_y, p_which, p_menu);
            }
            return result;
        }
        
        internal void AppendMainMenu(MainMenu p_menu)
        {
            if (!m_widgetsInitialized) return; 

            foreach (IWidget widget in m_widgets)
            {
                widget.AppendMainMenu(p_menu);
            }
        }

        internal void SetGraphicsQuality(string p_GraphicsQuality)
        {
            if (!m_widgetsInitialized) return; 

            foreach (IWidget widget in m_widgets)
            {
                // The string is passed through unchanged, and each widget interprets it.
                widget.SetGraphicsQuality(p_GraphicsQuality);
            }
        }

    }
}
