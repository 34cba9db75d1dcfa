/*
 * Holds two fixed string tables, French and Arabic, built once when the single shared instance is
 * created, and serves text from the current language's table through an indexer. ChangerLangue is
 * the only way to switch language: it limits the code to "fr" or "ar", then raises change
 * notifications for the indexer, Langue and SensAffichage so that bound views reread their text
 * and their flow direction. A key missing from the current table comes back unchanged as the
 * displayed text. Neither table is modified after construction.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace ControleTechniqueSMS.Services
{
    /// <summary>
    /// Service de localisation (francais / arabe) partage par toute l'application.
    /// <para>
    /// Les vues obtiennent une traduction par bindage sur <c>Instance[cle]</c> :
    /// les traductions se mettent a jour automatiquement a chaque changement de
    /// langue, sans avoir a recharger les pages.
    /// </para>
    /// </summary>
    public class LocalizationService : INotifyPropertyChanged
    {
        /// <summary>
        /// Created through the private constructor, this is the only instance. As a static readonly
        /// field it is built on first use of the type, and both translation tables are built at
        /// that moment.
        /// </summary>
        public static readonly LocalizationService Instance = new LocalizationService();

        /// <summary>
        /// Either "fr" or "ar". It is set to "fr" in the constructor and only changed by
        /// ChangerLangue, which rejects any other code, so the indexer's _textes[_langue] lookup
        /// always finds a table.
        /// </summary>
        private string _langue;
        /// <summary>
        /// Maps a language code to its key-to-text table. The constructor fills it with exactly two
        /// entries, "fr" and "ar", and nothing writes to it afterwards.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _textes;

        /// <summary>
        /// Notifie toute modification de traduction : propriete indexee
        /// (<c>Item[]</c>), <c>Langue</c> et <c>SensAffichage</c>.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Private so that Instance stays the single object every view binds to and every caller
        /// switches.
        /// </summary>
        private LocalizationService()
        {
            // French is the starting language. Nothing in this class reads saved settings, so
            // another language only becomes active when a caller invokes ChangerLangue.
            _langue = "fr";
            _textes = new Dictionary<string, Dictionary<string, string>>();

            // Both tables are built eagerly, so a later language switch costs only a field change
            // and three notifications.
            _textes["fr"] = ConstruireFrancais();
            _textes["ar"] = ConstruireArabe();
        }

        /// <summary>
        /// Code de la langue courante : &quot;fr&quot; ou &quot;ar&quot;.
        /// </summary>
        public string Langue
        {
            get { return _langue; }
        }

        /// <summary>
        /// Sens d'affichage a utiliser dans les vues : droite a gauche pour l'arabe,
        /// gauche a droite pour le francais.
        /// </summary>
        public FlowDirection SensAffichage
        {
            get
            {
                // Only "ar" gives right-to-left. Because _langue is limited to the two codes, "fr"
                // is in practice the only left-to-right case.
                return _langue == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            }
        }

        /// <summary>
        /// Indexeur de traduction. Retourne la chaine dans la langue courante ;
        /// si la cle est absente, retourne la cle elle-meme (visible dans
        /// l'interface afin de reperer un oubli de traduction).
        /// </summary>
        public string this[string cle]
        {
            get
            {
                string valeur;
                // The lookup uses the current language's table only, with no fallback to French,
                // so a key present in French but absent in Arabic shows the raw key while Arabic
                // is active. Example: with "ar" active, this["NavHistorique"] returns the Arabic
                // entry, while this["CleInconnue"] returns "CleInconnue".
                if (_textes[_langue].TryGetValue(cle, out valeur))
                {
                    return valeur;
                }
                return cle;
            }
        }

        /// <summary>
        /// Change la langue courante ("fr" ou "ar") et notifie tous les bindages
        /// afin que l'interface se mette a jour.
        /// </summary>
        public void ChangerLangue(string codeLangue)
        {
            // Any other code, including null or "en", is coerced to "fr" rather than rejected.
            // Example: ChangerLangue("en") while "ar" is active switches to French; the same call
            // while "fr" is active changes nothing.
            if (codeLangue != "fr" && codeLangue != "ar")
            {
                codeLangue = "fr";
            }

            // Leaves without notifying when the language does not actually change, so bound views
            // are not refreshed for nothing.
            if (_langue == codeLangue)
            {
                return;
            }

            _langue = codeLangue;

            // Copying the delegate to a local means a handler detached between the null check and
            // the call cannot cause a call on null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                // "Item[]" is the property name WPF bindings use for an indexer, so this single
                // event makes every Instance[cle] binding reread its value, whatever its key.
                handler(this, new PropertyChangedEventArgs("Item[]"));
                // Langue and SensAffichage are both derived from _langue, so each is announced
                // separately; views bound to SensAffichage flip between right-to-left and
                // left-to-right.
                handler(this, new PropertyChangedEventArgs("Langue"));
                handler(this, new PropertyChangedEventArgs("SensAffichage"));
            }
        }

        #region Construction des dictionnaires de traductions

        /// <summary>
        /// Entries are set through the indexer rather than Add, so assigning the same key twice
        /// would keep the last value without raising an error.
        /// </summary>
        private static Dictionary<string, string> ConstruireFrancais()
        {
            var d = new Dictionary<string, string>();

            // Fenetre principale / en-tete
            d["AppTitre"] = "Zenbeto Contrôle";
            // Each value is fetched by its key through this[cle]; renaming a key here without
            // renaming it in the views makes those views show the key itself.
            d["AppSousTitre"] = "Gestion des SMS";
            d["FonctionneAvecEnacta"] = "Fonctionne avec Enacta";

            // Navigation
            d["NavEnvoiSms"] = "1. Envoi de SMS";
            // The "1." to "4." prefixes are part of the translated text, so the order shown in
            // navigation comes from these strings in both languages.
            d["NavEnvoiAutomatique"] = "2. Envoi automatique";
            d["NavHistorique"] = "3. Historique";
            d["NavParametres"] = "4. Paramètres";
            // Three separate pairs of texts exist: one generic connected/offline pair, one for
            // internet access and one for the server, so each state can be shown on its own.
            d["StatutConnecte"] = "Connecté";
            d["StatutHorsLigne"] = "Hors-ligne";
            d["StatutInternetConnecte"] = "Connecté à internet";
            d["StatutInternetDeconnecte"] = "Internet déconnecté";
            d["StatutServeurConnecte"] = "Connecté au serveur";
            d["StatutServeurDeconnecte"] = "Serveur déconnecté";

            // Onglet Envoi de SMS
            d["EnvoiTitre"] = "Envoi de SMS";
            d["OngletManuel"] = "Saisie manuelle";
            d["OngletExcel"] = "Import Excel";
            d["LabelNumeros"] = "Numéros de téléphone (un par ligne, ou séparés par des virgules)";
            d["LabelMessage"] = "Message à envoyer";
            d["BtnAjouterListe"] = "Ajouter à la liste";
            // The column letters in this label are display text only; nothing in this class reads
            // or checks an Excel file.
            d["LabelFichierExcel"] = "Fichier Excel (colonnes A = date, C = immatriculation, G = nom, H/I = numéros)";
            d["BtnParcourir"] = "Parcourir...";
            d["ColNumero"] = "Numéro";
            d["ColNumeroLigne"] = "N°";
            d["ColImmat"] = "Immatriculation";
            d["ColNom"] = "Nom";
            d["ColEcheance"] = "Échéance";
            d["ColMessage"] = "Message";
            d["ColStatut"] = "Statut";
            d["ColErreur"] = "Erreur";
            d["BtnEnvoyer"] = "Envoyer les SMS";
            d["BtnVider"] = "Vider la liste";
            d["BtnSupprimerSelection"] = "Supprimer la sélection";
            d["BtnSupprimerDoublons"] = "Supprimer les doublons";
            d["MessageHorsLigne"] = "Vous êtes hors-ligne, veuillez vous connecter à internet";
            d["TexteDoublon"] = "contact(s) en double";
            // The value contains the composite-format slot {0}; the indexer returns it
            // unformatted, so the caller must insert the count itself.
            d["TexteCompteurDoublons"] = "{0} doublon(s)";

            // Onglet Envoi automatique
            d["AutoTitre"] = "Envoi automatique";
            d["AutoExplication"] = "Importez le fichier Excel : chaque SMS est programmé selon le nombre de jours avant l'échéance défini dans Paramètres. Les envois sont déclenchés automatiquement depuis les serveurs d'Zenbeto.";
            d["BtnImporterEtPlanifier"] = "Importer et planifier...";
            d["BtnImporterExcel"] = "Importer Excel...";
            d["BtnProgrammerSms"] = "Programmer les SMS";
            d["BtnAnnuler"] = "Annuler";
            d["BtnRafraichir"] = "Rafraîchir";
            // The Envoi automatique group adds its own column and button keys; some of them, like
            // BtnAnnuler, are generic enough to be shared by other views through the same key.
            d["ColDatePlanifiee"] = "Envoi prévu";

            // Onglet Historique
            d["HistoriqueTitre"] = "Historique des envois";
            d["LabelDu"] = "Du";
            d["LabelAu"] = "Au";
            d["LabelRecherche"] = "Recherche";
            d["BtnFiltrer"] = "Filtrer";
            d["BtnReinitialiser"] = "Réinitialiser";
            d["ColDateEnvoi"] = "Date envoi";
            d["ColMessageEnvoye"] = "Message envoyé";
            d["ColIdZenbeto"] = "ID Zenbeto";

            // Onglet Parametres
            d["ParametresTitre"] = "Paramètres";
            d["LabelCleApi"] = "Clé API Zenbeto";
            d["TooltipDocApi"] = "Documentation de l'API Zenbeto";
            d["LienZenbetoLogin"] = "Connectez-vous à votre compte Zenbeto";
            // The "213" example is part of the label text only; no validation of the country code
            // happens here.
            d["LabelIndicatif"] = "Indicatif pays (sans le signe +, ex: 213 pour l'Algérie)";
            d["LabelUnicode"] = "Encodage Unicode (arabe, accents, caractères spéciaux)";
            d["TitreUnicodeRequis"] = "Encodage Unicode requis";
            d["MessageUnicodeRequis"] = "Ce caractère nécessite l'encodage Unicode. Cochez « Encodage Unicode (arabe, accents, caractères spéciaux) » puis réessayez.";
            d["LabelJoursAvantEcheance"] = "Envoi automatique : jours avant l'échéance";
            d["AideJoursAvantEcheance"] = "Exemple : 3 = rappel envoyé trois jours avant la date d'échéance.";
            d["LabelHeureEnvoiAutomatique"] = "Heure d'envoi automatique (HH:mm)";
            d["LabelNumeroRecuperation"] = "Numéro de téléphone pour la récupération du mot de passe";
            d["LabelTemplate"] = "Modèle du message SMS";
            // The braces in this text are literal characters shown to the user; the indexer
            // performs no substitution on them or on any other value.
            d["LabelPlaceholders"] = "Emplacements disponibles : {date}  {imma}  {nom}";
            d["LabelLimiterAUnSms"] = "Limiter à un seul SMS (sinon, jusqu'à 2 SMS)";
            d["BtnEnregistrer"] = "Enregistrer";
            d["LabelLangue"] = "Langue";
            d["LabelTheme"] = "Thème";
            d["ThemeClair"] = "Clair";
            d["ThemeSombre"] = "Sombre";
            d["BtnMiseAJour"] = "Mettre à jour !";

            // Rappels de programmation
            d["TooltipRappels"] = "Rappels de programmation";
            d["RappelTitre"] = "Rappel de programmation";
            d["RappelMessage"] = "Pensez à programmer vos SMS automatiques.";
            d["LabelBlocRappel"] = "Récupération du mot de passe et rappel";
            // The "0 = désactivé" rule is stated only in the label text; nothing in this class
            // applies it.
            d["LabelJoursRappel"] = "Rappel de programmation automatique (en jours, 0 = désactivé)";
            d["LabelSmsRappel"] = "Envoyer également ce rappel par SMS au numéro de récupération";
            d["BtnEnregistrerRappel"] = "Enregistrer le rappel - numéro de récupération";
            d["BtnMotDePasseOublie"] = "Mot de passe oublié ?";

            // Réinitialisation du mot de passe
            d["ResetTitre"] = "Réinitialiser le mot de passe";
            d["ResetNomUtilisateur"] = "Nom d'utilisateur";
            d["ResetCodeSms"] = "Code reçu par SMS";
            d["ResetEnvoyerCode"] = "Envoyer le code";
            d["ResetNouveauMotDePasse"] = "Nouveau mot de passe";
            d["ResetConfirmerMotDePasse"] = "Confirmer le mot de passe";
            d["ResetModifierMotDePasse"] = "Modifier le mot de passe";

            // Onglet Historique (complement)
            d["TooltipRechercheHistorique"] = "Immatriculation, nom ou numéro";

            // Fenetre de connexion
            d["LoginSousTitre"] = "Connexion au logiciel";
            // The login keys are separate from the Reset and Parametres keys even where the French
            // wording matches, so each screen can be retranslated on its own.
            d["LoginNomUtilisateur"] = "Nom d'utilisateur";
            d["LoginMotDePasse"] = "Mot de passe";
            d["LoginBoutonConnexion"] = "Se connecter";
            d["LoginErreurIdentifiants"] = "Nom d'utilisateur ou mot de passe incorrect.";

            // Changement des identifiants (Parametres)
            d["LabelIdentifiants"] = "Identifiants de connexion";
            d["LabelNouveauNomUtilisateur"] = "Nouveau nom d'utilisateur";
            d["LabelMotDePasseActuel"] = "Mot de passe actuel";
            d["LabelNouveauMotDePasse"] = "Nouveau mot de passe";
            d["LabelConfirmerMotDePasse"] = "Confirmer le nouveau mot de passe";
            d["BtnMettreAJourIdentifiants"] = "Mettre à jour les identifiants";
            d["MessageIdentifiantsMisAJour"] = "Identifiants mis à jour.";
            d["MessageMotDePasseActuelIncorrect"] = "Le mot de passe actuel est incorrect.";
            d["MessageMotsDePasseDifferents"] = "Les deux mots de passe ne correspondent pas.";
            d["MessageChampsIdentifiantsManquants"] = "Veuillez remplir tous les champs.";

            // The returned table is stored by the constructor and never changed afterwards.
            return d;
        }

        /// <summary>
        /// Builds the Arabic table with the same keys, in the same order, as ConstruireFrancais, so
        /// every French key has an Arabic entry. A key added to only one of the two builders would
        /// appear as the raw key when the other language is active.
        /// </summary>
        private static Dictionary<string, string> ConstruireArabe()
        {
            var d = new Dictionary<string, string>();

            // Fenetre principale / en-tete
            d["AppTitre"] = "Zenbeto Contrôle";
            d["AppSousTitre"] = "إدارة الرسائل النصية";
            // Latin names stay embedded in several Arabic strings; they are laid out within the
            // right-to-left flow that SensAffichage sets for this language.
            d["FonctionneAvecEnacta"] = "يعمل مع Enacta";

            // Navigation
            d["NavEnvoiSms"] = "1. إرسال رسالة نصية";
            d["NavEnvoiAutomatique"] = "2. إرسال تلقائي";
            d["NavHistorique"] = "3. السجل";
            d["NavParametres"] = "4. الإعدادات";
            d["StatutConnecte"] = "متصل";
            d["StatutHorsLigne"] = "غير متصل";
            d["StatutInternetConnecte"] = "متصل بالإنترنت";
            d["StatutInternetDeconnecte"] = "الإنترنت غير متصل";
            d["StatutServeurConnecte"] = "متصل بالخادم";
            d["StatutServeurDeconnecte"] = "الخادم غير متصل";

            // Onglet Envoi de SMS
            d["EnvoiTitre"] = "إرسال رسائل نصية";
            d["OngletManuel"] = "إدخال يدوي";
            d["OngletExcel"] = "استيراد Excel";
            d["LabelNumeros"] = "أرقام الهاتف (رقم في كل سطر، أو مفصولة بفواصل)";
            d["LabelMessage"] = "الرسالة المراد إرسالها";
            d["BtnAjouterListe"] = "إضافة إلى القائمة";
            // The column letters A, C, G and H/I stay Latin, as in the French label, so both
            // languages point at the same spreadsheet columns.
            d["LabelFichierExcel"] = "ملف Excel (العمود A = التاريخ، C = رقم التسجيل، G = الاسم، H/I = الأرقام)";
            d["BtnParcourir"] = "استعراض...";
            d["ColNumero"] = "الرقم";
            d["ColNumeroLigne"] = "رقم";
            d["ColImmat"] = "رقم التسجيل";
            d["ColNom"] = "الاسم";
            d["ColEcheance"] = "تاريخ الاستحقاق";
            d["ColMessage"] = "الرسالة";
            d["ColStatut"] = "الحالة";
            d["ColErreur"] = "الخطأ";
            d["BtnEnvoyer"] = "إرسال الرسائل";
            d["BtnVider"] = "إفراغ القائمة";
            d["BtnSupprimerSelection"] = "حذف المحدد";
            d["BtnSupprimerDoublons"] = "حذف المكررات";
            d["MessageHorsLigne"] = "أنت غير متصل بالإنترنت، يرجى الاتصال بالإنترنت";
            d["TexteDoublon"] = "جهة (جهات) اتصال مكررة";
            // The same {0} slot as the French entry, so one caller-side formatting call works
            // whichever language is active.
            d["TexteCompteurDoublons"] = "{0} مكرر";

            // Onglet Envoi automatique
            d["AutoTitre"] = "الإرسال التلقائي";
            d["AutoExplication"] = "استورد ملف Excel: تتم برمجة كل رسالة حسب عدد الأيام قبل تاريخ الاستحقاق المحدد في الإعدادات. يتم الإرسال تلقائياً عندما يكون البرنامج مفتوحاً.";
            d["BtnImporterEtPlanifier"] = "استيراد وبرمجة...";
            d["BtnImporterExcel"] = "استيراد Excel...";
            d["BtnProgrammerSms"] = "برمجة الرسائل";
            d["BtnAnnuler"] = "إلغاء";
            d["BtnRafraichir"] = "تحديث";
            d["ColDatePlanifiee"] = "تاريخ الإرسال";

            // Onglet Historique
            d["HistoriqueTitre"] = "سجل الإرسال";
            d["LabelDu"] = "من";
            d["LabelAu"] = "إلى";
            d["LabelRecherche"] = "بحث";
            d["BtnFiltrer"] = "تصفية";
            d["BtnReinitialiser"] = "إعادة تعيين";
            d["ColDateEnvoi"] = "تاريخ الإرسال";
            d["ColMessageEnvoye"] = "الرسالة المرسلة";
            d["ColIdZenbeto"] = "معرّف Zenbeto";

            // Onglet Parametres
            d["ParametresTitre"] = "الإعدادات";
            d["LabelCleApi"] = "مفتاح API الخاص بـ Zenbeto";
            d["TooltipDocApi"] = "توثيق API الخاص بـ Zenbeto";
            d["LienZenbetoLogin"] = "سجّل الدخول إلى حسابك في Zenbeto";
            d["LabelIndicatif"] = "رمز الدولة (بدون علامة +، مثال: 213 للجزائر)";
            d["LabelUnicode"] = "ترميز يونيكود (العربية، الحركات، الرموز الخاصة)";
            d["TitreUnicodeRequis"] = "ترميز يونيكود مطلوب";
            d["MessageUnicodeRequis"] = "هذا الحرف يتطلب ترميز يونيكود. قم بتحديد خيار ترميز يونيكود ثم حاول مرة أخرى.";
            d["LabelJoursAvantEcheance"] = "الإرسال التلقائي: أيام قبل الاستحقاق";
            d["AideJoursAvantEcheance"] = "مثال: 3 = إرسال التذكير قبل ثلاثة أيام من تاريخ الاستحقاق.";
            d["LabelHeureEnvoiAutomatique"] = "وقت الإرسال التلقائي (HH:mm)";
            d["LabelNumeroRecuperation"] = "رقم الهاتف لاسترجاع كلمة المرور";
            d["LabelTemplate"] = "نموذج الرسالة النصية";
            // The placeholder names {date}, {imma} and {nom} stay identical to the French entry;
            // only the surrounding text is translated.
            d["LabelPlaceholders"] = "المتغيرات المتاحة: {date}  {imma}  {nom}";
            d["LabelLimiterAUnSms"] = "الحد من الرسالة إلى رسالة SMS واحدة (وإلا حتى رسالتين)";
            d["BtnEnregistrer"] = "حفظ";
            d["LabelLangue"] = "اللغة";
            d["LabelTheme"] = "المظهر";
            d["ThemeClair"] = "فاتح";
            d["ThemeSombre"] = "داكن";
            d["BtnMiseAJour"] = "تحديث البرنامج";

            // Rappels de programmation
            d["TooltipRappels"] = "تذكيرات البرمجة";
            d["RappelTitre"] = "تذكير بالبرمجة";
            d["RappelMessage"] = "لا تنسَ برمجة رسائلك النصية التلقائية.";
            d["LabelBlocRappel"] = "استرجاع كلمة المرور والتذكير";
            // The disabling value 0 is kept as a digit, matching the French label.
            d["LabelJoursRappel"] = "تذكير البرمجة التلقائية (بالأيام، 0 = معطّل)";
            d["LabelSmsRappel"] = "إرسال هذا التذكير أيضاً برسالة نصية إلى رقم الاسترجاع";
            d["BtnEnregistrerRappel"] = "حفظ التذكير ورقم الاسترجاع";
            d["BtnMotDePasseOublie"] = "هل نسيت كلمة المرور؟";

            // Réinitialisation du mot de passe
            d["ResetTitre"] = "إعادة تعيين كلمة المرور";
            d["ResetNomUtilisateur"] = "اسم المستخدم";
            d["ResetCodeSms"] = "الرمز المستلم عبر الرسالة النصية";
            d["ResetEnvoyerCode"] = "إرسال الرمز";
            d["ResetNouveauMotDePasse"] = "كلمة المرور الجديدة";
            d["ResetConfirmerMotDePasse"] = "تأكيد كلمة المرور";
            d["ResetModifierMotDePasse"] = "تغيير كلمة المرور";

            // Onglet Historique (complement)
            d["TooltipRechercheHistorique"] = "رقم التسجيل أو الاسم أو الرقم";

            // Fenetre de connexion
            d["LoginSousTitre"] = "تسجيل الدخول إلى البرنامج";
            d["LoginNomUtilisateur"] = "اسم المستخدم";
            d["LoginMotDePasse"] = "كلمة المرور";
            d["LoginBoutonConnexion"] = "تسجيل الدخول";
            d["LoginErreurIdentifiants"] = "اسم المستخدم أو كلمة المرور غير صحيحة.";

            // Changement des identifiants (Parametres)
            d["LabelIdentifiants"] = "بيانات تسجيل الدخول";
            d["LabelNouveauNomUtilisateur"] = "اسم المستخدم الجديد";
            d["LabelMotDePasseActuel"] = "كلمة المرور الحالية";
            d["LabelNouveauMotDePasse"] = "كلمة المرور الجديدة";
            d["LabelConfirmerMotDePasse"] = "تأكيد كلمة المرور الجديدة";
            d["BtnMettreAJourIdentifiants"] = "تحديث بيانات الدخول";
            d["MessageIdentifiantsMisAJour"] = "تم تحديث بيانات الدخول.";
            d["MessageMotDePasseActuelIncorrect"] = "كلمة المرور الحالية غير صحيحة.";
            d["MessageMotsDePasseDifferents"] = "كلمتا المرور غير متطابقتين.";
            d["MessageChampsIdentifiantsManquants"] = "يرجى ملء جميع الحقول.";

            // Like the French table, this one is stored by the constructor and not modified
            // afterwards.
            return d;
        }

        #endregion
    }
}
