using System;
using System.ComponentModel;
using System.Windows.Input;

namespace DsCamUpdater.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            // The null check skips raising when nothing is subscribed.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public class DelegateCommand : ICommand
        {
            private readonly Action m_execute;

            public DelegateCommand(Action execute)
            {
                m_execute = execute;
            }

            // 常に実行可能なので変化しない
            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            /// <summary>
            /// The parameter is ignored, and execute must not be null, since it is first called
            /// here.
            /// </summary>
            public void Execute(object parameter)
            {
                m_execute();
            }
        }
    }
}
