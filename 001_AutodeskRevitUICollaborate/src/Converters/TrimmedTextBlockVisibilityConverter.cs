/*
 * Returns Visible when a TextBlock is narrower than the width its text needs on one line, meaning
 * the text is cut off, and Collapsed otherwise or when no TextBlock is bound. The check measures
 * an unattached copy of the text with the same font settings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Autodesk.Revit.UI.Collaborate.Converters
{
    [ValueConversion(typeof(short), typeof(TextBlock))]
    public class TrimmedTextBlockVisibilityConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return Visibility.Collapsed;

            // A bound value that is not a TextBlock throws InvalidCastException here.
            var tb = (TextBlock)value;

            // need to make a temp text block with the same text so the actual size isn't modified
            var testTb = new TextBlock { Text = tb.Text, FontSize = tb.FontSize, FontFamily = tb.FontFamily, FontWeight = tb.FontWeight };
            // Infinite bounds give the width of the whole text on one line, which is what the real
            // width is compared against.
            testTb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // Example: the rendered width is 80 and the text needs 120, so 80 < 120 and the result
            // is Visible; equal widths give Collapsed.
            if (tb.ActualWidth < testTb.DesiredSize.Width)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        /// <summary>
        /// Only one-way bindings work; a two-way binding would throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Don't need any conversion back
            throw new NotImplementedException();
        }

        #endregion Implementation of IValueConverter
    }
}
