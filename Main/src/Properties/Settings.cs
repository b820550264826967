/*
 * Typed access to the program's persisted settings through ApplicationSettingsBase. Default is a
 * single synchronized instance, shared by the UI code and the update thread. The user-scoped
 * values (window location and size, music, automatic updates, last check date, graphics quality)
 * can be set and are written by Save; the two application-scoped addresses are read-only. A
 * handler attached to the saving event runs before every save.
 */
using System.Diagnostics;

namespace Main.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerato" +
        "r", "12.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that property access from several threads is
        /// serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public Settings() {
            // Attached in the constructor, so the single Default instance runs the handler on
            // every Save.
            this.SettingsSaving += this.SettingsSavingEventHandler;
        }

        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }

        /// <summary>
        /// Assigning each value through its own setter marks it as changed, so Save writes every
        /// setting, defaults included.
        /// </summary>
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
            // Mono saves a value that was never set as empty, so each one is set before saving.
            foreach (global::System.Configuration.SettingsPropertyValue value in this.PropertyValues)
                value.PropertyValue = value.PropertyValue;
        }

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Written by ExitBeforeMainFormExit and applied to the main form at the end of
        /// initialization.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100, 100")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Drawing.Point MainFormLocation
        {
            get
            {
                return ((global::System.Drawing.Point)(this["MainFormLocation"]));
            }
            set
            {
                this["MainFormLocation"] = value;
            }
        }
        
        /// <summary>
        /// Updated when the window closes and when fullscreen is entered; read back when fullscreen
        /// is left and at startup.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1820, 980")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Drawing.Size MainFormClientSize {
            get {
                return ((global::System.Drawing.Size)(this["MainFormClientSize"]));
            }
            set {
                this["MainFormClientSize"] = value;
            }
        }
        
        /// <summary>
        /// Read during initialization to start music, and flipped and saved by
        /// ToggleBackgroundMusic.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public bool IsBackgroundMusicOn {
            get {
                return ((bool)(this["IsBackgroundMusicOn"]));
            }
            set {
                this["IsBackgroundMusicOn"] = value;
            }
        }
        
        /// <summary>
        /// Only sets the preferences checkbox during initialization.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public bool IsAutoUpdate {
            get {
                return ((bool)(this["IsAutoUpdate"]));
            }
            set {
                this["IsAutoUpdate"] = value;
            }
        }
        
        /// <summary>
        /// Compared as a string against today's eight-digit date by NeedChecking, so it must keep
        /// that same padded layout.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20060915")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string LastUpDate {
            get {
                return ((string)(this["LastUpDate"]));
            }
            set {
                this["LastUpDate"] = value;
            }
        }
        
        /// <summary>
        /// Must be "Low", "Medium" or "High", the names SetGraphicsQuality handles and
        /// GraphicsQualityAutoDetect writes.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("High")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string GraphicsQuality {
            get {
                return ((string)(this["GraphicsQuality"]));
            }
            set {
                this["GraphicsQuality"] = value;
            }
        }
        
        /// <summary>
        /// Read by ReadDataFromFarFile as the address of the quoted version list; application scope
        /// gives it no setter.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://www.vendor.example/versions.dat")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string VersionsUrl {
            get {
                return ((string)(this["VersionsUrl"]));
            }
        }
        
        /// <summary>
        /// Passed to the Advertisement constructor as the base address for the advertiser list and
        /// the banner images.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://www.banner-host.example/Advertisement")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string AdvertisementUrl {
            get {
                return ((string)(this["AdvertisementUrl"]));
            }
        }
    }
}
