using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace TALDEZA.LanteTro
{
    /// <summary>
    /// An address that the QDP browser queries directly instead of waiting for its multicast.
    /// </summary>
    public class HardLink : INotifyPropertyChanged
    {
        private string _IpAddress;
        private bool _IsEnabled;
        private bool _IsValid;

        public event PropertyChangedEventHandler PropertyChanged;

        public string IpAddress
        {
            get { return _IpAddress; }
            set { _IpAddress = value; OnPropertyChanged(); }
        }

        public bool IsEnabled
        {
            get { return _IsEnabled; }
            set { _IsEnabled = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// True while a core is seen at IpAddress.
        /// </summary>
        [JsonIgnore]
        public bool IsValid
        {
            get { return _IsValid; }
            set { _IsValid = value; OnPropertyChanged(); }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
