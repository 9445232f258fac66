/*
 * Watches whether any process with a given name is running, and reports changes through
 * PropertyChanged for CurrentState.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Windows;
using System.Threading;


namespace SolVe_Desktop
{
    public class MonitorProcess : INotifyPropertyChanged
    {
        private readonly string _name; // Name of process
        private bool _currentState;
        private bool _newState;

        public event PropertyChangedEventHandler PropertyChanged;

        public MonitorProcess()
        {

        }

        public MonitorProcess(string processName)
        {
            _name = processName;
        }

        /// <summary>
        /// Polls once per second in an endless loop and never returns, blocking the calling thread.
        /// PropertyChanged handlers run on that same thread. The starting state is always announced
        /// once; after that, only changes are raised.
        /// </summary>
        public string MonitorProcessTask()
        {

            _currentState = (Process.GetProcessesByName(_name).Length > 0);
            OnPropertyChanged("CurrentState");
            do
            {

            Thread.Sleep(1000);

            _newState = (Process.GetProcessesByName(_name).Length > 0);

                // _currentState is updated before the event, so a handler that reads
                // CurrentState during the event sees the new value.
                if (_newState != _currentState)
                {
                    _currentState = _newState;
                    OnPropertyChanged("CurrentState");
                }

            } while (true);
        }
       
        public bool CurrentState
        {
            get { return _currentState; }
        }


        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

    }
}
