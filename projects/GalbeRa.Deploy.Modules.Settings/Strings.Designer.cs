namespace GalbeRa.Deploy.Modules.Settings {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GalbeRa.Deploy.Modules.Settings.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Action_ArchiveNow {
            get {
                return ResourceManager.GetString("Action_ArchiveNow", resourceCulture);
            }
        }
        
        public static string Action_ChooseFolder {
            get {
                return ResourceManager.GetString("Action_ChooseFolder", resourceCulture);
            }
        }
        
        public static string Action_DefaultFolder {
            get {
                return ResourceManager.GetString("Action_DefaultFolder", resourceCulture);
            }
        }
        
        public static string Action_ExportLog {
            get {
                return ResourceManager.GetString("Action_ExportLog", resourceCulture);
            }
        }
        
        public static string Action_OpenFolder {
            get {
                return ResourceManager.GetString("Action_OpenFolder", resourceCulture);
            }
        }
        
        public static string Activity_Changed {
            get {
                return ResourceManager.GetString("Activity_Changed", resourceCulture);
            }
        }
        
        public static string Defaults_Hint {
            get {
                return ResourceManager.GetString("Defaults_Hint", resourceCulture);
            }
        }
        
        public static string Error_Save {
            get {
                return ResourceManager.GetString("Error_Save", resourceCulture);
            }
        }
        
        public static string Field_Channel {
            get {
                return ResourceManager.GetString("Field_Channel", resourceCulture);
            }
        }
        
        public static string Field_CheckUpdates {
            get {
                return ResourceManager.GetString("Field_CheckUpdates", resourceCulture);
            }
        }
        
        public static string Field_CheckUpdatesHint {
            get {
                return ResourceManager.GetString("Field_CheckUpdatesHint", resourceCulture);
            }
        }
        
        public static string Field_LogArchive {
            get {
                return ResourceManager.GetString("Field_LogArchive", resourceCulture);
            }
        }
        
        public static string Field_LogArchiveFolder {
            get {
                return ResourceManager.GetString("Field_LogArchiveFolder", resourceCulture);
            }
        }
        
        public static string Field_LogArchiveFolderHint {
            get {
                return ResourceManager.GetString("Field_LogArchiveFolderHint", resourceCulture);
            }
        }
        
        public static string Field_LogArchiveMonths {
            get {
                return ResourceManager.GetString("Field_LogArchiveMonths", resourceCulture);
            }
        }
        
        public static string Field_LogArchiveOff {
            get {
                return ResourceManager.GetString("Field_LogArchiveOff", resourceCulture);
            }
        }
        
        public static string Field_LogKeepDays {
            get {
                return ResourceManager.GetString("Field_LogKeepDays", resourceCulture);
            }
        }
        
        public static string Field_Theme {
            get {
                return ResourceManager.GetString("Field_Theme", resourceCulture);
            }
        }
        
        public static string Field_Validate {
            get {
                return ResourceManager.GetString("Field_Validate", resourceCulture);
            }
        }
        
        public static string Field_ValidateHint {
            get {
                return ResourceManager.GetString("Field_ValidateHint", resourceCulture);
            }
        }
        
        public static string Log_Archived {
            get {
                return ResourceManager.GetString("Log_Archived", resourceCulture);
            }
        }
        
        public static string Log_Archives {
            get {
                return ResourceManager.GetString("Log_Archives", resourceCulture);
            }
        }
        
        public static string Log_ChooseTitle {
            get {
                return ResourceManager.GetString("Log_ChooseTitle", resourceCulture);
            }
        }
        
        public static string Log_Deleted {
            get {
                return ResourceManager.GetString("Log_Deleted", resourceCulture);
            }
        }
        
        public static string Log_Entries {
            get {
                return ResourceManager.GetString("Log_Entries", resourceCulture);
            }
        }
        
        public static string Log_EntriesSince {
            get {
                return ResourceManager.GetString("Log_EntriesSince", resourceCulture);
            }
        }
        
        public static string Log_Exported {
            get {
                return ResourceManager.GetString("Log_Exported", resourceCulture);
            }
        }
        
        public static string Log_ExportName {
            get {
                return ResourceManager.GetString("Log_ExportName", resourceCulture);
            }
        }
        
        public static string Log_ExportTitle {
            get {
                return ResourceManager.GetString("Log_ExportTitle", resourceCulture);
            }
        }
        
        public static string Log_Failed {
            get {
                return ResourceManager.GetString("Log_Failed", resourceCulture);
            }
        }
        
        public static string Log_Hint {
            get {
                return ResourceManager.GetString("Log_Hint", resourceCulture);
            }
        }
        
        public static string Log_NoArchive {
            get {
                return ResourceManager.GetString("Log_NoArchive", resourceCulture);
            }
        }
        
        public static string Section_Appearance {
            get {
                return ResourceManager.GetString("Section_Appearance", resourceCulture);
            }
        }
        
        public static string Section_Defaults {
            get {
                return ResourceManager.GetString("Section_Defaults", resourceCulture);
            }
        }
        
        public static string Section_LogKeeping {
            get {
                return ResourceManager.GetString("Section_LogKeeping", resourceCulture);
            }
        }
        
        public static string Section_Updates {
            get {
                return ResourceManager.GetString("Section_Updates", resourceCulture);
            }
        }
        
        public static string Tab_General {
            get {
                return ResourceManager.GetString("Tab_General", resourceCulture);
            }
        }
        
        public static string Tab_Log {
            get {
                return ResourceManager.GetString("Tab_Log", resourceCulture);
            }
        }
        
        public static string Tab_Publication {
            get {
                return ResourceManager.GetString("Tab_Publication", resourceCulture);
            }
        }
        
        public static string Theme_Dark {
            get {
                return ResourceManager.GetString("Theme_Dark", resourceCulture);
            }
        }
        
        public static string Theme_Light {
            get {
                return ResourceManager.GetString("Theme_Light", resourceCulture);
            }
        }
        
        public static string Theme_System {
            get {
                return ResourceManager.GetString("Theme_System", resourceCulture);
            }
        }
        
        public static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
        
        public static string Value_Days {
            get {
                return ResourceManager.GetString("Value_Days", resourceCulture);
            }
        }
        
        public static string Value_Kilobytes {
            get {
                return ResourceManager.GetString("Value_Kilobytes", resourceCulture);
            }
        }
        
        public static string Value_Megabytes {
            get {
                return ResourceManager.GetString("Value_Megabytes", resourceCulture);
            }
        }
        
        public static string Value_Months {
            get {
                return ResourceManager.GetString("Value_Months", resourceCulture);
            }
        }
        
        public static string Value_No {
            get {
                return ResourceManager.GetString("Value_No", resourceCulture);
            }
        }
        
        public static string Value_OneYear {
            get {
                return ResourceManager.GetString("Value_OneYear", resourceCulture);
            }
        }
        
        public static string Value_Years {
            get {
                return ResourceManager.GetString("Value_Years", resourceCulture);
            }
        }
        
        public static string Value_Yes {
            get {
                return ResourceManager.GetString("Value_Yes", resourceCulture);
            }
        }
    }
}
