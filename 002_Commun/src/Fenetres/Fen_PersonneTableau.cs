/*
 * Lists collaborators and manages their records and passwords. The grid runs one query that joins
 * each PERSONNE row to its groupware profile and its group, keyed by PECLEUNIK. Creating and
 * editing a collaborator go through a Fiche_Personne form. Deletion first runs several guards and
 * then asks for confirmation. A menu action opens a password dialog that checks the old password's
 * hash against PERSONNE.LOGIN before it stores the hash of the new one.
 */
using ZalriTix.Commun;
using static ZalriTix.Commun.Globales;
using static ZalriTix.Commun.Bdd;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Fenetres;

// Gestion des Collaborateurs (PERSONNE x GROUPWARE), plus "Saisir/modifier le mot de passe".
public class Fen_PersonneTableau : TableauSP
{
    /// <summary>
    /// Rows without a group sort last, because the CASE gives them 1. They then sort by group name
    /// and by person name. Resources with RESSOURCE = 1 get a fixed profile label, and people with
    /// no linked groupware show as "Superviseur".
    /// </summary>
    public Fen_PersonneTableau() : base("Gestion des collaborateurs",760,460,
        "SELECT P.PECLEUNIK, P.NOMPRENOM, P.LOGIN, COALESCE(P.RESSOURCE, 0) AS RESSOURCE, "
        +"COALESCE(GP.NOM, '') AS GROUPE, "
        +"CASE WHEN COALESCE(P.RESSOURCE, 0) = 1 THEN 'Ressource matérielle ou externe' ELSE COALESCE(G.NOMGROUPWARE, 'Superviseur') END AS PROFIL "
        +"FROM PERSONNE P LEFT JOIN GROUPWARE G ON G.IDGROUPWARE = P.IDGROUPWARE "
        +"LEFT JOIN GROUPEPERS GP ON GP.IDGROUPEPERS = P.IDGROUPEPERS "
        +"ORDER BY CASE WHEN GP.NOM IS NULL THEN 1 ELSE 0 END, "+Alpha("GP.NOM")+", "+Alpha("P.NOMPRENOM"),
        "PECLEUNIK",
        new (string c,string t,int l)[] { ("NOMPRENOM","Collaborateur",0), ("GROUPE","Groupe",140), ("PROFIL","Droits (groupware)",220) })
    {
        // Mot de passe... : déplacé en position 4, précédé d'un séparateur.
        Action("Saisir/modifier le mot de passe","IA_ChangerMotDePasse_Bleu_16.png","*","Saisir ou modifier le mot de passe du collaborateur sélectionné",MotDePasse);
        // Action appends the new item at the end of the menu, so it is taken off and put back. The
        // separator goes in at 3 first, which makes index 4 the slot right after it. Insert(3)
        // needs at least three items left in the menu.
        var mdpItem=Menu.Items[Menu.Items.Count-1];
        Menu.Items.Remove(mdpItem);
        Menu.Items.Insert(3,new ToolStripSeparator());
        Menu.Items.Insert(4,mdpItem);
    }

    protected override void Nouveau()
    {
        if(LimitesDemo.RefuseCollaborateur())return;
        OuvreFiche(new Fiche_Personne("Création",0L));
    }

    protected override void Modifier()
    {
        // An id of 0 means no row is selected.
        long id=IdSelectionne; if(id==0L)return;
        if(!OuvreFiche(new Fiche_Personne("Modif",id)))return;
        // If the edited person is the logged-in user, the global display name is read again. A
        // null result becomes "".
        if(id==gnUtilisateur) gsGPWPersonne=Convert.ToString(Valeur("SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P",("@P",id))??"").Trim();
    }

    protected override void Supprimer()
    {
        long id=IdSelectionne; if(id==0L)return;
        if(id==gnUtilisateur){Outils.Info("Vous ne pouvez pas supprimer le collaborateur avec lequel vous êtes connecté.");return;}
        // The last collaborator without a groupware cannot be deleted.
        if(Fiche_Personne.EstDernierSuperviseur(id)){Outils.Info("Ce collaborateur est le dernier \"Superviseur\" (sans groupware) : vous ne pouvez pas le supprimer.");return;}
        // Suppression possible même s'il est sur des étapes
        int n=Convert.ToInt32(Valeur("SELECT COUNT(*) FROM ETAPE_PERSONNE WHERE PECLEUNIK = @P",("@P",id)));
        // n is the number of step links, and it picks the wording. For example, n=2 gives "sur 2
        // étape(s)"; n=0 gives the short question.
        if(!Outils.OuiNon(n==0?"Voulez-vous supprimer ce collaborateur ?":"Ce collaborateur est sur "+n+" étape(s). Il en sera retiré (les étapes restent)."+Environment.NewLine+Environment.NewLine+"Voulez-vous le supprimer ?"))return;
    	Execute("DELETE FROM PERSONNE WHERE PECLEUNIK = @P",("@P",id));
    	// Modifie is set before the grid is redrawn with Affiche.
    	Modifie=true; Affiche();
    }

