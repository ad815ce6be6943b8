/*
 * A number box with an on-screen keypad for touch tills. Value and the bindable Text are the same
 * string; ValueChanged is raised on every change, typed or tapped. Focusing the control focuses
 * its text box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DraviDex.Desktop.Controls
{
    public partial class TouchNumericInput : UserControl
    {
        /// <summary>
        /// Text is registered to bind two-way by default, so a binding writes typed or tapped
        /// values back to its source without declaring the mode; the default is the empty string.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(TouchNumericInput),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextPropertyChanged));

        public TouchNumericInput()
        {
            InitializeComponent();
            // GotFocus is a routed event, so focus landing on the inner text box or a keypad
            // button also raises it here; only focus given to the control itself is forwarded, and
            // that check keeps those inner events from being redirected.
            GotFocus += (_, e) => { if (e.OriginalSource == this) Input.Focus(); };
        }

        public event EventHandler ValueChanged;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string Value
        {
            get { return Text; }
            // Value maps null to the empty string.
            set { Text = value ?? string.Empty; }
        }

        private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var input = (TouchNumericInput)d;
            var text = (string)e.NewValue ?? string.Empty;
            // OnTextChanged copies the box back into Text, which comes back here with the same
            // string; skipping equal text leaves the box and the user's caret alone. Only keypad
            // or outside changes rewrite the box and move the caret to the end.
            if (input.Input.Text != text)
            {
                input.Input.Text = text;
                input.Input.CaretIndex = text.Length;
            }
            input.ValueChanged?.Invoke(input, EventArgs.Empty);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e) => Text = Input.Text;

        private void OnKey(object sender, RoutedEventArgs e)
        {
            var key = (string)((Button)sender).Content;
            // The key's text is the button content; a second decimal point is ignored, so "12.5"
            // stays "12.5" after another "." tap.
            if (key == "." && Text.Contains(".")) return;
            Text += key;
            // Focus goes back to the text box after a tap, so typing can continue there.
            Input.Focus();
        }

        private void OnBackspace(object sender, RoutedEventArgs e)
        {
            // Backspace always drops the last character, wherever the caret is.
            if (Text.Length > 0) Text = Text.Substring(0, Text.Length - 1);
        }

        private void OnClear(object sender, RoutedEventArgs e) => Text = string.Empty;
    }
}
