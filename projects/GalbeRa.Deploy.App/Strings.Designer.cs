#pragma warning disable 1591

namespace GalbeRa.Deploy.App {
    
    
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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GalbeRa.Deploy.App.Strings", typeof(Strings).Assembly);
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
        ///   Recherche une chaîne localisée semblable à Ouvrir le sélecteur classique….
        /// </summary>
        public static string Classic_Heading => ResourceManager.GetString("Classic_Heading", resourceCulture);
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le sélecteur classique empaquette un fichier du dossier publishResults. Comme il requiert une application visible, il s&apos;ouvre dans sa propre fenêtre.
        /// </summary>
        public static string Classic_Message => ResourceManager.GetString("Classic_Message", resourceCulture);
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Ouvrir le sélecteur….
        /// </summary>
        public static string Classic_Open => ResourceManager.GetString("Classic_Open", resourceCulture);
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Sélecteur classique.
        /// </summary>
        public static string Classic_PageTitle => ResourceManager.GetString("Classic_PageTitle", resourceCulture);
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Sélecteur de fichier classique.
        /// </summary>
        public static string Classic_Title => ResourceManager.GetString("Classic_Title", resourceCulture);
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Erreur.
        /// </summary>
        public static string Error_Title => ResourceManager.GetString("Error_Title", resourceCulture);
    }
}
