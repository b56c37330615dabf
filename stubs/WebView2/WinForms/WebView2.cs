// Stand-in for the Microsoft.Web.WebView2 SDK (the Windows Forms WebView2 control), used where the OS is not
// Windows. It draws nothing; its CoreWebView2 is the stand-in browser core.
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        #region Variables

        private Task _initialization;
        private CoreWebView2Environment _environment;
        private Uri _pendingSource;

        #endregion

        #region Properties

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get
            {
                if (CoreWebView2 == null)
                    return _pendingSource;
                return Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out var source) ? source : null;
            }
            set
            {
                if (value == null)
                    return;
                if (!value.IsAbsoluteUri)
                    throw new ArgumentException("Only absolute URI is allowed", nameof(Source));
                if (CoreWebView2 == null)
                    _pendingSource = value;
                else
                    CoreWebView2.Navigate(value.AbsoluteUri);
            }
        }

        public bool CanGoBack => CoreWebView2?.CanGoBack == true;

        public bool CanGoForward => CoreWebView2?.CanGoForward == true;

        /// <summary>
        /// Only stored here: nothing is zoomed and no change event is raised.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0;

        public bool AllowExternalDrop { get; set; } = true;

        #endregion

        #region Events

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        #endregion

        #region Methods

        /// <summary>
        /// controllerOptions is ignored here, while the SDK uses it to pick the profile and private
        /// mode.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null,
            CoreWebView2ControllerOptions controllerOptions = null)
        {
            if (_initialization == null)
                _initialization = InitializeAsync(environment);
            else if (environment != null && _environment != null && environment != _environment)
                throw new ArgumentException("WebView2 was already initialized with a different CoreWebView2Environment.",
                    nameof(environment));
            return _initialization;
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            return EnsureCoreWebView2Async(environment, null);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            return Initialized.ExecuteScriptAsync(script);
        }

        public void NavigateToString(string htmlContent)
        {
            Initialized.NavigateToString(htmlContent);
        }

        public void GoBack()
        {
            CoreWebView2?.GoBack();
        }

        public void GoForward()
        {
            CoreWebView2?.GoForward();
        }

        public void Reload()
        {
            CoreWebView2?.Reload();
        }

        public void Stop()
        {
            CoreWebView2?.Stop();
        }

        /// <summary>Test hook: a key press reaches the control's KeyDown.</summary>
        public void PressKey(Keys keyData)
        {
            OnKeyDown(new KeyEventArgs(keyData));
        }

        /// <summary>
        /// Both ISupportInitialize methods are empty here, so setting Source during designer setup
        /// does not start initialization.
        /// </summary>
        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                CoreWebView2?.Close();
            base.Dispose(disposing);
        }

        private CoreWebView2 Initialized => CoreWebView2 ??
            throw new InvalidOperationException("The instance of CoreWebView2 is uninitialized and unable to complete this operation. See EnsureCoreWebView2Async.");

        private async Task InitializeAsync(CoreWebView2Environment environment)
        {
            var context = SynchronizationContext.Current;
            try
            {
                _environment = environment ?? await CoreWebView2Environment.CreateAsync();
                await Task.Yield();
            }
            catch (Exception ex)
            {
                _initialization = null;
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(ex));
                throw;
            }
            if (IsDisposed)
                return;

            CoreWebView2 = new CoreWebView2(_environment, context);
            CoreWebView2.NavigationStarting += (sender, e) => NavigationStarting?.Invoke(this, e);
            CoreWebView2.NavigationCompleted += (sender, e) => NavigationCompleted?.Invoke(this, e);
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
            if (_pendingSource != null)
            {
                CoreWebView2.Navigate(_pendingSource.AbsoluteUri);
                _pendingSource = null;
            }
        }

        #endregion
    }
}
