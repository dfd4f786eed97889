namespace GalbeRa.Deploy.Modules.Publishing {
    using System;
    
    
    /// <summary>
    ///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GalbeRa.Deploy.Modules.Publishing.Strings", typeof(Strings).Assembly);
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
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Ajouter des captures….
        /// </summary>
        public static string Action_AddScreenshot {
            get {
                return ResourceManager.GetString("Action_AddScreenshot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Parcourir….
        /// </summary>
        public static string Action_Browse {
            get {
                return ResourceManager.GetString("Action_Browse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Effacer.
        /// </summary>
        public static string Action_Clear {
            get {
                return ResourceManager.GetString("Action_Clear", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Reprendre du français.
        /// </summary>
        public static string Action_CopyFromFrench {
            get {
                return ResourceManager.GetString("Action_CopyFromFrench", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Modifier l&apos;icône….
        /// </summary>
        public static string Action_EditIcon {
            get {
                return ResourceManager.GetString("Action_EditIcon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Afficher le journal technique.
        /// </summary>
        public static string Action_Log {
            get {
                return ResourceManager.GetString("Action_Log", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Plus tôt.
        /// </summary>
        public static string Action_MoveEarlier {
            get {
                return ResourceManager.GetString("Action_MoveEarlier", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Plus tard.
        /// </summary>
        public static string Action_MoveLater {
            get {
                return ResourceManager.GetString("Action_MoveLater", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Publier.
        /// </summary>
        public static string Action_Publish {
            get {
                return ResourceManager.GetString("Action_Publish", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Retirer.
        /// </summary>
        public static string Action_Remove {
            get {
                return ResourceManager.GetString("Action_Remove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Retirer.
        /// </summary>
        public static string Action_RemoveScreenshot {
            get {
                return ResourceManager.GetString("Action_RemoveScreenshot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Publication non aboutie.
        /// </summary>
        public static string Activity_Failed {
            get {
                return ResourceManager.GetString("Activity_Failed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Catalogue mis à jour.
        /// </summary>
        public static string Activity_Published {
            get {
                return ResourceManager.GetString("Activity_Published", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Mise à jour des informations…
        /// </summary>
        public static string Activity_Sheet {
            get {
                return ResourceManager.GetString("Activity_Sheet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paquets Windows|*.msi;*.cab|Tous les fichiers|*.*.
        /// </summary>
        public static string Browse_Filter {
            get {
                return ResourceManager.GetString("Browse_Filter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Images|*.png;*.ico;*.jpg;*.jpeg;*.bmp|Tous les fichiers|*.*.
        /// </summary>
        public static string Browse_Images {
            get {
                return ResourceManager.GetString("Browse_Images", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Administration.
        /// </summary>
        public static string Category_Administration {
            get {
                return ResourceManager.GetString("Category_Administration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Communication.
        /// </summary>
        public static string Category_Communication {
            get {
                return ResourceManager.GetString("Category_Communication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Développement.
        /// </summary>
        public static string Category_Development {
            get {
                return ResourceManager.GetString("Category_Development", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Réseau.
        /// </summary>
        public static string Category_Network {
            get {
                return ResourceManager.GetString("Category_Network", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Bureautique.
        /// </summary>
        public static string Category_Office {
            get {
                return ResourceManager.GetString("Category_Office", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Sécurité.
        /// </summary>
        public static string Category_Security {
            get {
                return ResourceManager.GetString("Category_Security", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Utilitaires.
        /// </summary>
        public static string Category_Utilities {
            get {
                return ResourceManager.GetString("Category_Utilities", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Vérifiez chaque information avant publication.
        /// </summary>
        public static string Confirm_Message {
            get {
                return ResourceManager.GetString("Confirm_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à À confirmer.
        /// </summary>
        public static string Confirm_Pending {
            get {
                return ResourceManager.GetString("Confirm_Pending", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Vérifiez les informations.
        /// </summary>
        public static string Confirm_Title {
            get {
                return ResourceManager.GetString("Confirm_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à C&apos;est vérifié.
        /// </summary>
        public static string Confirm_Validated {
            get {
                return ResourceManager.GetString("Confirm_Validated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à ou cliquez pour parcourir.
        /// </summary>
        public static string Drop_Hint {
            get {
                return ResourceManager.GetString("Drop_Hint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Glissez-déposez un paquet.
        /// </summary>
        public static string Drop_Title {
            get {
                return ResourceManager.GetString("Drop_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Déposez un paquet pour démarrer.
        /// </summary>
        public static string Empty {
            get {
                return ResourceManager.GetString("Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Catégorie.
        /// </summary>
        public static string Field_Category {
            get {
                return ResourceManager.GetString("Field_Category", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Canal.
        /// </summary>
        public static string Field_Channel {
            get {
                return ResourceManager.GetString("Field_Channel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Description.
        /// </summary>
        public static string Field_Description {
            get {
                return ResourceManager.GetString("Field_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Nom affiché.
        /// </summary>
        public static string Field_DisplayName {
            get {
                return ResourceManager.GetString("Field_DisplayName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Nom affiché (anglais).
        /// </summary>
        public static string Field_DisplayNameEn {
            get {
                return ResourceManager.GetString("Field_DisplayNameEn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Description détaillée.
        /// </summary>
        public static string Field_Full {
            get {
                return ResourceManager.GetString("Field_Full", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Description détaillée (anglais).
        /// </summary>
        public static string Field_FullEn {
            get {
                return ResourceManager.GetString("Field_FullEn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Décrivez le logiciel, ses fonctions principales et son domaine d&apos;usage.
        /// </summary>
        public static string Field_FullPlaceholder {
            get {
                return ResourceManager.GetString("Field_FullPlaceholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Describe the software, its main features and the situations in which it is used.
        /// </summary>
        public static string Field_FullPlaceholderEn {
            get {
                return ResourceManager.GetString("Field_FullPlaceholderEn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Licence.
        /// </summary>
        public static string Field_License {
            get {
                return ResourceManager.GetString("Field_License", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Fabricant.
        /// </summary>
        public static string Field_Manufacturer {
            get {
                return ResourceManager.GetString("Field_Manufacturer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Méthode.
        /// </summary>
        public static string Field_Method {
            get {
                return ResourceManager.GetString("Field_Method", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Nom du logiciel.
        /// </summary>
        public static string Field_Name {
            get {
                return ResourceManager.GetString("Field_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Remarque.
        /// </summary>
        public static string Field_Notes {
            get {
                return ResourceManager.GetString("Field_Notes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Remarque (anglais).
        /// </summary>
        public static string Field_NotesEn {
            get {
                return ResourceManager.GetString("Field_NotesEn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Plateforme.
        /// </summary>
        public static string Field_Platform {
            get {
                return ResourceManager.GetString("Field_Platform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Politique de confidentialité.
        /// </summary>
        public static string Field_Privacy {
            get {
                return ResourceManager.GetString("Field_Privacy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Nom du produit.
        /// </summary>
        public static string Field_Product {
            get {
                return ResourceManager.GetString("Field_Product", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Société.
        /// </summary>
        public static string Field_Publisher {
            get {
                return ResourceManager.GetString("Field_Publisher", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Remplacer.
        /// </summary>
        public static string Field_Replace {
            get {
                return ResourceManager.GetString("Field_Replace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Réemployer la méthode et les chemins du paquet existant.
        /// </summary>
        public static string Field_Reuse {
            get {
                return ResourceManager.GetString("Field_Reuse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à SHA-256.
        /// </summary>
        public static string Field_Sha256 {
            get {
                return ResourceManager.GetString("Field_Sha256", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Fiche produit.
        /// </summary>
        public static string Field_SheetWebsite {
            get {
                return ResourceManager.GetString("Field_SheetWebsite", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Résumé.
        /// </summary>
        public static string Field_Short {
            get {
                return ResourceManager.GetString("Field_Short", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Résumé (anglais).
        /// </summary>
        public static string Field_ShortEn {
            get {
                return ResourceManager.GetString("Field_ShortEn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Une à deux phrases sur l&apos;utilité du logiciel dans l&apos;organisme.
        /// </summary>
        public static string Field_ShortPlaceholder {
            get {
                return ResourceManager.GetString("Field_ShortPlaceholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à One or two sentences about the software and its purpose in the organisation.
        /// </summary>
        public static string Field_ShortPlaceholderEn {
            get {
                return ResourceManager.GetString("Field_ShortPlaceholderEn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Signataire.
        /// </summary>
        public static string Field_Signer {
            get {
                return ResourceManager.GetString("Field_Signer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Site officiel.
        /// </summary>
        public static string Field_Site {
            get {
                return ResourceManager.GetString("Field_Site", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Taille.
        /// </summary>
        public static string Field_Size {
            get {
                return ResourceManager.GetString("Field_Size", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Support.
        /// </summary>
        public static string Field_Support {
            get {
                return ResourceManager.GetString("Field_Support", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Horodatage.
        /// </summary>
        public static string Field_Timestamp {
            get {
                return ResourceManager.GetString("Field_Timestamp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Identifiant de mise à jour.
        /// </summary>
        public static string Field_UpgradeCode {
            get {
                return ResourceManager.GetString("Field_UpgradeCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Elle reflète le paquet et a été vérifiée.
        /// </summary>
        public static string Field_Validate {
            get {
                return ResourceManager.GetString("Field_Validate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Version.
        /// </summary>
        public static string Field_Version {
            get {
                return ResourceManager.GetString("Field_Version", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Site web de diffusion.
        /// </summary>
        public static string Field_Website {
            get {
                return ResourceManager.GetString("Field_Website", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Bureau.
        /// </summary>
        public static string Folder_Desktop {
            get {
                return ResourceManager.GetString("Folder_Desktop", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Documents.
        /// </summary>
        public static string Folder_Documents {
            get {
                return ResourceManager.GetString("Folder_Documents", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Téléchargements.
        /// </summary>
        public static string Folder_Downloads {
            get {
                return ResourceManager.GetString("Folder_Downloads", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paquet.
        /// </summary>
        public static string Folder_Msi {
            get {
                return ResourceManager.GetString("Folder_Msi", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Images.
        /// </summary>
        public static string Folder_Pictures {
            get {
                return ResourceManager.GetString("Folder_Pictures", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Icône du paquet.
        /// </summary>
        public static string Icon_FromMsi {
            get {
                return ResourceManager.GetString("Icon_FromMsi", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Vérifiez l&apos;icône du paquet.
        /// </summary>
        public static string Icon_Meta {
            get {
                return ResourceManager.GetString("Icon_Meta", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à {0} trouvée(s).
        /// </summary>
        public static string Icon_MsiCount {
            get {
                return ResourceManager.GetString("Icon_MsiCount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paquet.
        /// </summary>
        public static string Icon_MsiItem {
            get {
                return ResourceManager.GetString("Icon_MsiItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paquets utilisables.
        /// </summary>
        public static string Icon_MsiPath {
            get {
                return ResourceManager.GetString("Icon_MsiPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Aucune icône ne convient au paquet.
        /// </summary>
        public static string Icon_None {
            get {
                return ResourceManager.GetString("Icon_None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Lieux courants.
        /// </summary>
        public static string Icon_Places {
            get {
                return ResourceManager.GetString("Icon_Places", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Aperçu.
        /// </summary>
        public static string Icon_Preview {
            get {
                return ResourceManager.GetString("Icon_Preview", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Recherche
        /// </summary>
        public static string Icon_Search {
            get {
                return ResourceManager.GetString("Icon_Search", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Trouver le logo du logiciel.
        /// </summary>
        public static string Icon_Title {
            get {
                return ResourceManager.GetString("Icon_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Types d&apos;image
        /// </summary>
        public static string Icon_Types {
            get {
                return ResourceManager.GetString("Icon_Types", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Tous les fichiers
        /// </summary>
        public static string Icon_TypesAll {
            get {
                return ResourceManager.GetString("Icon_TypesAll", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Images
        /// </summary>
        public static string Icon_TypesImages {
            get {
                return ResourceManager.GetString("Icon_TypesImages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Sélectionner.
        /// </summary>
        public static string Icon_Use {
            get {
                return ResourceManager.GetString("Icon_Use", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paquet.
        /// </summary>
        public static string List_Name {
            get {
                return ResourceManager.GetString("List_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Publication non aboutie.
        /// </summary>
        public static string Log_Failed {
            get {
                return ResourceManager.GetString("Log_Failed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paquet publié et atelier prêt.
        /// </summary>
        public static string Log_Published {
            get {
                return ResourceManager.GetString("Log_Published", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Publication du paquet {0}.
        /// </summary>
        public static string Log_Start {
            get {
                return ResourceManager.GetString("Log_Start", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à API.
        /// </summary>
        public static string Method_Api {
            get {
                return ResourceManager.GetString("Method_Api", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Atelier SSH Linux.
        /// </summary>
        public static string Method_Ssh {
            get {
                return ResourceManager.GetString("Method_Ssh", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Image acceptée.
        /// </summary>
        public static string Note_Accepted {
            get {
                return ResourceManager.GetString("Note_Accepted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Image non carrée.
        /// </summary>
        public static string Note_NotSquare {
            get {
                return ResourceManager.GetString("Note_NotSquare", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Image trop petite.
        /// </summary>
        public static string Note_Small {
            get {
                return ResourceManager.GetString("Note_Small", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Format graphique non supporté.
        /// </summary>
        public static string Note_Svg {
            get {
                return ResourceManager.GetString("Note_Svg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Image illisible.
        /// </summary>
        public static string Note_Unreadable {
            get {
                return ResourceManager.GetString("Note_Unreadable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paquets.
        /// </summary>
        public static string Section_Msi {
            get {
                return ResourceManager.GetString("Section_Msi", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Anglais.
        /// </summary>
        public static string Sheet_English {
            get {
                return ResourceManager.GetString("Sheet_English", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Français.
        /// </summary>
        public static string Sheet_French {
            get {
                return ResourceManager.GetString("Sheet_French", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Icône.
        /// </summary>
        public static string Sheet_Icon {
            get {
                return ResourceManager.GetString("Sheet_Icon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Icône choisie.
        /// </summary>
        public static string Sheet_IconChosen {
            get {
                return ResourceManager.GetString("Sheet_IconChosen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Icône embarquée dans le paquet.
        /// </summary>
        public static string Sheet_IconFromMsi {
            get {
                return ResourceManager.GetString("Sheet_IconFromMsi", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Icône trouvée sur le site du produit.
        /// </summary>
        public static string Sheet_IconFromSite {
            get {
                return ResourceManager.GetString("Sheet_IconFromSite", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Choisissez une image carrée lisible, d&apos;au moins 128 px, avec un fond transparent de préférence.
        /// </summary>
        public static string Sheet_IconHint {
            get {
                return ResourceManager.GetString("Sheet_IconHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La fiche est envoyée avec le paquet.
        /// </summary>
        public static string Sheet_Intro {
            get {
                return ResourceManager.GetString("Sheet_Intro", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Liens.
        /// </summary>
        public static string Sheet_Links {
            get {
                return ResourceManager.GetString("Sheet_Links", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Non envoyée.
        /// </summary>
        public static string Sheet_NotSent {
            get {
                return ResourceManager.GetString("Sheet_NotSent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Captures d&apos;écran.
        /// </summary>
        public static string Sheet_Screenshots {
            get {
                return ResourceManager.GetString("Sheet_Screenshots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à {0} capture(s).
        /// </summary>
        public static string Sheet_ScreenshotsCount {
            get {
                return ResourceManager.GetString("Sheet_ScreenshotsCount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Envoyée.
        /// </summary>
        public static string Sheet_Sent {
            get {
                return ResourceManager.GetString("Sheet_Sent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Fiche produit indisponible.
        /// </summary>
        public static string Sheet_Unavailable {
            get {
                return ResourceManager.GetString("Sheet_Unavailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Captures d&apos;écran.
        /// </summary>
        public static string Shots_Full {
            get {
                return ResourceManager.GetString("Shots_Full", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Image source illisible.
        /// </summary>
        public static string Shots_Unreadable {
            get {
                return ResourceManager.GetString("Shots_Unreadable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Logiciel déjà connu.
        /// </summary>
        public static string Site_KnownHint {
            get {
                return ResourceManager.GetString("Site_KnownHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Logiciel non publié.
        /// </summary>
        public static string Site_NewHint {
            get {
                return ResourceManager.GetString("Site_NewHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paquet bloqué.
        /// </summary>
        public static string State_Blocked {
            get {
                return ResourceManager.GetString("State_Blocked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Inspection en cours.
        /// </summary>
        public static string State_Inspecting {
            get {
                return ResourceManager.GetString("State_Inspecting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Publication en cours.
        /// </summary>
        public static string State_Publishing {
            get {
                return ResourceManager.GetString("State_Publishing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Prêt à publier.
        /// </summary>
        public static string State_Ready {
            get {
                return ResourceManager.GetString("State_Ready", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Avertissements.
        /// </summary>
        public static string State_Warnings {
            get {
                return ResourceManager.GetString("State_Warnings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paquet.
        /// </summary>
        public static string Tab_Msi {
            get {
                return ResourceManager.GetString("Tab_Msi", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Fiche.
        /// </summary>
        public static string Tab_Sheet {
            get {
                return ResourceManager.GetString("Tab_Sheet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paquets.
        /// </summary>
        public static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
    }
}
