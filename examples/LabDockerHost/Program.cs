// Example: does CorelDRAW's part for the Laboratorio add-on. Creates the docker with a plain object
// standing in for CorelDRAW's application object (the docker only hands it on to WorkerClient) and
// shows it in a window, as CorelDRAW shows it in its docker.
using BelteNex.Laboratorio;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var corel = new object();
        using var window = new Form { Text = "BelteNex Comunicação Visual", ClientSize = new Size(300, 760) };
        window.Controls.Add(new LabDocker(corel) { Dock = DockStyle.Fill });
        Application.Run(window);
    }
}
