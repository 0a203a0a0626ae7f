using System;
using System.Windows;

namespace JalneLor.App
{
    /// <summary>
    /// Extension de balisage XAML qui traduit un texte via <c>Loc.T</c>.
    /// </summary>
    [System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
    public sealed class TExtension : System.Windows.Markup.MarkupExtension
    {
        [System.Windows.Markup.ConstructorArgument("text")]
        public string Text { get; set; } = "";

        public TExtension() { }
        public TExtension(string text) { Text = text; }

        /// <summary>
        /// The text is translated once when the XAML loads, so changing the language later does not
        /// update it.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
            => Core.I18n.Loc.T(Text);
    }
}
