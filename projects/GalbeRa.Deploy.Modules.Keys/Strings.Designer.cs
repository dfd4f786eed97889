namespace GalbeRa.Deploy.Modules.Keys {
    /// <summary>
    ///   Une classe de ressource fortement typée pour la recherche des chaînes localisées, etc.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder.
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GalbeRa.Deploy.Modules.Keys.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Action_AddSecurityKey {
            get {
                return ResourceManager.GetString("Action_AddSecurityKey", resourceCulture);
            }
        }
        
        public static string Action_Browse {
            get {
                return ResourceManager.GetString("Action_Browse", resourceCulture);
            }
        }
        
        public static string Action_Copy {
            get {
                return ResourceManager.GetString("Action_Copy", resourceCulture);
            }
        }
        
        public static string Action_CopyPublic {
            get {
                return ResourceManager.GetString("Action_CopyPublic", resourceCulture);
            }
        }
        
        public static string Action_CreateKey {
            get {
                return ResourceManager.GetString("Action_CreateKey", resourceCulture);
            }
        }
        
        public static string Action_CreateOnSecurityKey {
            get {
                return ResourceManager.GetString("Action_CreateOnSecurityKey", resourceCulture);
            }
        }
        
        public static string Action_ExportPublic {
            get {
                return ResourceManager.GetString("Action_ExportPublic", resourceCulture);
            }
        }
        
        public static string Action_Generate {
            get {
                return ResourceManager.GetString("Action_Generate", resourceCulture);
            }
        }
        
        public static string Action_Import {
            get {
                return ResourceManager.GetString("Action_Import", resourceCulture);
            }
        }
        
        public static string Action_ImportKey {
            get {
                return ResourceManager.GetString("Action_ImportKey", resourceCulture);
            }
        }
        
        public static string Action_Remove {
            get {
                return ResourceManager.GetString("Action_Remove", resourceCulture);
            }
        }
        
        public static string Action_View {
            get {
                return ResourceManager.GetString("Action_View", resourceCulture);
            }
        }
        
        public static string Activity_Created {
            get {
                return ResourceManager.GetString("Activity_Created", resourceCulture);
            }
        }
        
        public static string Activity_Imported {
            get {
                return ResourceManager.GetString("Activity_Imported", resourceCulture);
            }
        }
        
        public static string Activity_Removed {
            get {
                return ResourceManager.GetString("Activity_Removed", resourceCulture);
            }
        }
        
        public static string Activity_RemoveFailed {
            get {
                return ResourceManager.GetString("Activity_RemoveFailed", resourceCulture);
            }
        }
        
        public static string Column_Fingerprint {
            get {
                return ResourceManager.GetString("Column_Fingerprint", resourceCulture);
            }
        }
        
        public static string Column_Name {
            get {
                return ResourceManager.GetString("Column_Name", resourceCulture);
            }
        }
        
        public static string Column_Sites {
            get {
                return ResourceManager.GetString("Column_Sites", resourceCulture);
            }
        }
        
        public static string Column_Storage {
            get {
                return ResourceManager.GetString("Column_Storage", resourceCulture);
            }
        }
        
        public static string Column_Type {
            get {
                return ResourceManager.GetString("Column_Type", resourceCulture);
            }
        }
        
        public static string Editor_CreateTitle {
            get {
                return ResourceManager.GetString("Editor_CreateTitle", resourceCulture);
            }
        }
        
        public static string Editor_ImportTitle {
            get {
                return ResourceManager.GetString("Editor_ImportTitle", resourceCulture);
            }
        }
        
        public static string Editor_SecurityKeyTitle {
            get {
                return ResourceManager.GetString("Editor_SecurityKeyTitle", resourceCulture);
            }
        }
        
        public static string Empty {
            get {
                return ResourceManager.GetString("Empty", resourceCulture);
            }
        }
        
        public static string Error_Used {
            get {
                return ResourceManager.GetString("Error_Used", resourceCulture);
            }
        }
        
        public static string Export_Filter {
            get {
                return ResourceManager.GetString("Export_Filter", resourceCulture);
            }
        }
        
        public static string Field_Comment {
            get {
                return ResourceManager.GetString("Field_Comment", resourceCulture);
            }
        }
        
        public static string Field_Created {
            get {
                return ResourceManager.GetString("Field_Created", resourceCulture);
            }
        }
        
        public static string Field_ImportFile {
            get {
                return ResourceManager.GetString("Field_ImportFile", resourceCulture);
            }
        }
        
        public static string Field_ImportHint {
            get {
                return ResourceManager.GetString("Field_ImportHint", resourceCulture);
            }
        }
        
        public static string Field_Name {
            get {
                return ResourceManager.GetString("Field_Name", resourceCulture);
            }
        }
        
        public static string Field_NameHint {
            get {
                return ResourceManager.GetString("Field_NameHint", resourceCulture);
            }
        }
        
        public static string Field_Passphrase {
            get {
                return ResourceManager.GetString("Field_Passphrase", resourceCulture);
            }
        }
        
        public static string Field_PassphraseHint {
            get {
                return ResourceManager.GetString("Field_PassphraseHint", resourceCulture);
            }
        }
        
        public static string Field_RemoveOriginal {
            get {
                return ResourceManager.GetString("Field_RemoveOriginal", resourceCulture);
            }
        }
        
        public static string Field_RemoveOriginalHint {
            get {
                return ResourceManager.GetString("Field_RemoveOriginalHint", resourceCulture);
            }
        }
        
        public static string Field_SecurityKeyHint {
            get {
                return ResourceManager.GetString("Field_SecurityKeyHint", resourceCulture);
            }
        }
        
        public static string Field_Type {
            get {
                return ResourceManager.GetString("Field_Type", resourceCulture);
            }
        }
        
        public static string Footer {
            get {
                return ResourceManager.GetString("Footer", resourceCulture);
            }
        }
        
        public static string Import_Filter {
            get {
                return ResourceManager.GetString("Import_Filter", resourceCulture);
            }
        }
        
        public static string Intro {
            get {
                return ResourceManager.GetString("Intro", resourceCulture);
            }
        }
        
        public static string Kind_Ed25519 {
            get {
                return ResourceManager.GetString("Kind_Ed25519", resourceCulture);
            }
        }
        
        public static string Kind_Rsa4096 {
            get {
                return ResourceManager.GetString("Kind_Rsa4096", resourceCulture);
            }
        }
        
        public static string Mode_Create {
            get {
                return ResourceManager.GetString("Mode_Create", resourceCulture);
            }
        }
        
        public static string Mode_CreateHint {
            get {
                return ResourceManager.GetString("Mode_CreateHint", resourceCulture);
            }
        }
        
        public static string Mode_Import {
            get {
                return ResourceManager.GetString("Mode_Import", resourceCulture);
            }
        }
        
        public static string Mode_ImportHint {
            get {
                return ResourceManager.GetString("Mode_ImportHint", resourceCulture);
            }
        }
        
        public static string Mode_SecurityKey {
            get {
                return ResourceManager.GetString("Mode_SecurityKey", resourceCulture);
            }
        }
        
        public static string Mode_SecurityKeyHint {
            get {
                return ResourceManager.GetString("Mode_SecurityKeyHint", resourceCulture);
            }
        }
        
        public static string Problem_ImportFile {
            get {
                return ResourceManager.GetString("Problem_ImportFile", resourceCulture);
            }
        }
        
        public static string Problem_Name {
            get {
                return ResourceManager.GetString("Problem_Name", resourceCulture);
            }
        }
        
        public static string Problem_NameTaken {
            get {
                return ResourceManager.GetString("Problem_NameTaken", resourceCulture);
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
        
        public static string Result_Next {
            get {
                return ResourceManager.GetString("Result_Next", resourceCulture);
            }
        }
        
        public static string Result_PublicKey {
            get {
                return ResourceManager.GetString("Result_PublicKey", resourceCulture);
            }
        }
        
        public static string Row_Created {
            get {
                return ResourceManager.GetString("Row_Created", resourceCulture);
            }
        }
        
        public static string Row_Unused {
            get {
                return ResourceManager.GetString("Row_Unused", resourceCulture);
            }
        }
        
        public static string Section_Source {
            get {
                return ResourceManager.GetString("Section_Source", resourceCulture);
            }
        }
        
        public static string Storage_File {
            get {
                return ResourceManager.GetString("Storage_File", resourceCulture);
            }
        }
        
        public static string Storage_SecurityKey {
            get {
                return ResourceManager.GetString("Storage_SecurityKey", resourceCulture);
            }
        }
        
        public static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
    }
}
