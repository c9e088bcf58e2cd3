/*
 * Exposes a delegate with a typed parameter as a WPF ICommand, with an optional predicate deciding
 * whether it may run.
 */
using System;
using System.Security;
using System.Runtime.ExceptionServices;
using System.Windows.Input;

namespace WelleNia {
    public class CommandHandler<T> : ICommand {
        private readonly Action<T> action;
        private readonly Func<T, bool> canExecute;

        public CommandHandler(Action<T> action, Func<T, bool> canExecute) {
            this.action = action;
            this.canExecute = canExecute;
        }
        public CommandHandler(Action<T> action) : this(action, null) { }

        public event EventHandler CanExecuteChanged {
            // Forwarding to CommandManager.RequerySuggested makes WPF recheck CanExecute after
            // input and focus changes, with no explicit notification needed.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Without a predicate the command is enabled exactly when an action exists.
        /// </summary>
        public bool CanExecute(object parameter) => canExecute?.Invoke((T)parameter) ?? action != null;

        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public void Execute(object parameter) {
            try { action?.Invoke((T)parameter); } 
            catch (AccessViolationException) { BtLib.Reload(); }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }
        }
    }
}
