/*
 * Wraps a parameterless action as a WPF ICommand that CanExecute always allows, and any command
 * parameter is ignored.
 */
using System;
using System.Windows.Input;

namespace Elwig.Helpers {
    public class ActionCommand : ICommand {
        readonly Action Action;

#pragma warning disable CS0067
        /// <summary>
        /// This event is never raised, since CanExecute never changes.
        /// </summary>
        public event EventHandler? CanExecuteChanged;
#pragma warning restore CS0067

        public ActionCommand(Action action) {
            this.Action = action;
        }

        public void Execute(object? parameter) {
            this.Action.Invoke();
        }

        public bool CanExecute(object? parameter) {
            return true;
        }
    }
}