   // Saisie / changement du mot de passe du collaborateur sélectionné
    private void MotDePasse()
    {
        var dr=LigneSelectionnee; if(dr==null)return;
        if(!Droits.Autorise("P_PASSWORD"))return;
        // The query coalesces RESSOURCE to 0, so this conversion never gets a DBNull.
        if(Convert.ToInt32(dr["RESSOURCE"])==1)       // une ressource matérielle / externe n'a pas de mot de passe
        {
            Outils.Info("Ce collaborateur est une ressource matérielle ou externe : il n'est pas utilisateur, donc sans mot de passe.");
            return;
        }
        // An empty LOGIN means no password has been stored yet. Valide then expects the
        // old-password field to be left blank, which is what this notice tells the user.
        if(Convert.ToString(dr["LOGIN"]).Trim()=="")
            Outils.Info("ATTENTION :"+Environment.NewLine+Environment.NewLine+"Le collaborateur sélectionné n'a pas encore saisi son mot de passe."+Environment.NewLine+Environment.NewLine+"Dans la fenêtre qui va s'ouvrir, ne renseignez donc pas l'ancien mot de passe et saisissez 2 fois le mot de passe que vous souhaitez créer.");
        // The using statement disposes the dialog once ShowDialog returns.
        using var f = new FEN_ModifPasse(Convert.ToInt64(dr["PECLEUNIK"]));
        f.ShowDialog(this);
    }
}

// Fenêtre de saisie / modification du mot de passe d'un collaborateur.
public class FEN_ModifPasse : FenetreTitre
{
    /// <summary>
    /// _id is the key of the person whose password changes, and it is fixed at construction.
    /// </summary>
    private readonly long _id;
    private readonly ChampSaisie AncienCodedePasse,CodedePasse,ConfirmeCodedePasse;

    public FEN_ModifPasse(long idPersonne) : base("Modification ou saisie d'un mot de passe",426,270,false)
    {
        _id=idPersonne;
        StartPosition=FormStartPosition.CenterParent;
        string nom=Convert.ToString(Valeur("SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P",("@P",_id))??"").Trim();
        Controls.Add(new Label{Text="Modifier ou saisir le mot de passe du collaborateur :"+Environment.NewLine+nom,UseMnemonic=false,Location=new Point(16,38),Size=new Size(393,50),TextAlign=ContentAlignment.TopRight,ForeColor=Theme.Texte,Font=Theme.PoliceTitre});
        AncienCodedePasse  = Mdp("Ancien Mot de passe :",104);
        CodedePasse        = Mdp("Nouveau Mot de passe :",141);
        ConfirmeCodedePasse= Mdp("Confirmation Nouveau :",178);

        var ok=new BoutonCampinGest{Text="OK",Location=new Point(119,231),Size=new Size(90,24),Principal=true};
        var ko=new BoutonCampinGest{Text="Annuler",Location=new Point(215,231),Size=new Size(90,24)};
        // Protege shows any exception thrown by Valide instead of letting it escape the click
        // handler.
        ok.Click+=(s,e)=>Protege(Valide);
        ko.Click+=(s,e)=>Close();
        Controls.Add(ok); Controls.Add(ko);
        // Enter triggers OK, and Escape triggers Annuler.
        AcceptButton=ok; CancelButton=ko;
    }

    /// <summary>
    /// Builds a masked input field at height y and adds it to the form.
    /// </summary>
    private ChampSaisie Mdp(string lib,int y){var t=new ChampSaisie{Libelle=lib,LargeurLibelle=150,Location=new Point(39,y),Size=new Size(358,30)};t.Saisie.UseSystemPasswordChar=true;Controls.Add(t);return t;}

    private void Valide()
    {
        // L'empreinte du mot de passe est stockée dans PERSONNE.LOGIN. On compare l'ancien à ce qui est en base
        // et on enregistre le nouveau.
        var dr=Bdd.LitRecherchePremier("PERSONNE","PECLEUNIK",_id);   // paramétré
        // If the person no longer exists, the dialog simply closes.
        if(dr==null){Close();return;}
        string empreinteEnBase=dr["LOGIN"] is DBNull?"":Convert.ToString(dr["LOGIN"]).Trim();
        // With no stored hash, the old field must be empty. Otherwise the hash of the typed text
        // must equal the stored value.
        bool ancienOk = empreinteEnBase=="" ? AncienCodedePasse.Valeur=="" : Demarrage.EmpreinteMotDePasse(AncienCodedePasse.Valeur)==empreinteEnBase;
        if(!ancienOk)
        {
            Outils.Info("L'ancien Mot de passe saisi n'est pas correct."+Environment.NewLine+Environment.NewLine+"Veuillez renouveler l'opération.");
            AncienCodedePasse.Valeur="";AncienCodedePasse.Saisie.Focus();return;
        }
        // A password of spaces only is rejected. The value that gets hashed is not trimmed,
        // though.
        if(CodedePasse.Valeur.Trim()=="")
        {
            Outils.Info("Le mot de passe est obligatoire.");CodedePasse.Saisie.Focus();return;
        }
        // On a mismatch both new fields are cleared, so the user retypes them together.
        if(CodedePasse.Valeur!=ConfirmeCodedePasse.Valeur)
        {
            Outils.Info("Les codes saisis ne sont pas les mêmes. Veuillez renouveler l'opération.");
            CodedePasse.Valeur="";ConfirmeCodedePasse.Valeur="";CodedePasse.Saisie.Focus();return;
        }
        // Enregistrement de l'empreinte du nouveau mot de passe
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P",("@L",Demarrage.EmpreinteMotDePasse(CodedePasse.Valeur)),("@P",_id));
        // DialogResult is OK only after the UPDATE has run.
        DialogResult=DialogResult.OK;Close();
    }


    private void Protege(Action a){try{a();}catch(Exception e){JournalErreurs.Affiche(e,"Une erreur est survenue dans la fenêtre");}}
}
