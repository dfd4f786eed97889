namespace GalbeRa.Deploy.Modules.Logs {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static System.Resources.ResourceManager resourceMan;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager {
            get {
                if (ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("GalbeRa.Deploy.Modules.Logs.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Action_Clear {
            get {
                return ResourceManager.GetString("Action_Clear", resourceCulture);
            }
        }
        
        public static string Action_Export {
            get {
                return ResourceManager.GetString("Action_Export", resourceCulture);
            }
        }
        
        public static string Action_ViewDetail {
            get {
                return ResourceManager.GetString("Action_ViewDetail", resourceCulture);
            }
        }
        
        public static string Clear_Message {
            get {
                return ResourceManager.GetString("Clear_Message", resourceCulture);
            }
        }
        
        public static string Clear_Title {
            get {
                return ResourceManager.GetString("Clear_Title", resourceCulture);
            }
        }
        
        public static string Column_Kind {
            get {
                return ResourceManager.GetString("Column_Kind", resourceCulture);
            }
        }
        
        public static string Column_Level {
            get {
                return ResourceManager.GetString("Column_Level", resourceCulture);
            }
        }
        
        public static string Column_Message {
            get {
                return ResourceManager.GetString("Column_Message", resourceCulture);
            }
        }
        
        public static string Column_Site {
            get {
                return ResourceManager.GetString("Column_Site", resourceCulture);
            }
        }
        
        public static string Column_When {
            get {
                return ResourceManager.GetString("Column_When", resourceCulture);
            }
        }
        
        public static string Copied {
            get {
                return ResourceManager.GetString("Copied", resourceCulture);
            }
        }
        
        public static string Detail_Title {
            get {
                return ResourceManager.GetString("Detail_Title", resourceCulture);
            }
        }
        
        public static string Empty {
            get {
                return ResourceManager.GetString("Empty", resourceCulture);
            }
        }
        
        public static string Error_Read {
            get {
                return ResourceManager.GetString("Error_Read", resourceCulture);
            }
        }
        
        public static string Error_Write {
            get {
                return ResourceManager.GetString("Error_Write", resourceCulture);
            }
        }
        
        public static string Export_Done {
            get {
                return ResourceManager.GetString("Export_Done", resourceCulture);
            }
        }
        
        public static string Export_FileName {
            get {
                return ResourceManager.GetString("Export_FileName", resourceCulture);
            }
        }
        
        public static string Export_Filter {
            get {
                return ResourceManager.GetString("Export_Filter", resourceCulture);
            }
        }
        
        public static string Export_Title {
            get {
                return ResourceManager.GetString("Export_Title", resourceCulture);
            }
        }
        
        public static string Field_Detail {
            get {
                return ResourceManager.GetString("Field_Detail", resourceCulture);
            }
        }
        
        public static string Filter_AllSites {
            get {
                return ResourceManager.GetString("Filter_AllSites", resourceCulture);
            }
        }
        
        public static string Filter_Period {
            get {
                return ResourceManager.GetString("Filter_Period", resourceCulture);
            }
        }
        
        public static string Filter_Site {
            get {
                return ResourceManager.GetString("Filter_Site", resourceCulture);
            }
        }
        
        public static string Footer {
            get {
                return ResourceManager.GetString("Footer", resourceCulture);
            }
        }
        
        public static string Kind_All {
            get {
                return ResourceManager.GetString("Kind_All", resourceCulture);
            }
        }
        
        public static string Kind_Label {
            get {
                return ResourceManager.GetString("Kind_Label", resourceCulture);
            }
        }
        
        public static string Level_All {
            get {
                return ResourceManager.GetString("Level_All", resourceCulture);
            }
        }
        
        public static string Period_All {
            get {
                return ResourceManager.GetString("Period_All", resourceCulture);
            }
        }
        
        public static string Period_Day {
            get {
                return ResourceManager.GetString("Period_Day", resourceCulture);
            }
        }
        
        public static string Period_Month {
            get {
                return ResourceManager.GetString("Period_Month", resourceCulture);
            }
        }
        
        public static string Period_Week {
            get {
                return ResourceManager.GetString("Period_Week", resourceCulture);
            }
        }
        
        public static string Remove_Message {
            get {
                return ResourceManager.GetString("Remove_Message", resourceCulture);
            }
        }
        
        public static string Remove_Title {
            get {
                return ResourceManager.GetString("Remove_Title", resourceCulture);
            }
        }
        
        public static string Search_Placeholder {
            get {
                return ResourceManager.GetString("Search_Placeholder", resourceCulture);
            }
        }
        
        public static string Summary_Many {
            get {
                return ResourceManager.GetString("Summary_Many", resourceCulture);
            }
        }
        
        public static string Summary_None {
            get {
                return ResourceManager.GetString("Summary_None", resourceCulture);
            }
        }
        
        public static string Summary_One {
            get {
                return ResourceManager.GetString("Summary_One", resourceCulture);
            }
        }
        
        public static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
    }
}
