using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace NFeServices.WindowsApp
{
    internal static class RichTextBoxExtensions
    {
        /// <summary>
        /// Adds one paragraph holding the text in the named colour (such as "Red"), bold when
        /// emphasized.
        /// </summary>
        internal static void AppendText(this RichTextBox box, string text, string color, bool emphasized)
        {
            Run run = new Run(text);
            run.Foreground = (Brush)new BrushConverter().ConvertFromString(color);
            if (emphasized)
            {
                run.FontWeight = FontWeights.Bold;
            }
            box.Document.Blocks.Add(new Paragraph(run) { Margin = new Thickness(0) });
        }
    }
}
