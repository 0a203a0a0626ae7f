using System.Windows.Controls;
using System.Windows.Input;

namespace JalneLor.App.Views
{
    public partial class InspectorPanel : UserControl
    {
        public InspectorPanel()
        {
            InitializeComponent();
        }

        /// <summary>Met le focus sur le champ d'échelle (menu « Modifier l'échelle »),
        /// sélection complète pour saisie directe.</summary>
        public void FocusInsertScale()
        {
            InsertScaleField.BringIntoView();
            InsertScaleField.Box.Focus();
            // Keyboard.Focus gives the box keyboard focus as well as logical focus, so typing goes
            // straight into it.
            Keyboard.Focus(InsertScaleField.Box);
            // Selecting everything lets the typed value replace the current scale.
            InsertScaleField.Box.SelectAll();
        }
    }
}
