/*
 * Shows a modal WPF dialog that renders an HTML string in a web browser control, with an optional
 * button that copies the rendered content to the clipboard. The static ShowDialog builds the
 * window through the private constructor and looks for an open Windows Forms form whose primary
 * dex control matches the given product, form and window ids. If one matches, that form becomes
 * the owner and the dialog centers on it. The browser height is either fixed by the caller or
 * measured from the document once the HTML has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;

namespace FenlaVio.Registration
{
    /// <summary>
    /// Interaction logic for RegistrationMessageWindow.xaml
    /// </summary>
    public partial class RegistrationMessageWindow : Window
    {
        private RegistrationMessageWindow()
        {
            InitializeComponent();

            // Focus is set on Loaded so that keyboard focus starts on the OK button once the
            // window appears.
            Loaded += (s, e) => { okButton.Focus(); };
        }

        public static bool ShowDialog(string windowTitle, string html, int width, int height, short productId, short formId, short windowId, bool showCopyButton)
        {
            var messageWindowControl = new RegistrationMessageWindow { Title = windowTitle };
            // When no form matches, the dialog opens without an owner at its default startup
            // location.
            if (FindDexWindow(productId, formId, windowId, out var handle))
            {
                // The helper is only needed to attach the native form handle as the owner of this
                // WPF window.
                var helper = new WindowInteropHelper(messageWindowControl) { Owner = handle };
                messageWindowControl.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            messageWindowControl.webBrowserControl.Width = width;
            messageWindowControl.copyButton.Visibility = showCopyButton ? Visibility.Visible : Visibility.Collapsed;

            if (height > 0)
            {
                messageWindowControl.webBrowserControl.Height = height;
            }
            else
            {
                // A height of zero or less means auto-size: the control starts at zero height and
                // is resized after the HTML loads, so content 350 px tall gives a 350 px control.
                messageWindowControl.webBrowserControl.Height = 0.0;
                messageWindowControl.webBrowserControl.LoadCompleted += (s, e) =>
                {
                    try
                    {
                        // The parent of the body is the html element, whose scrollHeight covers
                        // the full rendered content.
                        messageWindowControl.webBrowserControl.Height = ((dynamic)messageWindowControl.webBrowserControl.Document).Body.parentElement.scrollHeight;
                    }
                    catch
                    {
                        // if it fails (via exception) set to something higher
                        messageWindowControl.webBrowserControl.Height = 200;

                        // and also set sizeable - which we do not turn on when it works
                        messageWindowControl.ResizeMode = ResizeMode.CanResizeWithGrip;
                    }
                };
            }

            // The LoadCompleted handler is attached before navigating, so the auto-size step runs
            // for this load.
            messageWindowControl.webBrowserControl.NavigateToString(html);

            return messageWindowControl.ShowDialog() == true;
        }

        private static bool FindDexWindow(short productId, short formId, short windowId, out IntPtr handle)
        {
            // Both ids must be positive; otherwise no search happens and the dialog gets no owner.
            if (formId > 0 && windowId > 0)
            {
                // The first matching form wins.
                foreach (Form openForm in System.Windows.Forms.Application.OpenForms)
                {
                    try
                    {
                        dynamic dexForm = openForm;
                        dynamic dexWindow = dexForm.GetPrimaryDexControl();
                        if (dexWindow.ProductId == productId && dexWindow.FormId == formId && dexWindow.WindowId == windowId)
                        {
                            handle = openForm.Handle;
                            return true;
                        }
                    }
                    catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                    {
                        // Forms without a matching dex control or ids raise a binder error and are
                        // skipped silently, while any other error is shown to the user and the
                        // loop goes on.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }

                }
            }

            handle = IntPtr.Zero;
            return false;
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                dynamic document = webBrowserControl.Document;
                // Selecting all, copying and then unselecting copies the rendered content and
                // leaves nothing highlighted.
                document.ExecCommand("SelectAll", false, null);
                document.ExecCommand("Copy", false, null);
                document.ExecCommand("Unselect", false, null);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }

            okButton.Focus();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
