/*
 * Runs the app as a single instance and hosts its tray icon, update checks and pipe server. At
 * startup, a window found with the file-watcher title means another instance is running. In that
 * case the new process JSON-encodes its arguments, sends them over a named pipe and shuts down.
 * Otherwise it creates the shared model, a hidden file-watcher window, the updater, the tray icon
 * and usually a main window. It then runs the update loop, the pipe server and file-system loading
 * together. The pipe server opens a main window for each empty argument list it receives, and exit
 * disposes the tray icon and the model.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater.UI.WPF;
using NLog;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;

namespace home_file_manager
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Pipe name used by both StartServer and SendMessage; both ends must use the same value to
        /// connect.
        /// </summary>
        private const string UniqueName = "home-file-manager";

        private System.Windows.Forms.NotifyIcon? _notifyIcon;
        private FileWatcherWindow? _fileWatcherWindow;
        private SparkleUpdater? _sparkle;

        /// <summary>
        /// With a null class name, FindWindow matches any top-level window whose title equals the
        /// given text, and a non-zero handle counts as a running instance.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// アプリケーションモデル。
        /// </summary>
        public static AppModel? Model { get; private set; }

        /// <summary>
        /// スパークルのアップデート用アプリキャストの URL を設定します。
        /// </summary>
        /// <param name="appcastUrl">アプリキャストの URL。</param>
        public void SetAppcastUrl(string appcastUrl)
        {
            _sparkle.AppCastUrl = appcastUrl;
        }

        [STAThread]
        protected override async void OnStartup(StartupEventArgs e)
        {
            _logger.ForDebugEvent().Message("{args}", e.Args).Log();

            // Handlers are attached first so that failures in the rest of startup are logged too.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            if (FindWindow(null, home_file_manager.Properties.Resources.FileWatcherTitle) != IntPtr.Zero)
            {
                // Arguments travel as a JSON array; a second launch with no arguments sends an
                // empty array, which the receiver answers by opening a main window.
                await SendMessage(JsonUtil.Encode(e.Args));
                // The second process exits here without creating the model, updater or tray icon.
                Shutdown();
                base.OnStartup(e);
                return;
            }

            Model = new();
            _fileWatcherWindow = new();
            // Showing and then hiding creates the window's native handle while leaving it
            // invisible.
            _fileWatcherWindow.Show();
            _fileWatcherWindow.Hide();

            // The Ed25519Checker in OnlyVerifySoftwareDownloads mode checks downloaded installers
            // against the configured public key; the third argument names a public key file.
            _sparkle = new(
                Settings.Default.NetSparkleAppcastUrl,
                new Ed25519Checker(
                    SecurityMode.OnlyVerifySoftwareDownloads,
                    Settings.Default.NetSparklePublicKey,
                    "NetSparkle_Ed25519.pub"))
            {
                UIFactory = new NetSparkleUIFactory(IconUtilities.ToImageSource(new System.Drawing.Icon(home_file_manager.Properties.Resources.AppIcon, 256, 256)))
                {
                    HideSkipButton = true
                },
                CustomInstallerArguments = "/VERYSILENT",
                RelaunchAfterUpdate = true,
                RelaunchAfterUpdateCommandSuffix = " relaunched",
                LogWriter = new SparkleLogger()
            };

            StartNotifyIcon();

            // Only the exact argument "no-window" suppresses the first main window; the tray icon
            // is created either way.
            if (!e.Args.Any(arg => arg == "no-window"))
            {
                new MainWindow().Show();
            }

            base.OnStartup(e);

            // StartServer loops without exit, so this await ends only if it throws; because
            // OnStartup is async void, control returns to the dispatcher at the first await.
            await Task.WhenAll(
                _sparkle.StartLoop(
                    Settings.Default.NetSparkleDoInitialCheck,
                    Settings.Default.NetSparkleForceInitialCheck,
                    TimeSpan.FromSeconds(Settings.Default.NetSparkleCheckFrequency)),
                StartServer(),
                FileSystemObserver.Load());
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _logger.ForDebugEvent().Log();

            if (_notifyIcon != null)
            {
                _logger.ForDebugEvent().Message("dispose notify icon").Log();
                // Hiding the icon before disposing removes it from the tray at once; nulling the
                // fields makes the checks skip objects already released.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
            if (Model != null)
            {
                _logger.ForDebugEvent().Message("dispose model").Log();
                Model.Dispose();
                Model = null;
            }

            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _logger.ForWarnEvent().Exception(e.Exception).Log();

            // Marking the exception handled keeps the app running after a UI-thread error; the
            // user only sees the message box.
            e.Handled = true;
            MessageBox.Show(
                $"エラーが発生しました: {e.Exception.Message}",
                "エラーが発生しました",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, in which case nothing is logged but
            // shutdown still happens.
            if (e.ExceptionObject is Exception exception)
            {
                _logger.ForWarnEvent().Exception(exception).Log();
            }

            // This event can come from any thread, so Shutdown is marshalled onto the UI
            // dispatcher.
            Current.Dispatcher.Invoke(() => Shutdown());
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            _logger.ForWarnEvent().Exception(e.Exception).Log();

            // Marking the exception observed stops it from being escalated after being logged.
            e.SetObserved();
        }

        /// <summary>
        /// 新しいバージョンがあるかどうかを確認します。
        /// </summary>
        public void CheckForUpdates()
        {
            _sparkle.CheckForUpdatesAtUserRequest(false);
        }

        /// <summary>
        /// ホワイトペーパーをブラウザーで開きます。
        /// </summary>
        public static void BrowseWhitePaper()
        {
            // UseShellExecute is required for a URL to open in the default browser instead of
            // being started as an executable.
            Process.Start(new ProcessStartInfo(Settings.Default.WhitePaperUrl) { UseShellExecute = true });
        }

        /// <summary>
        /// ブラウザーでヘルプを開きます。
        /// </summary>
        public static void BrowseHelp()
        {
            Process.Start(new ProcessStartInfo(Settings.Default.HelpUrl) { UseShellExecute = true });
        }

        /// <summary>
        /// 通知アイコンを開始します。
        /// </summary>
        private void StartNotifyIcon()
        {
            _notifyIcon = new()
            {
                Visible = true,
                Text = home_file_manager.Properties.Resources.AppTitle,
                Icon = home_file_manager.Properties.Resources.AppIcon,
                ContextMenuStrip = new()
            };
            _notifyIcon.MouseDoubleClick += (sender, e) =>
            {
                // Only a left-button double-click opens a window, and each one opens another
                // MainWindow.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    new MainWindow().Show();
                }
            };
            _notifyIcon.ContextMenuStrip.Items.Add(home_file_manager.Properties.Resources.NewWindow, null, (sender, args) => new MainWindow().Show());
            _notifyIcon.ContextMenuStrip.Items.Add(home_file_manager.Properties.Resources.CheckForUpdates, null, (sender, args) => CheckForUpdates());
            _notifyIcon.ContextMenuStrip.Items.Add(home_file_manager.Properties.Resources.WhitePaper, null, (sender, args) => BrowseWhitePaper());
            _notifyIcon.ContextMenuStrip.Items.Add(home_file_manager.Properties.Resources.Help, null, (sender, args) => BrowseHelp());
            _notifyIcon.ContextMenuStrip.Items.Add(home_file_manager.Properties.Resources.About, null, (sender, args) => new AboutWindow(false).Show());
            // Shutdown leads to OnExit, which releases the tray icon and the model.
            _notifyIcon.ContextMenuStrip.Items.Add(home_file_manager.Properties.Resources.Exit, null, (sender, args) => Shutdown());
        }

        /// <summary>
        /// パイプサーバーを開始します。
        /// </summary>
        private async Task StartServer()
        {
            while (true)
            {
                // A new server instance is made per connection; MaxAllowedServerInstances lets
                // earlier instances still be read while this one waits, and Message mode makes
                // IsMessageComplete usable in RecvMessage.
                var pipeServer = new NamedPipeServerStream(
                    UniqueName,
                    PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous);

                await pipeServer.WaitForConnectionAsync();

                // Reading is handed to the thread pool so the loop can wait for the next client at
                // once; RecvMessage takes ownership of the stream and disposes it.
                Task.Run(() => RecvMessage(pipeServer));
            }
        }

        /// <summary>
        /// パイプクライアントからメッセージを受信し、引数がなければ新しいウィンドウを開きます。
        /// </summary>
        /// <param name="pipeServer">パイプサーバー。</param>
        private async Task RecvMessage(NamedPipeServerStream pipeServer)
        {
            try
            {
                var messageBuffer = new byte[4096];
                var messageBytes = new System.IO.MemoryStream();
                int received;
                // A message longer than the 4096-byte buffer arrives in several reads, and the
                // loop continues until the whole message has been read; it is decoded as a whole,
                // so a character split between reads stays whole.
                do
                {
                    received = await pipeServer.ReadAsync(messageBuffer, 0, messageBuffer.Length);
                    messageBytes.Write(messageBuffer, 0, received);
                }
                while (!pipeServer.IsMessageComplete);

                string message = Encoding.UTF8.GetString(messageBytes.ToArray());
                _logger.ForDebugEvent().Message("{message}", message).Log();

                // Each decoded element is cast to string, so a non-string element throws and is
                // only logged; for example "[]" opens a window while ["no-window"] does nothing.
                string[] args = Enumerable.Cast<string>(JsonUtil.DecodeAsArray(message)).ToArray();
                _logger.ForDebugEvent().Message("{args}", args).Log();

                if (args.Length == 0)
                {
                    // This runs off the UI thread, so the window is created through the
                    // dispatcher.
                    await Current.Dispatcher.InvokeAsync(() => new MainWindow().Show());
                }
            }
            catch (Exception ex)
            {
                _logger.ForErrorEvent().Exception(ex).Log();
            }
            finally
            {
                // Runs on success and on failure, so every connection's stream is released.
                pipeServer.Disconnect();
                pipeServer.Dispose();
            }
        }

        /// <summary>
        /// パイプサーバーへメッセージを送信します。
        /// </summary>
        /// <param name="message">送信するメッセージ。</param>
        private async Task SendMessage(string message)
        {
            // "." targets the local machine, and Out matches the server's In direction.
            using var pipeClient = new NamedPipeClientStream(
                ".",
                UniqueName,
                PipeDirection.Out,
                PipeOptions.Asynchronous);

            // No timeout is given, so this waits until the running instance accepts.
            await pipeClient.ConnectAsync();

            // The whole message is sent in one write, which the receiver reads until
            // IsMessageComplete.
            var encoded = Encoding.UTF8.GetBytes(message);
            await pipeClient.WriteAsync(encoded, 0, encoded.Length);
        }
    }
}
