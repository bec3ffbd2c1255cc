/*
 * Holds one error message for a bound list. Message is fixed at construction, so nothing here
 * raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VSTExtifier {
    public class Error : INotifyPropertyChanged {
        protected void RaisePropertyChanged( [CallerMemberName] string propertyName = null ) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Error( string error ) {
            Message = error;
        }
        public string Message { get; }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
