namespace EthernetConfig
{
    /// <summary>
    /// A local Ethernet adapter (description and IPv4 address) offered in the "Network adapter" list;
    /// IsChecked marks the adapter in use.
    /// </summary>
    public class CAdapters : Notifier
    {
        /// <summary>
        /// Field values are set by the constructor without raising change notifications. Only
        /// SetIsChecked and SetText notify bound controls.
        /// </summary>
        private string text;
        private string ipAddress;
        private bool isChecked;

        public CAdapters(string text, string ipAddress, bool isChecked)
        {
            this.text = text;
            this.ipAddress = ipAddress;
            this.isChecked = isChecked;
        }

        public string Text
        {
            get {
                return this.text;
            }
        }

        public string IpAddress
        {
            get {
                return this.ipAddress;
            }
        }

        public bool IsChecked
        {
            get {
                return this.isChecked;
            }
        }

        /// <summary>
        /// Raises "IsChecked" so a bound check mark follows the adapter chosen in menuAdapter_Click
        /// or CbCurrentNetwork_SelectionChanged.
        /// </summary>
        public void SetIsChecked(bool isChecked)
        {
            this.isChecked = isChecked;
            OnPropertyChanged("IsChecked");
        }

        /// <summary>
        /// Changes only this instance. The list entries are separate CAdapters objects, so their
        /// Text stays as it was.
        /// </summary>
        public void SetText(string text)
        {
            this.text = text;
            OnPropertyChanged("Text");
        }
    }
}
