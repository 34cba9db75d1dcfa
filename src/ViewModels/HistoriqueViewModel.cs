/*
 * Backs the send-history page. Rafraichir loads every entry from HistoriqueService into
 * _toutesLesEntrees. AppliquerFiltre then runs the service's date and text filter over that cached
 * list, cuts out one page of 100 and copies it into the bound Entrees collection. It also writes a
 * summary line. The commands only change PageActuelle or the filter fields and call
 * AppliquerFiltre again. Entrees stays empty until Rafraichir or one of the commands has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ControleTechniqueSMS.Models;
using ControleTechniqueSMS.Services;

namespace ControleTechniqueSMS.ViewModels
{
    /// <summary>ViewModel de la page "Historique des envois" — filtres date + recherche texte, pagination.</summary>
    public class HistoriqueViewModel : ViewModelBase
    {
        /// <summary>
        /// Divisor for both NombrePages and AppliquerFiltre, so the two page counts always agree.
        /// </summary>
        private const int TaillePage = 100;

        private readonly HistoriqueService _historiqueService;
        /// <summary>
        /// Unfiltered cache replaced by each Rafraichir. It starts empty, so filtering before the
        /// first load yields zero entries on a single page.
        /// </summary>
        private List<HistoriqueEntry> _toutesLesEntrees = new List<HistoriqueEntry>();

        private DateTime? _dateDebut;
        private DateTime? _dateFin;
        private string _recherche;
        private string _resume;
        private int _pageActuelle;

        public ObservableCollection<HistoriqueEntry> Entrees { get; private set; }

        public DateTime? DateDebut
        {
            get { return _dateDebut; }
            set { DefinirPropriete(ref _dateDebut, value); }
        }

        public DateTime? DateFin
        {
            get { return _dateFin; }
            set { DefinirPropriete(ref _dateFin, value); }
        }

        public string Recherche
        {
            get { return _recherche; }
            set { DefinirPropriete(ref _recherche, value); }
        }

        public string Resume
        {
            get { return _resume; }
            set { DefinirPropriete(ref _resume, value); }
        }

        public int PageActuelle
        {
            get { return _pageActuelle; }
            set { DefinirPropriete(ref _pageActuelle, value); }
        }

        public int NombrePages
        {
            get
            {
                if (_toutesLesEntrees == null)
                {
                    return 1;
                }
                // Re-runs the filter to count matches and rounds up. For example, 250 matches give
                // ceil(2.5) = 3 pages. Zero matches still report 1 page, which keeps page 1 valid.
                return Math.Max(1, (int)Math.Ceiling(CompterFiltrees() / (double)TaillePage));
            }
        }

        public RelayCommand FiltrerCommand { get; private set; }
        public RelayCommand ReinitialiserCommand { get; private set; }
        public RelayCommand RafraichirCommand { get; private set; }
        public RelayCommand PagePrecedenteCommand { get; private set; }
        public RelayCommand PageSuivanteCommand { get; private set; }

        public HistoriqueViewModel(HistoriqueService historiqueService)
        {
            _historiqueService = historiqueService;
            Entrees = new ObservableCollection<HistoriqueEntry>();

            // A new filter restarts at page 1, because the old page number may exceed the new page
            // count.
            FiltrerCommand = new RelayCommand(delegate(object param) { PageActuelle = 1; AppliquerFiltre(); });
            ReinitialiserCommand = new RelayCommand(delegate(object param) { Reinitialiser(); });
            RafraichirCommand = new RelayCommand(delegate(object param) { Rafraichir(); });
            // CanExecute is re-queried only when AppliquerFiltre raises LeverCanExecuteChanged.
            // The buttons therefore reflect the page count of the last filter run.
            PagePrecedenteCommand = new RelayCommand(
                delegate(object param) { PageActuelle--; AppliquerFiltre(); },
                delegate(object param) { return PageActuelle > 1; });
            PageSuivanteCommand = new RelayCommand(
                delegate(object param) { PageActuelle++; AppliquerFiltre(); },
                delegate(object param) { return PageActuelle < NombrePages; });
        }

        /// <summary>Recharge l'historique et réapplique le filtre actif.</summary>
        public void Rafraichir()
        {
            _toutesLesEntrees = _historiqueService.Charger();
            AppliquerFiltre();
        }

        private void AppliquerFiltre()
        {
            List<HistoriqueEntry> filtrees = _historiqueService.Filtrer(_toutesLesEntrees, DateDebut, DateFin, Recherche);

            // Same rounding as NombrePages, applied to the list just filtered.
            int nombrePages = Math.Max(1, (int)Math.Ceiling(filtrees.Count / (double)TaillePage));
            // Clamps the page into 1..nombrePages. For example, on page 4 a new search leaving 150
            // matches (2 pages) drops the view to page 2 instead of an empty slice.
            if (PageActuelle < 1)
            {
                PageActuelle = 1;
            }
            if (PageActuelle > nombrePages)
            {
                PageActuelle = nombrePages;
            }

            // Page 3 skips (3-1)*100 = 200 entries and takes up to 100, so the last page may hold
            // fewer.
            List<HistoriqueEntry> pageCourante = filtrees.Skip((PageActuelle - 1) * TaillePage).Take(TaillePage).ToList();

            // The existing bound collection is refilled in place rather than replaced.
            Entrees.Clear();
            foreach (HistoriqueEntry entree in pageCourante)
            {
                Entrees.Add(entree);
            }

            // The count is the entries on this page, not the total number of matches.
            Resume = string.Format("{0} envoi(s) affiché(s) — page {1}/{2}", Entrees.Count, PageActuelle, nombrePages);

            // Raised after the page number changed, so the previous and next buttons re-evaluate
            // against the new state.
            PagePrecedenteCommand.LeverCanExecuteChanged();
            PageSuivanteCommand.LeverCanExecuteChanged();
        }

        private int CompterFiltrees()
        {
            return _historiqueService.Filtrer(_toutesLesEntrees, DateDebut, DateFin, Recherche).Count;
        }

        private void Reinitialiser()
        {
            // Clears both date bounds and the text, then shows page 1 of the cached list without
            // reloading from the service.
            DateDebut = null;
            DateFin = null;
            Recherche = string.Empty;
            PageActuelle = 1;
            AppliquerFiltre();
        }
    }
}
