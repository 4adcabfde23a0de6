// Stand-in for NetSparkleUpdater.UI.WPF's view models of the update and message windows.
using System.ComponentModel;

namespace NetSparkleUpdater.UI.WPF.ViewModels
{
    /// <summary>
    /// In this stub the view model holds only the header and info texts. NetSparkle's view model
    /// also holds the release notes that its window shows.
    /// </summary>
    public class UpdateAvailableWindowViewModel : INotifyPropertyChanged
    {
        private string _titleHeaderText = "";
        private string _infoText = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        public string TitleHeaderText
        {
            get => _titleHeaderText;
            set
            {
                _titleHeaderText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TitleHeaderText)));
            }
        }

        public string InfoText
        {
            get => _infoText;
            set
            {
                _infoText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InfoText)));
            }
        }
    }

    public class MessageNotificationWindowViewModel
    {
        public MessageNotificationWindowViewModel(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
