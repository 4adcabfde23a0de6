/*
 * Holds proxy settings from a dialog and tests connectivity with them. ProxyType selects the
 * system or the manual proxy, and ProxyInputEnabled follows it so the URL and port fields apply
 * only to the manual type. SetProxyType and GetProxyType convert between the enum and its member
 * names as strings. Check validates the input, calls Client.CheckProxy, and reports progress and
 * outcome through Message, whose visibility follows its length.
 */
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace home_file_manager
{
    public class ProxyViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private string _message = string.Empty;
        /// <summary>
        /// A new instance starts on the system proxy until SetProxyType or the binding changes it.
        /// </summary>
        private ProxyTypeEnum _proxyType = ProxyTypeEnum.SystemProxy;

        #region INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged

        public ProxyTypeEnum ProxyType
        {
            get { return _proxyType; }
            set
            {
                if (_proxyType != value)
                {
                    _proxyType = value;
                    OnPropertyChanged(nameof(ProxyType));
                    // ProxyInputEnabled is derived from ProxyType, so it is notified together with
                    // it.
                    OnPropertyChanged(nameof(ProxyInputEnabled));
                }
            }
        }

        public bool ProxyInputEnabled => ProxyType == ProxyTypeEnum.ManualProxy;

        /// <summary>
        /// Plain properties with no notification; the port is kept as text and is not checked here.
        /// </summary>
        public string ProxyUrl { get; set; } = string.Empty;
        public string ProxyPort { get; set; } = string.Empty;

        public string Message
        {
            get { return _message; }
            set
            {
                if (_message != value)
                {
                    _message = value;
                    OnPropertyChanged(nameof(Message));
                    // MessageVisibility depends on Message, so both are raised together.
                    OnPropertyChanged(nameof(MessageVisibility));
                }
            }
        }

        public Visibility MessageVisibility => Message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        public ProxyViewModel()
        {
        }

        public void SetProxyType(string proxyType)
        {
            // Any string other than "ManualProxy", including null or empty, selects the system
            // proxy.
            if (proxyType == nameof(ProxyTypeEnum.ManualProxy))
            {
                ProxyType = ProxyTypeEnum.ManualProxy;
            }
            else
            {
                ProxyType = ProxyTypeEnum.SystemProxy;
            }
        }

        public string GetProxyType()
        {
            if (ProxyType == ProxyTypeEnum.ManualProxy)
            {
                return nameof(ProxyTypeEnum.ManualProxy);
            }
            else
            {
                return nameof(ProxyTypeEnum.SystemProxy);
            }
        }

        public async Task<bool> Check()
        {
            // Only the manual type needs a URL; an empty port is passed on unchanged.
            if (ProxyType == ProxyTypeEnum.ManualProxy && ProxyUrl.Length == 0)
            {
                Message = Properties.Resources.ProxyUrl + "を入力してください。";
                return false;
            }

            // Set before the await so the view shows the pending state while the check runs.
            Message = "疎通確認中です。";
            var client = new Client(Settings.Default.BaseUri, "", "");
            // The type is sent as its name string from GetProxyType, together with the raw URL and
            // port text.
            var result = await client.CheckProxy(GetProxyType(), ProxyUrl, ProxyPort, 10000d);
            if (result)
            {
                Message = "疎通確認に成功しました。";
            }
            else
            {
                Message = "疎通確認に失敗しました。";
            }
            return result;
        }
    }
}
