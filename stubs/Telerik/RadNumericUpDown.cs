// This is a compile-level stand-in for the Telerik UI for WPF controls, which are not served; written from this program's callers.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A number box: a TextBox whose text is committed to Value on Enter or when focus leaves.
    /// Text that does not parse or lies outside Minimum..Maximum is dropped and the value stays;
    /// Value is kept within the range (whole when IsInteger); Up and Down step it by one.
    /// </summary>
    public class RadNumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(RadNumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(0.0, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(100.0, OnRangeChanged));

        public static readonly DependencyProperty IsIntegerProperty =
            DependencyProperty.Register(nameof(IsInteger), typeof(bool), typeof(RadNumericUpDown), new PropertyMetadata(false, OnRangeChanged));

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public bool IsInteger
        {
            get { return (bool)GetValue(IsIntegerProperty); }
            set { SetValue(IsIntegerProperty, value); }
        }

        /// <summary>The text as typed, before it is committed to Value.</summary>
        public string ContentText
        {
            get { return Text; }
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var box = (RadNumericUpDown)d;
            if (baseValue == null)
                return null;
            double value = Math.Max(box.Minimum, Math.Min(box.Maximum, (double)baseValue));
            return box.IsInteger ? Math.Round(value) : value;
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
            ((RadNumericUpDown)d).ShowValue();
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RadNumericUpDown)d).ShowValue();
        }

        private void ShowValue()
        {
            double? value = Value;
            Text = value.HasValue ? value.Value.ToString(IsInteger ? "0" : "G", CultureInfo.CurrentCulture) : "";
        }

        private void Commit()
        {
            string text = (Text ?? "").Trim();
            if (text.Length == 0)
                Value = null;
            else if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out double typed)
                     && typed >= Minimum && typed <= Maximum)
                Value = typed;
            ShowValue();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            Commit();
            base.OnLostKeyboardFocus(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    Commit();
                    break;
                case Key.Up:
                    Commit();
                    Value = (Value ?? Minimum) + 1;
                    e.Handled = true;
                    break;
                case Key.Down:
                    Commit();
                    Value = (Value ?? Minimum) - 1;
                    e.Handled = true;
                    break;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
