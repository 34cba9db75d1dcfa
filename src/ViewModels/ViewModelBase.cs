using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ControleTechniqueSMS.ViewModels
{
    /// <summary>
    /// Classe de base pour tous les ViewModels. Implémente l'interface INotifyPropertyChanged
    /// pour permettre la mise à jour automatique de l'interface utilisateur.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifie l'interface utilisateur qu'une propriété a changé.
        /// </summary>
        protected void OnPropertyChanged(string nomPropriete)
        {
            // Local copy avoids a race with a handler being removed between the test and the call.
            PropertyChangedEventHandler gestionnaire = PropertyChanged;
            if (gestionnaire != null)
            {
                gestionnaire(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }

        /// <summary>
        /// Définit la valeur d'un champ et notifie automatiquement l'interface si la valeur a changé.
        /// </summary>
        protected bool DefinirPropriete<T>(ref T champ, T valeur, [CallerMemberName] string nomPropriete = null)
        {
            // Uses object.Equals, so for reference types without an override only the same
            // instance counts as unchanged.
            if (Equals(champ, valeur))
            {
                return false;
            }

            champ = valeur;
            OnPropertyChanged(nomPropriete);
            // The return value tells callers whether to run dependent updates, such as notifying
            // computed properties.
            return true;
        }
    }

    /// <summary>
    /// Implémentation générique de ICommand basée sur des délégués.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execution;
        private readonly Predicate<object> _peutExecuter;

        public RelayCommand(Action<object> execution)
            : this(execution, null)
        {
        }

        public RelayCommand(Action<object> execution, Predicate<object> peutExecuter)
        {
            if (execution == null)
            {
                throw new ArgumentNullException("execution");
            }

            _execution = execution;
            _peutExecuter = peutExecuter;
        }

        /// <summary>
        /// Delegates to CommandManager, whose handlers are weak references; WPF requeries on input
        /// events, so callers need not raise this themselves.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parametre)
        {
            // No predicate means the command is always enabled.
            return _peutExecuter == null || _peutExecuter(parametre);
        }

        public void Execute(object parametre)
        {
            _execution(parametre);
        }

        /// <summary>
        /// Forces WPF to requery all commands, not just this one; useful after state changes from
        /// non-input sources such as timers.
        /// </summary>
        public void LeverCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
