using System.Windows.Forms.Integration;

namespace BelteNex.Laboratorio {
    /// <summary>
    /// The element AppUI.xslt's "wpfhost" item makes CorelDRAW create with its application object:
    /// a WPF control whose content hosts the Windows Forms LabDocker.
    /// </summary>
    public sealed class LabDockerWpfHost : System.Windows.Controls.UserControl {
        public LabDockerWpfHost(object app) { Content = new WindowsFormsHost { Child = new LabDocker(app) }; }
    }
}
