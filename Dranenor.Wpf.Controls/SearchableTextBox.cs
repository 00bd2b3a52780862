/*
 * Paints a background and yellow highlights beneath the text of a TextBox, behind every
 * non-overlapping occurrence of a search string. Changes to Text, SearchText, IsHighlight and
 * IsMatchCase, and scrolling, all call InvalidateVisual so that OnRender runs again. OnRender
 * builds a FormattedText copy of the text in the control's font and draws highlight geometry for
 * chosen character ranges. The scroll subscription is made lazily on the first render that has
 * text.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dranenor.Wpf.Controls
{
    public class SearchableTextBox : TextBox
    {
        /// <summary>
        /// AffectsRender makes a new brush re-run OnRender without a change callback; the default
        /// is white.
        /// </summary>
        public static readonly DependencyProperty BaseBackgroundProperty =
            DependencyProperty.Register("BaseBackground",
                typeof (Brush), typeof (SearchableTextBox),
                new FrameworkPropertyMetadata(new SolidColorBrush(Colors.White),
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The empty default turns highlighting off, because OnRender stops before searching when
        /// SearchText is empty.
        /// </summary>
        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register("SearchText",
                typeof (string), typeof (SearchableTextBox),
                new UIPropertyMetadata(string.Empty, UpdateControlCallBack));


        public static readonly DependencyProperty IsHighlightProperty =
            DependencyProperty.Register("IsHighlight",
                typeof (bool), typeof (SearchableTextBox),
                new UIPropertyMetadata(false, UpdateControlCallBack));

        /// <summary>
        /// True selects an Ordinal search and false selects OrdinalIgnoreCase.
        /// </summary>
        public static readonly DependencyProperty IsMatchCaseProperty =
            DependencyProperty.Register("IsMatchCase",
                typeof (bool), typeof (SearchableTextBox),
                new UIPropertyMetadata(true, UpdateControlCallBack));

        /// <summary>
        /// Set after the first EnsureScrolling attempt, whether or not a ScrollViewer was found, so
        /// the visual tree walk runs once per instance.
        /// </summary>
        private bool _scrollingEventEnabled;

        #region Constructors

        public SearchableTextBox()
        {
            // A transparent own background lets what OnRender draws show beneath the template's
            // content.
            Background = new SolidColorBrush(Colors.Transparent);
            WeakEventManager<TextBox, TextChangedEventArgs>.AddHandler(
                this, "TextChanged", SearchableTextBox_TextChanged);
        }

        private void SearchableTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            InvalidateVisual();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The getter is private because only OnRender reads the brush.
        /// </summary>
        public Brush BaseBackground
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
            private get { return (Brush) GetValue(BaseBackgroundProperty); }
            set { SetValue(BaseBackgroundProperty, value); }
        }

        public string SearchText
        {
            get { return (string) GetValue(SearchTextProperty); }
            set { SetValue(SearchTextProperty, value); }
        }

        public bool IsHighlight
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
            private get { return (bool) GetValue(IsHighlightProperty); }
            set { SetValue(IsHighlightProperty, value); }
        }

        public bool IsMatchCase
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
            private get { return (bool) GetValue(IsMatchCaseProperty); }
            set { SetValue(IsMatchCaseProperty, value); }
        }

        /// <summary>
        /// Shared by SearchText, IsHighlight and IsMatchCase, so any of them changing redraws the
        /// control.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private static void UpdateControlCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SearchableTextBox) d).InvalidateVisual();
        }

        #endregion

        #region Overridden Methods

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (drawingContext == null)
                throw new ArgumentNullException("drawingContext");

            // Ignore if has no Text to output
            if (string.IsNullOrEmpty(Text))
                return;
            // Done here rather than in the constructor because template children exist only once
            // the template is applied.
            EnsureScrolling();

            // Uses the control's own typeface and size so the geometry's character positions line
            // up with the displayed glyphs.
            var formattedText = new FormattedText(Text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                FontSize,
                Foreground);

            // Start at a 2 pixels offset from the Left
            var xLoc = 2 + BorderThickness.Left;
            // Only the vertical offset is applied to the origin below; no horizontal scroll offset
            // is used.
            var yLoc = BorderThickness.Top;

            // Lines break at the viewport width.
            formattedText.MaxTextWidth = ViewportWidth;
            // Height includes VerticalOffset because the text is laid out from its top while the
            // drawing origin is shifted up by that offset; text scrolled above view still needs
            // room or lines below would be cut. Clamped above 0 because MaxTextHeight rejects 0 and
            // negative values; at zero height no line fits and nothing is painted.
            formattedText.MaxTextHeight = Math.Max(ActualHeight + VerticalOffset, double.Epsilon);
            // Keeps geometry for text scrolled above or below the view from painting outside the
            // control.
            drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));

            // Paint the base background behind the text
            var highlightingGeometry = formattedText.BuildHighlightGeometry(
                new Point(xLoc, yLoc - VerticalOffset), 0, Text.Length);
            // Covers characters 0 to Length, so the base brush fills only the area behind text,
            // not the whole control.
            drawingContext.DrawGeometry(BaseBackground, null, highlightingGeometry);

            // Highlight formattedText if required
            if (!IsHighlight || string.IsNullOrEmpty(SearchText))
                return;
            var searchStringLength = SearchText.Length;
            var comparisonType = IsMatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // For Text "aXaxa", SearchText "xa" and ignore case, matches are found at 1 and 3,
            // then the search from 5 returns -1.
            var pos = Text.IndexOf(SearchText, 0, comparisonType);
            while (pos != -1)
            {
                highlightingGeometry = formattedText.BuildHighlightGeometry(
                    new Point(xLoc, yLoc - VerticalOffset), pos, searchStringLength);

                drawingContext.DrawGeometry(new SolidColorBrush(Colors.Yellow), null, highlightingGeometry);
                // Resuming after the match end makes matches non-overlapping: "aaa" searched for
                // "aa" highlights only position 0.
                pos = Text.IndexOf(SearchText, pos + searchStringLength, comparisonType);
            }
        }

        #endregion

        #region Private Methods

        private void EnsureScrolling()
        {
            if (_scrollingEventEnabled)
                return;
            // Looks at the first child of the template root; if that child is not a ScrollViewer,
            // no scroll handler is attached.
            var scrollViewer = VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(this, 0), 0) as ScrollViewer;
            if (scrollViewer != null)
            {
                WeakEventManager<ScrollViewer, ScrollChangedEventArgs>.AddHandler(scrollViewer, "ScrollChanged",
                    ScrollChanged);
            }
            _scrollingEventEnabled = true;
        }

        /// <summary>
        /// Scrolling changes VerticalOffset, which shifts the drawing origin, so the highlights
        /// must be redrawn.
        /// </summary>
        private void ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            InvalidateVisual();
        }

        #endregion
    }
}
