/*
 * Builds in code a window with a title, a scrolling text body and a close button. The body shows
 * the loading string until the caller fills it with SetContent or replaces it with the error
 * string through SetError.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CalreLio.Updater
{
    // One legal document: it opens loading, then shows the document, or the error view.
    public sealed class LegalWindow : Window
    {
        private readonly Strings _s;
        private readonly TextBlock _head = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _body = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };

        public LegalWindow(Strings s, string title)
        {
            _s = s;
            Title = title;
            Width = 560;
            Height = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // A right-to-left language mirrors the whole layout, including which side the button
            // sits on.
            FlowDirection = s.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // Resource references rather than fixed brushes let the colours follow whatever
            // dictionary defines BgBase and TextPrimary.
            SetResourceReference(BackgroundProperty, "BgBase");
            SetResourceReference(TextElement.ForegroundProperty, "TextPrimary");
            _head.Text = title;
            _body.Text = s["doc_loading"];

            var ok = new Button { Content = s["got_it"], HorizontalAlignment = HorizontalAlignment.Right };
            ok.SetResourceReference(StyleProperty, "PrimaryButton");
            ok.Click += delegate { Close(); };

            var dock = new DockPanel { Margin = new Thickness(24) };
            DockPanel.SetDock(_head, Dock.Top);
            DockPanel.SetDock(ok, Dock.Bottom);
            dock.Children.Add(_head);
            dock.Children.Add(ok);
            // Added last, the scroll viewer fills the space left between the title at the top and
            // the button at the bottom.
            dock.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = dock;
        }

        public void SetContent(string title, string text)
        {
            Title = title;
            _head.Text = title;
            _body.Text = text;
        }

        /// <summary>
        /// The title stays as it was given to the constructor.
        /// </summary>
        public void SetError() { _body.Text = _s["doc_error"]; }
    }
}
