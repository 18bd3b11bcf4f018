/*
 * An ICommand over an execute method and a can-execute method. CanExecute raises
 * CanExecuteChanged whenever its answer differs from the last one, so a caller that asks again
 * after a change (as MainViewModel does when a file is selected) lets bound controls update.
 */
using System;
using System.Windows.Input;

namespace PitchContour
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> executeAction;
        private readonly Func<object, bool> canExecute;
        private bool canExecuteCache;

        public DelegateCommand(Action<object> executeAction, Func<object, bool> canExecute)
        {
            this.executeAction = executeAction;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            bool answer = canExecute(parameter);
            if (canExecuteCache != answer)
            {
                canExecuteCache = answer;
                if (CanExecuteChanged != null)
                    CanExecuteChanged(this, EventArgs.Empty);
            }
            return answer;
        }

        public void Execute(object parameter)
        {
            executeAction(parameter);
        }
    }
}
